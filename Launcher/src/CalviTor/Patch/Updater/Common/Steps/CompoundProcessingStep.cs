/*
 * Runs a list of child steps concurrently. ExecuteAsync starts every added step with the same
 * token before awaiting any of them, then waits for them all with Task.WhenAll.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CalviTor.Patch.Updater.Common.Steps
{
    public class CompoundProcessingStep : IProcessingStep
    {
        private readonly List<IProcessingStep> _steps;

        public CompoundProcessingStep()
        {
            _steps = new List<IProcessingStep>();
        }
        
        public void AddStep(IProcessingStep step)
        {
            _steps.Add(step);
        }
        
        public async Task ExecuteAsync(CancellationToken token)
        {
            var tasks = new List<Task>(_steps.Count);

            foreach (var step in _steps)
            {
                tasks.Add(step.ExecuteAsync(token));
            }

            // If any child fails, WhenAll completes only after all children finish, and the await
            // rethrows the first exception; with no steps it completes at once.
            await Task.WhenAll(tasks);
        }
    }
}
