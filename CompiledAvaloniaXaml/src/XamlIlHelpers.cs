using System;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    /// <summary>Pieces shared by the compiled theme documents and their templates.</summary>
    internal static class XamlIlHelpers
    {
        /// <summary>The property that a setter's markup extension provides its value for.</summary>
        public static PropertyInfo GetProvideTargetProperty() => typeof(Setter).GetProperty(nameof(Setter.Value));

        /// <summary>Names a template element and registers it in the template's name scope.</summary>
        public static T Named<T>(IServiceProvider sp, string name, T element) where T : StyledElement
        {
            element.Name = name;
            ((INameScope)sp.GetService(typeof(INameScope))).Register(name, element);
            return element;
        }

        /// <summary>The templated control's content, placed as its content alignments say.</summary>
        /// <remarks>
        /// A base theme's state styles restyle any presenter of this name; local values keep it
        /// clear and in the control's own foreground, as this theme's styles set them.
        /// </remarks>
        public static ContentPresenter BuildContentPresenter(IServiceProvider sp) => Named(sp, "PART_ContentPresenter", new ContentPresenter
        {
            Background = null,
            [~ContentPresenter.ForegroundProperty] = new Binding(nameof(TemplatedControl.Foreground)) { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) },
            [~ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
            [~ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty),
            [~ContentPresenter.HorizontalContentAlignmentProperty] = new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty),
            [~ContentPresenter.VerticalContentAlignmentProperty] = new TemplateBinding(ContentControl.VerticalContentAlignmentProperty),
        });

        /// <summary>A border that takes the templated control's background, border and padding.</summary>
        public static Border TemplateBorder(Control child) => new Border
        {
            Child = child,
            [~Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
            [~Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
            [~Border.BorderThicknessProperty] = new TemplateBinding(TemplatedControl.BorderThicknessProperty),
            [~Border.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
        };
    }
}
