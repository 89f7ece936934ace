/*
 * Resolves paths against one base folder and carries out file operations through an injected
 * file-system abstraction. Relative paths are joined to the base path, and any other path is used
 * as its own text. Writing content and creating files first create any missing parent folders;
 * reads, opens, renames and deletes do not. Open files are handed out as FileHandle objects that
 * own their stream, and the caller must dispose them.
 */
using IFileSystem = System.IO.Abstractions.IFileSystem;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;

namespace CalviTor.Patch.Core.IO.Files
{
    public interface IFileService : IService
    {
        bool Exists(IPath path);
        string ReadContentAsString(IPath path);
        void WriteContent(IPath path, string content);
        void Delete(IPath path);

        /// <summary>
        /// Deletes the file even when it is read-only; a missing file is no error.
        /// </summary>
        void DeleteWithUnlock(IPath path);

        FileHandle Create(IPath path);
        FileHandle CreateWithSize(IPath path, long size, FileMode mode = FileMode.Create, FileAccess access = FileAccess.ReadWrite, FileShare share = FileShare.ReadWrite);
        FileHandle Open(IPath path, FileMode mode, FileAccess access, FileShare share);
        FileHandle OpenRead(IPath path);
        void Rename(IPath from, IPath to);
        FileInfo CollectInfo(IPath path);
        void Truncate(IPath path);

        /// <summary>
        /// Deletes the leftover buffer files under the folder, recursively, and returns how many.
        /// </summary>
        int DeleteTombstones(IPath folder);
    }

    public struct FileInfo
    {
        public long Size;
    }

    /// <summary>
    /// An open file; disposing it more than once is harmless.
    /// </summary>
    public sealed class FileHandle : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Takes ownership of the stream: disposing the handle disposes the stream.
        /// </summary>
        public FileHandle(Stream stream)
        {
            Stream = stream;
        }

        public Stream Stream { get; }

        /// <summary>
        /// The offset counts from the start of the file, so the default 0 rewinds it.
        /// </summary>
        public void Seek(long offset = 0)
        {
            Stream.Seek(offset, SeekOrigin.Begin);
        }

        public long GetSize()
        {
            return Stream.Length;
        }

        public void Dispose()
        {
            Stream.Dispose();
        }

        public ValueTask DisposeAsync()
        {
            return Stream.DisposeAsync();
        }
    }

    /// <summary>
    /// Works on the given file system; relative paths resolve against the base path.
    /// </summary>
    public class FileService : BaseService<FileService>, IFileService
    {
        private readonly BasePath _basePath;
        private readonly IFileSystem _fileSystem;

        public FileService(IRuntimeContext context, BasePath basePath, IFileSystem fileSystem) : base(context)
        {
            _basePath = basePath;
            _fileSystem = fileSystem;
        }

        public bool Exists(IPath path) => _fileSystem.File.Exists(Resolve(path));

        public string ReadContentAsString(IPath path) => _fileSystem.File.ReadAllText(Resolve(path));

        public void WriteContent(IPath path, string content)
        {
            // Parent folders are created first, so writing into a new folder works; an existing
            // file is overwritten.
            _fileSystem.File.WriteAllText(CreateParentFolder(path), content);
        }

        public void Delete(IPath path) => _fileSystem.File.Delete(Resolve(path));

        public void DeleteWithUnlock(IPath path)
        {
            var file = Resolve(path);
            // A missing file returns quietly here instead of failing later in GetAttributes.
            if (!_fileSystem.File.Exists(file))
            {
                return;
            }

            // Only the read-only bit is cleared and other attributes are kept, because File.Delete
            // refuses a read-only file.
            _fileSystem.File.SetAttributes(file, _fileSystem.File.GetAttributes(file) & ~FileAttributes.ReadOnly);
            _fileSystem.File.Delete(file);
        }

        /// <summary>
        /// A size of zero with the default FileMode.Create means an existing file is emptied.
        /// </summary>
        public FileHandle Create(IPath path) => CreateWithSize(path, 0);

        public FileHandle CreateWithSize(IPath path, long size, FileMode mode = FileMode.Create, FileAccess access = FileAccess.ReadWrite, FileShare share = FileShare.ReadWrite)
        {
            var stream = _fileSystem.FileStream.New(CreateParentFolder(path), mode, access, share);
            // SetLength fixes the size up front, growing or cutting the file; for example,
            // CreateWithSize(p, 1024) gives a 1024-byte file even when the old one was larger.
            stream.SetLength(size);
            return new FileHandle(stream);
        }

        public FileHandle Open(IPath path, FileMode mode, FileAccess access, FileShare share)
        {
            return new FileHandle(_fileSystem.FileStream.New(Resolve(path), mode, access, share));
        }

        /// <summary>
        /// FileShare.Read lets other readers open the file at the same time but keeps writers out.
        /// </summary>
        public FileHandle OpenRead(IPath path) => Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);

        public void Rename(IPath from, IPath to)
        {
            // The true argument replaces an existing destination instead of failing.
            _fileSystem.File.Move(Resolve(from), Resolve(to), true);
        }

        public FileInfo CollectInfo(IPath path)
        {
            return new FileInfo { Size = _fileSystem.FileInfo.New(Resolve(path)).Length };
        }

        public void Truncate(IPath path)
        {
            // Opening with FileMode.Truncate empties the file, and the using declaration closes it
            // at once; nothing is written.
            using var stream = _fileSystem.FileStream.New(Resolve(path), FileMode.Truncate, FileAccess.Write);
        }

        public int DeleteTombstones(IPath folder)
        {
            var root = Resolve(folder);
            if (!_fileSystem.Directory.Exists(root))
            {
                return 0;
            }

            var deleted = 0;
            // ToList takes the whole list before any deletion, so removing files does not disturb
            // the enumeration. The pattern matches names ending in ".buffer" in the folder and in
            // all of its subfolders.
            foreach (var file in _fileSystem.Directory.EnumerateFiles(root, "*." + PathConstants.BufferFileExtension, SearchOption.AllDirectories).ToList())
            {
                try
                {
                    // Each found path is wrapped as absolute, so Resolve uses it as it is.
                    DeleteWithUnlock(new AbsolutePath(file));
                    deleted++;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // A file that is locked or not permitted is logged and skipped, and it is not
                    // counted; other exception types still propagate.
                    Loggers.SynchronizedLogger<FileService>.Warning($"Temporary file [{file}] cannot be deleted: {e.Message}");
                }
            }

            return deleted;
        }

        private string Resolve(IPath path)
        {
            // Only a RelativePath is joined to the base; an AbsolutePath or BasePath is used as
            // given.
            return path is RelativePath relative ? _basePath.Combine(relative).ToString() : path.ToString()!;
        }

        private string CreateParentFolder(IPath path)
        {
            var file = Resolve(path);
            var folder = Path.GetDirectoryName(file);
            // GetDirectoryName gives an empty or null folder for a bare file name or a root, and
            // then no folder is created.
            if (!string.IsNullOrEmpty(folder))
            {
                _fileSystem.Directory.CreateDirectory(folder);
            }

            return file;
        }
    }
}
