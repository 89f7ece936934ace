/*
 * Keeps a shared progress value and maximum that steps update and a reporter reads. Every read and
 * write takes one lock, so increments from parallel work add up exactly and Set changes both
 * numbers together.
 */
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;

namespace CalviTor.Patch.Core.Progresses
{
    public interface IProgressService : IService
    {
        double Value { get; }
        double Maximum { get; }

        void Set(double value, double maximum);

        /// <summary>
        /// Safe to call from many threads at once.
        /// </summary>
        void IncreaseProgress(double amount);
    }

    public class ProgressService : BaseService<ProgressService>, IProgressService
    {
        private readonly object _lock = new object();
        private double _value;
        private double _maximum;

        public ProgressService(IRuntimeContext context) : base(context)
        {
        }

        public double Value
        {
            get { lock (_lock) { return _value; } }
        }

        public double Maximum
        {
            get { lock (_lock) { return _maximum; } }
        }

        public void Set(double value, double maximum)
        {
            lock (_lock)
            {
                _value = value;
                _maximum = maximum;
            }
        }

        /// <summary>
        /// The lock matters because += on a double is a read and a write that two threads could
        /// interleave, losing one amount.
        /// </summary>
        public void IncreaseProgress(double amount)
        {
            lock (_lock)
            {
                _value += amount;
            }
        }
    }
}
