using System.Collections.Generic;

namespace ZalsaNia.Platform.Windows;

/// <summary>
/// Stages locked-file deletions for the next reboot.
/// </summary>
internal interface IPendingRebootDeletes
{
    /// <summary>
    /// Returns false when the path could not be staged for deletion at the next reboot.
    /// </summary>
    bool TrySchedule(string path);

    /// <summary>Attempts to cancel the given pending operations; returns the subset that actually got cancelled.</summary>
    IReadOnlySet<string> Cancel(IReadOnlyCollection<string> paths);
}
