using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml;

public partial class AmigaThemeBuilder
{
    public static void PopulateAmigaTheme(IServiceProvider serviceProvider, Styles rootInstance)
    {
        var resources = rootInstance.Resources;
        resources.Add("Win.FontMain", new FontFamily("Inter"));
        resources.Add("Win.FontMono", new FontFamily("Inter"));
        resources.Add("Win.FontSize", 12d);
        resources.Add("Win.FontSizeMono", 12d);
        resources.Add("Win.BG", ColorBrush("#ff0055aa"));
        resources.Add("Win.Panel", ColorBrush("#ff0066cc"));
        resources.Add("Win.Panel2", ColorBrush("#ff0077e0"));
        resources.Add("Win.Text", ColorBrush("#ffffffff"));
        resources.Add("Win.SubText", ColorBrush("#ffaaddff"));
        resources.Add("Win.Accent", ColorBrush("#ffcc5500"));
        resources.Add("Win.AccentHover", ColorBrush("#ffff8800"));
        resources.Add("Win.Separator", ColorBrush("#ff003388"));
        resources.Add("Win.Highlight", ColorBrush("#ffff8800"));
        resources.Add("Win.Success", ColorBrush("#ff50ff80"));
        resources.Add("Win.Warning", ColorBrush("#ffff8800"));
        resources.Add("Win.Error", ColorBrush("#ffff4060"));
        resources.Add("Win.TitleBar.BG", ColorBrush("#ffaad8ff"));
        resources.Add("Win.TitleBar.FG", ColorBrush("#ff000000"));
        resources.Add("Win.TitleBar.Close", ColorBrush("#ffff5555"));
        resources.Add("Win.TitleBar.Min", ColorBrush("#ffff9900"));
        resources.Add("Win.Input.BG", ColorBrush("#ff0044dd"));
        resources.Add("Win.Input.Border", ColorBrush("#ff00aaff"));
        resources.Add("Win.Input.FocusBdr", ColorBrush("#ffff9900"));
        resources.Add("Win.Btn.BG", ColorBrush("#ffcc5500"));
        resources.Add("Win.Btn.FG", ColorBrush("#ffffffff"));
        resources.Add("Win.Btn.Hover", ColorBrush("#ffff8800"));
        resources.Add("Win.Btn.Pressed", ColorBrush("#ff883300"));
        resources.Add("Win.Btn.Disabled.BG", ColorBrush("#ff557799"));
        resources.Add("Win.Btn.Disabled.FG", ColorBrush("#ff99ccff"));
        resources.Add("Win.Btn.Ghost.Hover", ColorBrush("#ff0066cc"));
        resources.Add("Win.Tab.Active.BG", ColorBrush("#ff0066cc"));
        resources.Add("Win.Tab.Active.FG", ColorBrush("#ffffffff"));
        resources.Add("Win.Tab.Active.Bdr", ColorBrush("#ff001144"));
        resources.Add("Win.Tab.Idle.BG", ColorBrush("#ff0044dd"));
        resources.Add("Win.Tab.Idle.FG", ColorBrush("#ffaaddff"));
        resources.Add("Win.Log.BG", ColorBrush("#ff001144"));
        resources.Add("Win.Log.FG", ColorBrush("#ff00ff88"));
        resources.Add("Win.Cmd.BG", ColorBrush("#ff000811"));
        resources.Add("Win.Cmd.FG", ColorBrush("#ff00ddff"));
        resources.Add("Amiga.Highlight", ColorBrush("#ffff8800"));
        resources.Add("Amiga.Shadow", ColorBrush("#ff003388"));
        resources.Add("Win.Corner", new CornerRadius(0d, 0d, 0d, 0d));
        resources.Add("Win.CornerBtn", new CornerRadius(0d, 0d, 0d, 0d));
        resources.Add("Win.BtnPadding", new Thickness(12d, 5d, 12d, 5d));
        resources.Add("Win.ThemeName", "Amiga");
        resources.Add("Win.ThemeToggleLabel", "Dark");
        resources.Add("Win.Drive.BG", ColorBrush("#ff001a55"));
        resources.Add("Win.Drive.Border", ColorBrush("#ff001144"));

        rootInstance.Add(new Style(x => x.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Dynamic("Win.Input.BG")),
                new Setter(TemplatedControl.ForegroundProperty, Dynamic("Win.Text")),
                new Setter(TemplatedControl.BorderBrushProperty, Dynamic("Win.Input.Border")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4d, 3d, 4d, 3d)),
                new Setter(TemplatedControl.FontFamilyProperty, Dynamic("Win.FontMono")),
                new Setter(TemplatedControl.FontSizeProperty, Dynamic("Win.FontSize")),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBox.CaretBrushProperty, Dynamic("Win.Text")),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<TextBox>().Class(":focus"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, Dynamic("Win.Input.FocusBdr")),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<Label>())
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Dynamic("Win.Text")),
                new Setter(TemplatedControl.FontFamilyProperty, Dynamic("Win.FontMain")),
                new Setter(TemplatedControl.FontSizeProperty, Dynamic("Win.FontSize")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 6d, 0d)),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Dynamic("Win.Panel")),
                new Setter(TemplatedControl.ForegroundProperty, Dynamic("Win.Text")),
                new Setter(TemplatedControl.BorderBrushProperty, Dynamic("Win.Input.Border")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                new Setter(TemplatedControl.FontFamilyProperty, Dynamic("Win.FontMono")),
                new Setter(TemplatedControl.FontSizeProperty, Dynamic("Win.FontSize")),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<ComboBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Dynamic("Win.Panel")),
                new Setter(TemplatedControl.ForegroundProperty, Dynamic("Win.Text")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6d, 3d, 6d, 3d)),
                new Setter(TemplatedControl.FontFamilyProperty, Dynamic("Win.FontMono")),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<ComboBoxItem>().Class(":selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Dynamic("Win.Highlight")),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFu)),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<CheckBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Dynamic("Win.Text")),
                new Setter(TemplatedControl.FontFamilyProperty, Dynamic("Win.FontMain")),
                new Setter(TemplatedControl.FontSizeProperty, Dynamic("Win.FontSize")),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<RadioButton>())
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Dynamic("Win.Text")),
                new Setter(TemplatedControl.FontFamilyProperty, Dynamic("Win.FontMain")),
                new Setter(TemplatedControl.FontSizeProperty, Dynamic("Win.FontSize")),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<Button>().Class("primary"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Dynamic("Win.Btn.BG")),
                new Setter(TemplatedControl.ForegroundProperty, Dynamic("Win.Btn.FG")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)),
                new Setter(TemplatedControl.PaddingProperty, Dynamic("Win.BtnPadding")),
                new Setter(TemplatedControl.FontFamilyProperty, Dynamic("Win.FontMain")),
                new Setter(TemplatedControl.FontSizeProperty, Dynamic("Win.FontSize")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(TemplatedControl.TemplateProperty, CreateTemplate(TemplateBuilders.BuildPrimaryButtonTemplate, serviceProvider)),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<Button>().Class("primary").Class(":pointerover").Template().OfType<Border>().Name("highlight"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Dynamic("Win.Btn.Hover")),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<Button>().Class("primary").Class(":pressed").Template().OfType<Border>().Name("highlight"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, Dynamic("Amiga.Shadow")),
                new Setter(Border.BackgroundProperty, Dynamic("Win.Btn.Pressed")),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<Button>().Class("primary").Class(":pressed").Template().OfType<Border>().Name("shadow"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, Dynamic("Amiga.Highlight")),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<Button>().Class("primary").Class(":disabled").Template().OfType<Border>().Name("highlight"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Dynamic("Win.Btn.Disabled.BG")),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<Button>().Class("primary").Class(":disabled"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Dynamic("Win.Btn.Disabled.FG")),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<Button>().Class("ghost"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                new Setter(TemplatedControl.ForegroundProperty, Dynamic("Win.Text")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6d, 3d, 6d, 3d)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(TemplatedControl.FontFamilyProperty, Dynamic("Win.FontMain")),
                new Setter(TemplatedControl.FontSizeProperty, Dynamic("Win.FontSize")),
                new Setter(TemplatedControl.TemplateProperty, CreateTemplate(TemplateBuilders.BuildGhostButtonTemplate, serviceProvider)),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<Button>().Class("ghost").Class(":pointerover").Template().OfType<Border>().Name("bd"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Dynamic("Win.Btn.Ghost.Hover")),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF000000u)),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<Button>().Class("ghost").Class(":pressed").Template().OfType<Border>().Name("bd"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Dynamic("Win.Btn.Pressed")),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<ToggleButton>().Class("op-tab"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Dynamic("Win.Tab.Idle.BG")),
                new Setter(TemplatedControl.ForegroundProperty, Dynamic("Win.Tab.Idle.FG")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF000000u)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14d, 0d, 14d, 0d)),
                new Setter(TemplatedControl.FontFamilyProperty, Dynamic("Win.FontMain")),
                new Setter(TemplatedControl.FontSizeProperty, Dynamic("Win.FontSize")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(Layoutable.HeightProperty, 26d),
                new Setter(TemplatedControl.TemplateProperty, CreateTemplate(TemplateBuilders.BuildOperationTabTemplate, serviceProvider)),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<ToggleButton>().Class("op-tab").Class(":checked").Template().OfType<Border>().Name("highlight"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Dynamic("Win.Tab.Active.BG")),
                new Setter(Border.BorderBrushProperty, Dynamic("Amiga.Shadow")),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<ToggleButton>().Class("op-tab").Class(":checked").Template().OfType<Border>().Name("shadow"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, Dynamic("Amiga.Highlight")),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<ToggleButton>().Class("op-tab").Class(":checked"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Dynamic("Win.Tab.Active.FG")),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<ToggleButton>().Class("op-tab").Class(":pointerover").Template().OfType<Border>().Name("highlight"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Dynamic("Win.Btn.Hover")),
            }
        });

        rootInstance.Add(new Style(x => x.OfType<Rectangle>().Class("hsep"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 1d),
                new Setter(Shape.FillProperty, Dynamic("Win.Separator")),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            }
        });
    }

    private static DynamicResourceExtension Dynamic(string key) => new DynamicResourceExtension(key);

    private static SolidColorBrush ColorBrush(string color) => new SolidColorBrush(Color.Parse(color));

    private static ControlTemplate CreateTemplate(Func<IServiceProvider, object> build, IServiceProvider serviceProvider) =>
        new ControlTemplate { Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(build, serviceProvider) };
}
