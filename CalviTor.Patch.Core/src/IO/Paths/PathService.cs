/*
 * Gives the base folder and the log locations under it, so logs go to the logs folder of the base
 * path. GetLogFilePath calls GetLogFolderPath, so a subclass that overrides the folder moves the
 * file paths too.
 */
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;

namespace CalviTor.Patch.Core.IO.Paths
{
    public interface IPathService : IService
    {
        AbsolutePath GetRootPath();

        AbsolutePath GetLogFolderPath();

        AbsolutePath GetLogFilePath(RelativePath logsFileName);
    }

    public class PathService : BaseService<PathService>, IPathService
    {
        private readonly BasePath _basePath;

        public PathService(IRuntimeContext context, BasePath basePath) : base(context)
        {
            _basePath = basePath;
        }

        public AbsolutePath GetRootPath()
        {
            return _basePath;
        }

        public virtual AbsolutePath GetLogFolderPath()
        {
            return _basePath.Combine(PathConstants.LogsFolderName);
        }

        public virtual AbsolutePath GetLogFilePath(RelativePath logsFileName)
        {
            return GetLogFolderPath().Combine(logsFileName);
        }
    }
}
