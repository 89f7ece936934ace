/*
 * Acts as the service registry for one run: the constructor stores the base path as data and
 * registers the base services under their interfaces, callers fetch services by interface type,
 * and Initialize then calls each instance's Initialize once before setting up the logger. Services
 * registered after Initialize are set up as soon as they are registered.
 */
using System.IO.Abstractions;
using CalviTor.Patch.Core.Compression;
using CalviTor.Patch.Core.Configurations;
using CalviTor.Patch.Core.Hashing;
using CalviTor.Patch.Core.Hooks;
using CalviTor.Patch.Core.IO.Directories;
using CalviTor.Patch.Core.IO.Files;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Progresses;
using CalviTor.Patch.Core.Services;
using CalviTor.Patch.Core.Versioning;

namespace CalviTor.Patch.Core.Runtimes
{
    /// <summary>
    /// Holds the services of one run, rooted at a base path, with the base services registered.
    /// </summary>
    public class CommonRuntimeContext : IRuntimeContext
    {
        /// <summary>
        /// Keyed by interface type; one instance may appear under several keys.
        /// </summary>
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();
        private readonly Dictionary<string, object> _data = new Dictionary<string, object>();
        /// <summary>
        /// Compares by reference so an instance counts once whatever its Equals does.
        /// </summary>
        private readonly HashSet<object> _initialized = new HashSet<object>(ReferenceEqualityComparer.Instance);
        private bool _isInitialized;

        public CommonRuntimeContext(BasePath basePath, IFileSystem fileSystem)
        {
            // Read back with GetData<BasePath>("BasePath"); asking for a missing key or a
            // different type throws.
            _data["BasePath"] = basePath;

            RegisterService<IFileService, FileService>(new FileService(this, basePath, fileSystem));
            RegisterService<IDirectoryService, DirectoryService>(new DirectoryService(this, fileSystem));
            RegisterService<ICompressionService, GzipCompressionService>(new GzipCompressionService(this));
            RegisterService<IHashingService, Sha256HashingService>(new Sha256HashingService(this));
            RegisterService<IVersionService, VersionService>(new VersionService(this));
            RegisterService<IProgressService, ProgressService>(new ProgressService(this));
            RegisterService<IConfigurationService, ConfigurationService>(new ConfigurationService(this));
            RegisterService<IHookService, HookService>(new HookService(this));
            RegisterService<IPathService, PathService>(new PathService(this, basePath));
        }

        public T GetService<T>()
        {
            lock (_services)
            {
                // Lookup is by the exact type asked for, so a service registered as IFileService
                // isn't found as FileService; a miss throws after the lock is released.
                if (_services.TryGetValue(typeof(T), out var service))
                {
                    return (T)service;
                }
            }

            throw new InvalidOperationException($"No service is registered as [{typeof(T).Name}]");
        }

        public void RegisterService<TInterface, TImpl>(TImpl service) where TImpl : class, TInterface
        {
            lock (_services)
            {
                // Replaces any earlier service under the same interface without calling anything
                // on the old instance.
                _services[typeof(TInterface)] = service;
            }

            if (_isInitialized)
            {
                InitializeService(service);
            }
        }

        public T GetData<T>(string key)
        {
            return (T)_data[key];
        }

        /// <summary>
        /// Initializes each registered instance once, even when it stands under several interfaces,
        /// then sets up the logger.
        /// </summary>
        public void Initialize()
        {
            List<object> services;
            lock (_services)
            {
                // Copies the values under the lock so the loop isn't enumerating the dictionary
                // while a service's Initialize registers another.
                services = _services.Values.ToList();
            }

            foreach (var service in services)
            {
                InitializeService(service);
            }

            // From here on, RegisterService initializes new services itself.
            _isInitialized = true;
            InitializeLogger();
        }

        protected virtual void InitializeLogger()
        {
            Logger.SetLogger(new ConsoleLogger(true));
        }

        protected void ShutdownLogger()
        {
            Logger.Shutdown();
        }

        private void InitializeService(object service)
        {
            // Skips objects that aren't IService and instances already initialized, since Add
            // returns false for them.
            if (service is IService initializable && _initialized.Add(service))
            {
                initializable.Initialize();
            }
        }
    }
}
