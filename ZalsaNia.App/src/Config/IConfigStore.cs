namespace ZalsaNia.App.Config;

/// <summary>
/// Local persistence for the configuration, read at startup and written after a refresh.
/// </summary>
public interface IConfigStore
{
    /// <summary>Null when nothing usable is stored.</summary>
    AppConfig? Read();
    void Write(AppConfig config);
}
