namespace ZalsaNia.App.Config;

/// <summary>
/// Local persistence for the configuration, read at startup and written after a refresh.
/// </summary>
public interface IConfigStore
{
    AppConfig Read();
    void Write(AppConfig config);
}
