/*
 * Error to display, with the title defaulting to "Error" and an empty body.
 */
namespace Launcher.UI.Messages;

public class ErrorMessage : MessageBase
{
    public string Title { get; init; } = "Error";
    public string Body { get; init; } = string.Empty;
}
