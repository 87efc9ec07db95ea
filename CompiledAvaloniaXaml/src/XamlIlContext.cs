using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace CompiledAvaloniaXaml
{
    public static class XamlIlContext
    {
        /// <summary>
        /// The service context that a compiled XAML document is built against: its root object, the
        /// stack of objects under construction, the property a markup extension is providing a value
        /// for, and the document's name scope. Anything else is asked of the parent provider.
        /// </summary>
        public class Context<TTarget> : IServiceProvider, IRootObjectProvider, IAvaloniaXamlIlParentStackProvider, IProvideValueTarget
        {
            private readonly IServiceProvider _parent;
            private readonly object[] _staticProviders;
            private readonly List<object> _parents = new List<object>();

            public Context(IServiceProvider parent, object[] staticProviders, string baseUri)
            {
                _parent = parent;
                _staticProviders = staticProviders;
                BaseUri = baseUri;
            }

            public string BaseUri { get; }
            public TTarget RootObject { get; set; }
            public object IntermediateRoot { get; set; }
            public object ProvideTargetProperty { get; set; }
            public INameScope AvaloniaNameScope { get; } = new NameScope();

            public void PushParent(object parent) => _parents.Add(parent);

            public void PopParent() => _parents.RemoveAt(_parents.Count - 1);

            object IRootObjectProvider.RootObject => RootObject;

            object IRootObjectProvider.IntermediateRootObject => IntermediateRoot;

            // Innermost first, then whatever the parent provider has under construction.
            IEnumerable<object> IAvaloniaXamlIlParentStackProvider.Parents =>
                Enumerable.Reverse(_parents).Concat(
                    (_parent?.GetService(typeof(IAvaloniaXamlIlParentStackProvider)) as IAvaloniaXamlIlParentStackProvider)?.Parents
                    ?? Enumerable.Empty<object>());

            object IProvideValueTarget.TargetObject => _parents.LastOrDefault();

            object IProvideValueTarget.TargetProperty => ProvideTargetProperty;

            public object GetService(Type serviceType)
            {
                if (serviceType == typeof(IRootObjectProvider) || serviceType == typeof(IAvaloniaXamlIlParentStackProvider)
                    || serviceType == typeof(IProvideValueTarget))
                    return this;
                if (serviceType == typeof(INameScope))
                    return AvaloniaNameScope;
                foreach (var provider in _staticProviders)
                    if (serviceType.IsInstanceOfType(provider))
                        return provider;
                return _parent?.GetService(serviceType);
            }
        }
    }
}
