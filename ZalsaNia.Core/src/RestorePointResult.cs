namespace ZalsaNia.Core;

/// <summary>
/// How the restore point before a removal turned out. The outcome carries the whole result, since the
/// service reports failures here instead of throwing.
/// </summary>
public sealed record RestorePointResult(RestorePointOutcome Outcome)
{
    public bool Created => Outcome == RestorePointOutcome.Created;
}
