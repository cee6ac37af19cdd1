using System.Collections.Immutable;

namespace ZalsaNia.Core.Removal;

/// <summary>
/// Options for <see cref="DeepCleanScanner"/>.
/// Keeping scan roots behind an options object lets the caller accept the defaults or
/// override them (for example in tests, or in the UI "choose additional roots" dialog)
/// without changing the scanner's signature.
/// </summary>
public sealed record DeepCleanOptions(ImmutableArray<string> OrphanFolderRoots)
{
    /// <summary>
    /// Shortcut folder roots for <see cref="DeepCleanScanner"/>'s broken-shortcut check; empty means
    /// no shortcut is checked.
    /// </summary>
    public ImmutableArray<string> ShortcutRoots { get; init; } = ImmutableArray<string>.Empty;
}
