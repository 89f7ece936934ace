/*
 * Parses version text into dotted numeric versions and compares them part by part; the service
 * trims the text, then each dot-separated part must parse as a long.
 */
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;

namespace CalviTor.Patch.Core.Versioning
{
    public interface IVersion
    {
        bool IsEqual(IVersion other);
    }

    public interface IVersionService : IService
    {
        IVersion Parse(string version);
    }

    /// <summary>
    /// A version of dotted numbers such as "1.2.0"; ToString gives the text back.
    /// </summary>
    public sealed class DottedVersion : IVersion
    {
        private readonly string _text;
        private readonly long[] _parts;

        public DottedVersion(string text)
        {
            _text = text;
            // Throws for text such as "1.x", since each part goes through long.Parse.
            _parts = text.Split('.').Select(long.Parse).ToArray();
        }

        public bool IsEqual(IVersion other)
        {
            // Compares numbers, not text, so "1.02" equals "1.2", while "1.0" and "1.0.0" differ
            // in part count; any other IVersion type is never equal.
            return other is DottedVersion version && _parts.SequenceEqual(version._parts);
        }

        public override string ToString() => _text;
    }

    public class VersionService : BaseService<VersionService>, IVersionService
    {
        public VersionService(IRuntimeContext context) : base(context)
        {
        }

        public IVersion Parse(string version)
        {
            return new DottedVersion(version.Trim());
        }
    }
}
