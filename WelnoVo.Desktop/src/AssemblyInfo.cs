using System.Windows;

// Les styles par défaut des contrôles (Themes/Generic.xaml) sont dans cet assembly.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
