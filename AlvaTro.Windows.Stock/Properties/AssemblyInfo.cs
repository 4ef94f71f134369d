using System.Windows;
using System.Windows.Markup;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: XmlnsDefinition("http://schemas.alvatro.com/stock/wpf/2009/xaml", "AlvaTro.Windows.Stock")]
[assembly: XmlnsDefinition("http://schemas.alvatro.com/stock/wpf/2009/xaml", "AlvaTro.Windows.Stock.Data")]
