// Stand-in for the Octodiff library, which is not served here: only the applying of a delta that
// OctodiffDiffingService calls. Delta format: until the end of the stream, one command byte then
// little-endian 64-bit integers; 'C' offset length copies bytes of the old file, 'D' length is
// followed by that many literal bytes.
namespace Octodiff
{
    public static class DeltaApplier
    {
        public static void Apply(Stream basis, Stream delta, Stream output)
        {
            var reader = new BinaryReader(delta);
            var buffer = new byte[81920];
            int command;
            while ((command = delta.ReadByte()) != -1)
            {
                Stream source;
                long length;
                if (command == 'C')
                {
                    basis.Seek(reader.ReadInt64(), SeekOrigin.Begin);
                    length = reader.ReadInt64();
                    source = basis;
                }
                else if (command == 'D')
                {
                    length = reader.ReadInt64();
                    source = delta;
                }
                else
                {
                    throw new InvalidDataException($"Unknown delta command [{command}]");
                }

                while (length > 0)
                {
                    var read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                    if (read == 0)
                    {
                        throw new InvalidDataException("The delta reads past the end of its data");
                    }

                    output.Write(buffer, 0, read);
                    length -= read;
                }
            }

            output.Flush();
        }
    }
}
