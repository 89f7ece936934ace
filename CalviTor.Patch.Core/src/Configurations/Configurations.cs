/*
 * Keeps one configuration object per type in a locked dictionary. Entries are keyed by the generic
 * type argument, not by the object's runtime type, so a value added as one type is found only by
 * asking for that same type. Adding again for a type replaces the earlier value, and asking for a
 * type that was never added gives none.
 */
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;

namespace CalviTor.Patch.Core.Configurations
{
    /// <summary>
    /// A settings section that the configuration service keeps by its type.
    /// </summary>
    public interface IConfiguration
    {
    }

    public interface IConfigurationService : IService
    {
        void AddConfiguration<T>(T configuration) where T : IConfiguration;

        Optional<T> GetConfiguration<T>() where T : IConfiguration;
    }

    public class ConfigurationService : BaseService<ConfigurationService>, IConfigurationService
    {
        private readonly Dictionary<Type, IConfiguration> _configurations = new Dictionary<Type, IConfiguration>();

        public ConfigurationService(IRuntimeContext context) : base(context)
        {
        }

        public void AddConfiguration<T>(T configuration) where T : IConfiguration
        {
            lock (_configurations)
            {
                _configurations[typeof(T)] = configuration;
            }
        }

        public Optional<T> GetConfiguration<T>() where T : IConfiguration
        {
            lock (_configurations)
            {
                return _configurations.TryGetValue(typeof(T), out var configuration) ? Optional<T>.Some((T)configuration) : Optional<T>.None();
            }
        }
    }
}
