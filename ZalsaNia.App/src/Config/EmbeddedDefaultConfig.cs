using System.IO;
using System.Reflection;
using System.Text;

namespace ZalsaNia.App.Config;

/// <summary>
/// Hardcoded fallback: loads the compiled-in <c>config.default.json</c> embedded
/// resource, so the app works on first launch (cache empty, server unreachable).
/// Defensive everywhere: on any failure it returns a default config.
/// </summary>
internal static class EmbeddedDefaultConfig
{
    public static AppConfig Load()
    {
        try
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // The resource is matched by suffix, because manifest names carry a namespace prefix.
            string? resource = Array.Find(assembly.GetManifestResourceNames(),
                n => n.EndsWith("config.default.json", StringComparison.OrdinalIgnoreCase));
            if (resource is null)
                return new AppConfig();

            using Stream? stream = assembly.GetManifestResourceStream(resource);
            if (stream is null)
                return new AppConfig();
            using StreamReader reader = new(stream, Encoding.UTF8);
            // A resource that is malformed or has an unknown schema falls back to the built-in
            // defaults instead of throwing.
            return ConfigJson.TryParse(reader.ReadToEnd()) ?? new AppConfig();
        }
        catch
        {
            return new AppConfig();
        }
    }
}
