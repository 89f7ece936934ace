/*
 * Declares the three patch note item kinds; the brush converter colours Fix and Warning
 * distinctly.
 */
namespace Launcher.UI.Models;

public enum PatchNoteItemType { Feature, Fix, Warning }
