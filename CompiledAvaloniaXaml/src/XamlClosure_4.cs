using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;

namespace CompiledAvaloniaXaml
{
    /// <summary>The templates of Themes/Workbench.axaml.</summary>
    internal static class XamlClosure_4
    {
        // workbench-nav ToggleButton: a rounded border around the content.
        public static object Build_1(IServiceProvider sp)
        {
            var border = XamlIlHelpers.TemplateBorder(XamlIlHelpers.BuildContentPresenter(sp));
            border[~Border.CornerRadiusProperty] = new TemplateBinding(TemplatedControl.CornerRadiusProperty);
            return border;
        }

        // library-tab ToggleButton: the tab's border and content, with the accent bar along its
        // bottom edge that the checked style colours.
        public static object Build_2(IServiceProvider sp)
        {
            var accent = XamlIlHelpers.Named(sp, "TabAccent", new Border { Height = 2, VerticalAlignment = VerticalAlignment.Bottom });
            // Template priority, so the checked style's setter outranks it.
            accent.SetValue(Border.BackgroundProperty, Brushes.Transparent, BindingPriority.Template);
            return new Panel { Children = { XamlIlHelpers.TemplateBorder(XamlIlHelpers.BuildContentPresenter(sp)), accent } };
        }

        // tool-action Button: a border around the content, aligned by HorizontalContentAlignment.
        public static object Build_3(IServiceProvider sp) => XamlIlHelpers.TemplateBorder(XamlIlHelpers.BuildContentPresenter(sp));

        // Expander: a workbench-expander toggle showing the header and bound both ways to
        // IsExpanded, over the content, which shows while expanded.
        public static unsafe object Build_4(IServiceProvider sp)
        {
            var header = new ToggleButton
            {
                Classes = { "workbench-expander" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Template = new ControlTemplate
                {
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&BuildExpanderHeader, sp)
                },
                [~ToggleButton.IsCheckedProperty] = new TemplateBinding(Expander.IsExpandedProperty) { Mode = BindingMode.TwoWay },
                [~ContentControl.ContentProperty] = new TemplateBinding(HeaderedContentControl.HeaderProperty),
                [~ContentControl.ContentTemplateProperty] = new TemplateBinding(HeaderedContentControl.HeaderTemplateProperty),
            };
            DockPanel.SetDock(header, Dock.Top);
            var content = XamlIlHelpers.BuildContentPresenter(sp);
            content[~Visual.IsVisibleProperty] = new TemplateBinding(Expander.IsExpandedProperty);
            return new DockPanel { Children = { header, content } };
        }

        // The expander's header toggle: the Chevron arrow, which the checked style turns 90°, beside the header.
        private static object BuildExpanderHeader(IServiceProvider sp)
        {
            var chevron = XamlIlHelpers.Named(sp, "Chevron", new Path
            {
                Data = Geometry.Parse("M 0,0 L 4,4 L 0,8"),
                StrokeThickness = 1.5,
                Width = 8,
                Height = 8,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                [~Shape.StrokeProperty] = new TemplateBinding(TemplatedControl.ForegroundProperty),
            });
            return XamlIlHelpers.TemplateBorder(new DockPanel { Children = { chevron, XamlIlHelpers.BuildContentPresenter(sp) } });
        }
    }
}
