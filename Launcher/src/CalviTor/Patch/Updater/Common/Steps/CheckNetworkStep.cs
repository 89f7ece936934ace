/*
 * Processing step that checks whether the remote server can be reached before updating. It awaits
 * the context's INetworkChecker with the caller's cancellation token. It then broadcasts a
 * NetworkConnectionChangedMessage with the result so listeners can update, and throws a
 * PatcherException when no connection is found.
 */
using System.Threading;
using System.Threading.Tasks;
using Launcher.UI.Messages;
using Launcher.UI.Steps.Exceptions;
using CalviTor.Patch.Core.IO.Networks;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Updater.Common;

namespace CalviTor.Patch.Updater.Common.Steps
{
    public class CheckNetworkStep : IProcessingStep
    {
        private readonly UpdaterRuntimeContext _context;

        public CheckNetworkStep(UpdaterRuntimeContext context)
        {
            _context = context;
        }
        
        public async Task ExecuteAsync(CancellationToken token)
        {
            Logger.Trace("Checking network connection with remote server...");
            var networkChecker = _context.GetService<INetworkChecker>();
            var isNetworkAvailable = await networkChecker.IsNetworkAvailableAsync(token);

            if (!isNetworkAvailable)
            {
                Logger.Error("No connection can be established with the remote server");
                // The broadcast comes before the throw, so listeners learn of the lost connection
                // even though the step then aborts.
                MessageBase.Broadcast<NetworkConnectionChangedMessage>(new NetworkConnectionChangedMessage{isConnected = false});
                throw new PatcherException("NO_CONNECTION_TITLE", "NO_CONNECTION_BODY");
            }
            
            Logger.Info("Network connection available and verified!");
            MessageBase.Broadcast<NetworkConnectionChangedMessage>(new NetworkConnectionChangedMessage{isConnected = true});
        }
    }
}
