using System.IO.Compression;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;

namespace CalviTor.Patch.Core.Compression
{
    public interface ICompressionService : IService
    {
        /// <summary>
        /// Reads compressed data from the input's position and writes the plain data to the output.
        /// </summary>
        void Decompress(Stream input, Stream output);
    }

    public class GzipCompressionService : BaseService<GzipCompressionService>, ICompressionService
    {
        public GzipCompressionService(IRuntimeContext context) : base(context)
        {
        }

        public void Decompress(Stream input, Stream output)
        {
            using var gzip = new GZipStream(input, CompressionMode.Decompress, true);
            gzip.CopyTo(output);
        }
    }
}
