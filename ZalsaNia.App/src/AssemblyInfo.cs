using System.Windows;

// SettingRow overrides its DefaultStyleKey, so WPF must look for its default style in this
// assembly's Themes/Generic.xaml; there are no per-OS theme dictionaries.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
