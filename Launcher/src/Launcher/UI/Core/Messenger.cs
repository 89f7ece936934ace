/*
 * Static wrapper over the toolkit's default WeakReferenceMessenger, so all senders and recipients
 * share one app-wide channel that holds recipients weakly.
 */
namespace Launcher.UI.Core;

using CommunityToolkit.Mvvm.Messaging;

public static class Messenger
{
    public static void Send<TMessage>(TMessage message) where TMessage : class
    {
        WeakReferenceMessenger.Default.Send(message);
    }

    public static void Register<TMessage>(IRecipient<TMessage> recipient) where TMessage : class
    {
        WeakReferenceMessenger.Default.Register(recipient);
    }

    /// <summary>
    /// Registers the object for every IRecipient&lt;T&gt; interface it implements.
    /// </summary>
    public static void RegisterAll(object recipient)
    {
        WeakReferenceMessenger.Default.RegisterAll(recipient);
    }
}
