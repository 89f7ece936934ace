/*
 * Shapes the patch notes data as version entries, each with a date, a latest flag and typed text
 * items; every string and collection defaults to empty, not null.
 */
namespace Launcher.UI.Models;

using CalviTor.Patch.Core.Serialization;

public class PatchNoteItem
{
    public PatchNoteItemType Type { get; init; }
    public string Text { get; init; } = string.Empty;
}

public class PatchNoteEntry
{
    public string Version { get; init; } = string.Empty;
    public string Date { get; init; } = string.Empty;
    public bool IsLatest { get; init; }
    public List<PatchNoteItem> Items { get; init; } = new();
}

public class PatchNotes
{
    public PatchNoteEntry[] patchNotes { get; init; } = Array.Empty<PatchNoteEntry>();
}
