namespace ZalsaNia.Core.Removal;

/// <summary>
/// Supplies the file paths shared by multiple applications. An absent source contributes no paths — never a false block.
/// </summary>
public interface ISharedComponentSource
{
    /// <summary>
    /// Returning nothing never blocks a removal.
    /// </summary>
    IEnumerable<string> SharedFilePaths();
}
