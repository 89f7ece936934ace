namespace CalviTor.Patch.Core.Runtimes
{
    public interface IRuntimeContext
    {
        T GetService<T>();

        /// <summary>
        /// A later registration under the same interface replaces the earlier one.
        /// </summary>
        void RegisterService<TInterface, TImpl>(TImpl service) where TImpl : class, TInterface;

        T GetData<T>(string key);

        void Initialize();
    }
}
