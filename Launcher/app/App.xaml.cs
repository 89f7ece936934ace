/*
 * Shuts down the shared updater runtime context when the WPF application exits.
 */
using System.Windows;

namespace Launcher;

public partial class App : Application
{
    protected override void OnExit(ExitEventArgs e)
    {
        CalviTor.Patch.Updater.Common.UpdaterRuntimeContext.Instance.Shutdown();
        base.OnExit(e);
    }
}
