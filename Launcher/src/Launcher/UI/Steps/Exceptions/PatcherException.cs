/*
 * Exception carrying a display title alongside its message.
 */
namespace Launcher.UI.Steps.Exceptions;

public class PatcherException : Exception
{
    public string Title { get; }

    public PatcherException(string title, string message) : base(message)
    {
        Title = title;
    }
}
