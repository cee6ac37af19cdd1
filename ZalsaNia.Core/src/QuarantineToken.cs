/*
 * Identifies a quarantined item by its Id, compared ordinally.
 */
namespace ZalsaNia.Core;

public sealed record QuarantineToken(string Id)
{
    public bool CompletesAtReboot { get; init; }

    /// <summary>
    /// Only Id counts toward equality, so tokens differing only in CompletesAtReboot are equal.
    /// </summary>
    public bool Equals(QuarantineToken? other) =>
        other is not null && String.Equals(Id, other.Id, StringComparison.Ordinal);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Id);
}
