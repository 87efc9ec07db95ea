using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace CompiledAvaloniaXaml;

/// <summary>
/// The Amiga theme's templates. The primary button and the op-tab are a bevel of two borders: an
/// outer "shadow" drawn on the bottom and right, an inner "highlight" drawn on the top and left
/// around the control's background. The pressed and checked styles swap the two brushes.
/// </summary>
internal static class TemplateBuilders
{
    public static object BuildPrimaryButtonTemplate(IServiceProvider sp) => BuildBevel(sp);

    public static object BuildGhostButtonTemplate(IServiceProvider sp) =>
        XamlIlHelpers.Named(sp, "bd", XamlIlHelpers.TemplateBorder(XamlIlHelpers.BuildContentPresenter(sp)));

    public static object BuildOperationTabTemplate(IServiceProvider sp) => BuildBevel(sp);

    private static Border BuildBevel(IServiceProvider sp)
    {
        var highlight = XamlIlHelpers.Named(sp, "highlight", new Border
        {
            BorderThickness = new Thickness(2, 2, 0, 0),
            Child = XamlIlHelpers.BuildContentPresenter(sp),
            [~Border.BorderBrushProperty] = new DynamicResourceExtension("Amiga.Highlight").ProvideValue(sp),
            [~Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
            [~Border.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
        });
        return XamlIlHelpers.Named(sp, "shadow", new Border
        {
            BorderThickness = new Thickness(0, 0, 2, 2),
            Child = highlight,
            [~Border.BorderBrushProperty] = new DynamicResourceExtension("Amiga.Shadow").ProvideValue(sp),
        });
    }
}
