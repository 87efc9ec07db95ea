using System.Collections.Generic;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace CompiledAvaloniaXaml
{
    /// <summary>
    /// The XML-namespace information that the theme documents hand their context. They map no
    /// prefix that is resolved at run time, so the map is empty.
    /// </summary>
    public sealed class ServiceSingletons : IAvaloniaXamlIlXmlNamespaceInfoProvider
    {
        public static readonly ServiceSingletons Singleton = new ServiceSingletons();

        public IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces { get; } =
            new Dictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>>();
    }
}
