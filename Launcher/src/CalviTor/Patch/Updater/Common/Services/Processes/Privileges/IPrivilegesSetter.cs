/*
 * Declares one generic method that takes any IPath-constrained path and returns nothing.
 */
namespace CalviTor.Patch.Updater.Common.Services.Processes.Privileges
{
    public interface IPrivilegesSetter
    {
        void SetExecutingPrivileges<TPath>(TPath filePath) where TPath : CalviTor.Patch.Core.IO.Paths.IPath;
    }
}
