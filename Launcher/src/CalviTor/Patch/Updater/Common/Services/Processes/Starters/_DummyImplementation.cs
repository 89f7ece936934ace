namespace CalviTor.Patch.Updater.Common.Services.Processes.Privileges
{
    public interface IPrivilegesSetter
    {
        /// <summary>
        /// Marks the file at filePath as executable so an updated program can be launched.
        /// </summary>
        void SetExecutingPrivileges<TPath>(TPath filePath) where TPath : CalviTor.Patch.Core.IO.Paths.IPath;
    }
}

namespace CalviTor.Patch.Updater.Common.Steps
{
    public interface IProcessingStep
    {
        /// <summary>
        /// Steps run asynchronously and receive the token so a running update can be cancelled.
        /// </summary>
        System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken token);
    }
}
