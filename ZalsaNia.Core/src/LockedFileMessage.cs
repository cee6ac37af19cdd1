namespace ZalsaNia.Core;

/// <summary>
/// The failure text for a file that is in use and could not be quarantined, even for removal at the
/// next restart. The quarantine store writes it and the App reads the path back out of the report's
/// failure text, so both sides go through this one definition.
/// </summary>
public static class LockedFileMessage
{
    private const string Lead = "The file \"";
    private const string Tail = "\" is in use by another program, so it could not be quarantined now or at the next restart.";

    public static string For(string path) => Lead + path + Tail;

    /// <summary>
    /// The locked path named anywhere in the text (a rollback warning may follow it), or null when the
    /// text holds no locked-file message. A Windows path cannot contain a quote, so the first quote ends it.
    /// </summary>
    public static string? TryExtractPath(string? text)
    {
        var start = text?.IndexOf(Lead, StringComparison.Ordinal) ?? -1;
        if (start < 0)
            return null;

        start += Lead.Length;
        var end = text!.IndexOf(Tail, start, StringComparison.Ordinal);
        return end > start && text.IndexOf('"', start) == end ? text[start..end] : null;
    }
}
