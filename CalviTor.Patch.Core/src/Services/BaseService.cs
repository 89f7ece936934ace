/*
 * Gives every service its runtime context, a logging switch that starts on, and a shortcut to
 * fetch other services; Initialize does nothing unless overridden.
 */
using CalviTor.Patch.Core.Runtimes;

namespace CalviTor.Patch.Core.Services
{
    /// <summary>
    /// Base of the services; T is the concrete service type.
    /// </summary>
    public abstract class BaseService<T> : IService
    {
        protected BaseService(IRuntimeContext context)
        {
            RuntimeContext = context;
        }

        public IRuntimeContext RuntimeContext { get; }

        protected bool IsLoggingEnabled { get; private set; } = true;

        public virtual void Initialize()
        {
        }

        public void ToggleLogging(bool enabled)
        {
            IsLoggingEnabled = enabled;
        }

        /// <summary>
        /// Resolves on each call; inside a constructor, services registered later in the context's
        /// constructor aren't there yet.
        /// </summary>
        protected TS GetService<TS>()
        {
            return RuntimeContext.GetService<TS>();
        }
    }
}
