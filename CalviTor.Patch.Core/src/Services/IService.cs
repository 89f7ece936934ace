namespace CalviTor.Patch.Core.Services
{
    public interface IService
    {
        /// <summary>
        /// Called once by the runtime context after every service has been registered.
        /// </summary>
        void Initialize();
    }
}
