/*
 * Tests whether a directory accepts new files by creating and deleting a probe file through the
 * injected IFileSystem.
 */
using System.IO.Abstractions;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;

namespace CalviTor.Patch.Core.IO.Directories
{
    public interface IDirectoryService : IService
    {
        bool IsWriteable(AbsolutePath directory);
    }

    public class DirectoryService : BaseService<DirectoryService>, IDirectoryService
    {
        private readonly IFileSystem _fileSystem;

        public DirectoryService(IRuntimeContext context, IFileSystem fileSystem) : base(context)
        {
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// True when a file can be created and deleted in the directory.
        /// </summary>
        public bool IsWriteable(AbsolutePath directory)
        {
            // The random name keeps the probe from colliding with an existing file.
            var probe = Path.Combine(directory.ToString(), Path.GetRandomFileName());
            try
            {
                // A missing directory is created here and stays in place, whatever the result.
                _fileSystem.Directory.CreateDirectory(directory.ToString());
                _fileSystem.File.WriteAllText(probe, string.Empty);
                _fileSystem.File.Delete(probe);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // Only I/O and access errors mean not writeable; any other exception propagates,
                // and a probe that was written but not deleted stays behind.
                return false;
            }
        }
    }
}
