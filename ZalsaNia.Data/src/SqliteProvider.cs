namespace ZalsaNia.Data;

/// <summary>
/// Initialises the bundled native SQLite library once per process, before the first connection opens.
/// </summary>
internal static class SqliteProvider
{
	private static readonly Lazy<bool> Initialised = new(() =>
	{
		SQLitePCL.Batteries_V2.Init();
		return true;
	});

	public static void Ensure() => _ = Initialised.Value;
}
