using System.Collections.Immutable;
using System.Text.Json;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.BrowserExtensions;

/// <summary>Enumerates the extensions installed in every configured Chromium user-data root and Firefox profile,
/// resolving manifest localization (<c>__MSG_name__</c>) and turning each install into a
/// <see cref="FileRemoval"/> over the extension folder or package.</summary>
public sealed class BrowserExtensionScanner
{
   // Extensions live in an "Extensions" folder directly under a Chromium profile directory.
   private const string ExtensionsFolder = "Extensions";
   // Read from the latest version directory of an extension.
   private const string ManifestFile = "manifest.json";
   private const string LocalesFolder = "_locales";
   private const string MessagesFile = "messages.json";
   private const string RemoveReason = "Browser extension removed via Browser Extensions manager.";
   // A Firefox profile's add-ons manifest.
   private const string FirefoxExtensionsFile = "extensions.json";
   // app-profile marks a user-installed add-on; a "path" ending ".xpi" is a packed file, otherwise a folder.
   private const string FirefoxUserLocation = "app-profile";
   private const string XpiExtension = ".xpi";
   // A path containing this segment may lie inside an extension folder.
   private const string ExtensionsSegment = "\\Extensions\\";
   // Manifests and message catalogs are read with comments and trailing commas tolerated.
   private static readonly JsonDocumentOptions RelaxedJson =
      new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

   private readonly IFileSystemReader _fileSystem;
   private readonly BrowserExtensionScanOptions _options;

   public BrowserExtensionScanner(IFileSystemReader fileSystem, BrowserExtensionScanOptions options)
   {
      _fileSystem = fileSystem;
      _options = options;
   }

   public IReadOnlyList<BrowserExtension> ScanInstalled()
   {
      var results = new List<BrowserExtension>();
      // Roots with a blank path are skipped here and in IsExtensionOrigin, so a configured but
      // unset browser contributes nothing.
      foreach (var root in _options.ChromiumRoots.Where(r => !string.IsNullOrWhiteSpace(r.UserDataPath)))
      {
         // Every subdirectory of the user-data root is treated as a possible profile; those
         // without an Extensions folder or valid IDs add nothing.
         foreach (var profile in _fileSystem.EnumerateChildren(root.UserDataPath).Where(e => e.IsDirectory))
         {
            var extensionsDir = Path.Combine(profile.FullPath, ExtensionsFolder);
            foreach (var idEntry in _fileSystem.EnumerateChildren(extensionsDir).Where(e => e.IsDirectory))
            {
               var id = Path.GetFileName(idEntry.FullPath);
               // Folders that are not 32 characters from 'a' to 'p' are ignored, such as a "Temp"
               // folder.
               if (!IsExtensionId(id)) continue;
               var (name, version, hostPermissions) = ResolveNameAndVersion(idEntry.FullPath, id);
               results.Add(new BrowserExtension(name, id, root.Browser, Path.GetFileName(profile.FullPath),
                  version, new FileRemoval(new FileSystemEntry(idEntry.FullPath, true, 0), Confidence.Exact, RemoveReason))
               { HostPermissions = hostPermissions });
            }
         }
      }
      foreach (var root in _options.FirefoxRoots.Where(r => !string.IsNullOrWhiteSpace(r.ProfilesPath)))
      {
         foreach (var profile in _fileSystem.EnumerateChildren(root.ProfilesPath).Where(e => e.IsDirectory))
            ScanFirefoxProfile(root.Browser, profile.FullPath, results);
      }
      return results;
   }

   /// <summary>Firefox has no <c>Extensions\&lt;id&gt;</c> layout — each add-on is a <c>.xpi</c> file or an
   /// unpacked extension folder, enumerated from the profile's <c>extensions.json</c> manifest. A <c>.xpi</c> path is
   /// file-removed, an unpacked folder directory-removed.</summary>
   private void ScanFirefoxProfile(string browser, string profileDir, List<BrowserExtension> results)
   {
      var manifest = _fileSystem.TryReadText(Path.Combine(profileDir, FirefoxExtensionsFile));
      if (manifest is null) return;
      try
      {
         using var doc = JsonDocument.Parse(manifest, RelaxedJson);
         if (!doc.RootElement.TryGetProperty("addons", out var addons) || addons.ValueKind != JsonValueKind.Array)
            return;
         foreach (var addon in addons.EnumerateArray())
         {
            // Only user-installed extensions are listed; themes, dictionaries and add-ons from
            // system or app locations are skipped.
            if (TryGetString(addon, "type") != "extension") continue;
            if (TryGetString(addon, "location") != FirefoxUserLocation) continue;
            var path = TryGetString(addon, "path");
            // Entries whose path is missing on disk are dropped, so stale add-on records never
            // produce a removal.
            if (string.IsNullOrWhiteSpace(path) || !_fileSystem.Exists(path)) continue;
            var id = TryGetString(addon, "id") ?? Path.GetFileNameWithoutExtension(path);
            var name = FirefoxName(addon) ?? id;
            var version = TryGetString(addon, "version") ?? string.Empty;
            // Only a ".xpi" suffix, compared case-insensitively, marks a packed file; any other
            // existing path is treated as a directory to remove.
            var isDirectory = !path.EndsWith(XpiExtension, StringComparison.OrdinalIgnoreCase);
            results.Add(new BrowserExtension(name, id, browser, Path.GetFileName(profileDir), version,
               new FileRemoval(new FileSystemEntry(path, isDirectory, 0), Confidence.Exact, RemoveReason))
            { HostPermissions = FirefoxOrigins(addon) });
         }
      }
      catch (JsonException) { }
   }

