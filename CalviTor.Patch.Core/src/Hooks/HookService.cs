/*
 * Stores hooks of every payload type in one list and runs the ones that match a payload. IHook is
 * contravariant and OfType tests with is, so a hook registered as IHook<object> also runs for
 * ExecuteHooks<string>.
 */
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;

namespace CalviTor.Patch.Core.Hooks
{
    public interface IHook<in T>
    {
        void Execute(T payload);
    }

    public interface IHookService : IService
    {
        void RegisterHook<T>(IHook<T> hook);

        /// <summary>
        /// Runs every hook registered for T, in registration order.
        /// </summary>
        void ExecuteHooks<T>(T payload);
    }

    public class HookService : BaseService<HookService>, IHookService
    {
        private readonly List<object> _hooks = new List<object>();

        public HookService(IRuntimeContext context) : base(context)
        {
        }

        public void RegisterHook<T>(IHook<T> hook)
        {
            lock (_hooks)
            {
                _hooks.Add(hook);
            }
        }

        public void ExecuteHooks<T>(T payload)
        {
            List<IHook<T>> hooks;
            lock (_hooks)
            {
                // The hooks are copied under the lock and run outside it, so a hook may register
                // others; a hook registered twice runs twice, and one that throws stops the rest.
                hooks = _hooks.OfType<IHook<T>>().ToList();
            }

            foreach (var hook in hooks)
            {
                hook.Execute(payload);
            }
        }
    }
}
