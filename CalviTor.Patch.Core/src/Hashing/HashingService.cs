/*
 * Hashes stream content with SHA-256 so files can be compared with manifest hashes. HashData reads
 * from the stream's current position to its end, and the 32-byte digest becomes 64 lowercase hex
 * characters.
 */
using System.Security.Cryptography;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;

namespace CalviTor.Patch.Core.Hashing
{
    public interface IHashingService : IService
    {
        /// <summary>
        /// Lowercase hex SHA-256 of the stream's content from its position.
        /// </summary>
        string GetHash(Stream stream);
    }

    public class Sha256HashingService : BaseService<Sha256HashingService>, IHashingService
    {
        public Sha256HashingService(IRuntimeContext context) : base(context)
        {
        }

        public string GetHash(Stream stream)
        {
            return Convert.ToHexStringLower(SHA256.HashData(stream));
        }
    }
}