   private static string? FirefoxName(JsonElement addon)
   {
      // The name comes only from defaultLocale.name; when it is absent the ID is shown instead.
      if (!addon.TryGetProperty("defaultLocale", out var locale) || locale.ValueKind != JsonValueKind.Object)
         return null;
      return TryGetString(locale, "name");
   }

   /// <summary>True when the description contains an <c>\Extensions\</c> segment and starts with one of the
   /// configured Chromium user-data roots or Firefox profile directories.</summary>
   public bool IsExtensionOrigin(string quarantineDescription)
   {
      ArgumentNullException.ThrowIfNull(quarantineDescription);
      // The segment check uses backslashes, so a description written with forward slashes never
      // matches.
      if (!quarantineDescription.Contains(ExtensionsSegment, StringComparison.OrdinalIgnoreCase)) return false;
      // The root is matched up to a separator, so a root "C:\A" does not claim paths under "C:\AB".
      var fromChromium = _options.ChromiumRoots.Any(r => !string.IsNullOrWhiteSpace(r.UserDataPath) &&
         quarantineDescription.StartsWith(r.UserDataPath.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
      var fromFirefox = _options.FirefoxRoots.Any(r => !string.IsNullOrWhiteSpace(r.ProfilesPath) &&
         quarantineDescription.StartsWith(r.ProfilesPath.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
      return fromChromium || fromFirefox;
   }

   /// <summary>The highest version folder wins, because Chromium can keep several installed
   /// versions side by side under one ID. The manifest also carries the extension's host access: its
   /// <c>host_permissions</c>, any URL-shaped entry of <c>permissions</c>, and
   /// <c>optional_host_permissions</c>.</summary>
   private (string Name, string Version, ImmutableArray<string> HostPermissions) ResolveNameAndVersion(string idDir, string id)
   {
      // Any failure after the ID is known (no version folder, unreadable manifest, malformed JSON)
      // still yields an entry named by its ID, with an empty version and no host permissions.
      var empty = (Name: id, Version: string.Empty, HostPermissions: ImmutableArray<string>.Empty);
      var versions = _fileSystem.EnumerateChildren(idDir).Where(e => e.IsDirectory).ToList();
      if (versions.Count == 0) return empty;
      // Version folders ("1.2.3_0") are ordered by the version before the '_', so "10.0_0" comes after
      // "9.0_0"; a name that is no version sorts first.
      var latest = versions.OrderBy(e => ParseVersion(Path.GetFileName(e.FullPath).Split('_')[0]))
         .ThenBy(e => Path.GetFileName(e.FullPath), StringComparer.OrdinalIgnoreCase).Last();
      var manifest = _fileSystem.TryReadText(Path.Combine(latest.FullPath, ManifestFile));
      if (manifest is null) return empty;
      try
      {
         using var doc = JsonDocument.Parse(manifest, RelaxedJson);
         var root = doc.RootElement;
         var version = TryGetString(root, "version") ?? string.Empty;
         var hostPermissions = ChromiumHostPermissions(root);
         return (ResolveName(TryGetString(root, "name"), root, latest.FullPath, id), version, hostPermissions);
      }
      catch (JsonException) { return empty; }
   }

   // A single-number version ("10") is read as "10.0", which Version needs to parse it.
   private static Version? ParseVersion(string text) =>
      Version.TryParse(text.Contains('.') ? text : text + ".0", out var version) ? version : null;

   private static ImmutableArray<string> ChromiumHostPermissions(JsonElement manifest)
   {
      // Required and optional host access are merged into one list in manifest order, and
      // duplicates are not removed.
      var hosts = ImmutableArray.CreateBuilder<string>();
      CollectStrings(manifest, "host_permissions", s => hosts.Add(s));
      CollectStrings(manifest, "permissions", s =>
      {
         // Plain API names such as "tabs" or "storage" contain no "://" and are not "<all_urls>",
         // so they are left out.
         if (IsMatchPattern(s)) hosts.Add(s);   // folded-in origins; API names stay out of the host list
      });
      CollectStrings(manifest, "optional_host_permissions", s => hosts.Add(s));
      return hosts.ToImmutable();
   }

   /// <summary>Firefox keeps granted origins apart from API permissions, so no match-pattern filtering
   /// applies — the field itself is the origin set.</summary>
   private static ImmutableArray<string> FirefoxOrigins(JsonElement addon)
   {
      if (!addon.TryGetProperty("userPermissions", out var user)
         || user.ValueKind != JsonValueKind.Object
         || !user.TryGetProperty("origins", out var origins)
         || origins.ValueKind != JsonValueKind.Array) return ImmutableArray<string>.Empty;
      var result = ImmutableArray.CreateBuilder<string>();
      foreach (var item in origins.EnumerateArray())
         if (item.ValueKind == JsonValueKind.String && item.GetString() is { } s) result.Add(s);
      return result.ToImmutable();
   }

   private static void CollectStrings(JsonElement manifest, string property, Action<string> add)
   {
      if (!manifest.TryGetProperty(property, out var array) || array.ValueKind != JsonValueKind.Array) return;
      foreach (var item in array.EnumerateArray())
         if (item.ValueKind == JsonValueKind.String && item.GetString() is { } s) add(s);
   }

   /// <summary><c>&lt;all_urls&gt;</c> plus the <c>scheme://host/path</c> form (the <c>://</c> separator) cover
   /// the URL shapes Chromium manifests carry.</summary>
   private static bool IsMatchPattern(string permission) =>
      permission.Equals("<all_urls>", StringComparison.OrdinalIgnoreCase) || permission.Contains("://");

   private string ResolveName(string? rawName, JsonElement manifest, string versionDir, string id)
   {
      if (string.IsNullOrWhiteSpace(rawName)) return id;
      var key = ExtractMessageKey(rawName);
      // A name with no __MSG_ markers is shown as written, even when the manifest declares a
      // default_locale.
      if (key is null) return rawName;                          // literal name — no catalog involved
      var locale = TryGetString(manifest, "default_locale");
      // A localized name that cannot be resolved (no default_locale, no catalog, no matching key
      // or an empty message) falls back to the extension ID rather than showing the raw __MSG_
      // token.
      if (string.IsNullOrWhiteSpace(locale)) return id;
      var messages = _fileSystem.TryReadText(Path.Combine(versionDir, LocalesFolder, locale, MessagesFile));
      if (messages is null) return id;
      var message = LookupMessage(messages, key);
      return string.IsNullOrWhiteSpace(message) ? id : message;
   }

   /// <summary>
   /// The length guard requires at least one character between the markers, so "__MSG___" alone is
   /// kept as a literal name. "__MSG_appName__" yields the key "appName".
   /// </summary>
   private static string? ExtractMessageKey(string name) =>
      name.Length > "__MSG_".Length + "__".Length && name.StartsWith("__MSG_", StringComparison.Ordinal)
      && name.EndsWith("__", StringComparison.Ordinal)
         ? name["__MSG_".Length..^"__".Length]                  // between "__MSG_" and the trailing "__"
         : null;

   private static string? LookupMessage(string messagesText, string key)
   {
      try
      {
         using var doc = JsonDocument.Parse(messagesText, RelaxedJson);
         if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
         // Keys are matched case-insensitively.
         foreach (var prop in doc.RootElement.EnumerateObject())
         {
            if (!string.Equals(prop.Name, key, StringComparison.OrdinalIgnoreCase)) continue;
            // The first key that matches case-insensitively wins; a later entry differing only in
            // case is never read.
            return TryGetString(prop.Value, "message");
         }
         return null;
      }
      catch (JsonException) { return null; }
   }

   private static string? TryGetString(JsonElement element, string property) =>
      element.ValueKind == JsonValueKind.Object
      && element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
         ? value.GetString()
         : null;

   /// <summary>A Chromium extension ID is exactly 32 characters drawn from 'a'–'p' (each letter encodes
   /// one base-16 digit), compared case-insensitively; other folders in an Extensions directory are skipped.</summary>
   private static bool IsExtensionId(string folderName) =>
      folderName.Length == 32
      && folderName.All(c => { var lower = char.ToLowerInvariant(c); return lower is >= 'a' and <= 'p'; });
}

/// <summary>A Chromium user-data directory whose profiles hold an <c>Extensions</c> layout.</summary>
public sealed record ChromiumProfileRoot(string Browser, string UserDataPath);

/// <summary>A Firefox <c>…\Mozilla\Firefox\Profiles</c> directory.</summary>
public sealed record FirefoxProfileRoot(string Browser, string ProfilesPath);

/// <summary>The browser roots to probe.</summary>
public sealed record BrowserExtensionScanOptions(
   ImmutableArray<ChromiumProfileRoot> ChromiumRoots,
   ImmutableArray<FirefoxProfileRoot> FirefoxRoots);
