/*
 * Headless Avalonia tests that load the app's theme styles into a window and check colours, corner
 * radii, transforms and visibility on named parts of control templates. Show builds a XamlIl
 * context rooted at App.axaml, fills one Styles with either the light or the Amiga theme, adds the
 * workbench styles after it and shows a window so that templates are applied. Part, ColorOf and
 * Set then find template children, read solid brush colours and force pseudo-classes without real
 * input.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.VisualTree;
using CompiledAvaloniaXaml;

[assembly: AvaloniaTestApplication(typeof(ThemeTests))]

public class ThemeTests
{
    /// <summary>
    /// A bare Application with FluentTheme added after setup, so control templates fall back to
    /// Fluent wherever the app styles set nothing.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Application>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions())
        .AfterSetup(builder => builder.Instance!.Styles.Add(new FluentTheme()));

    // A window styled by the Amiga theme (or the light one), then the workbench styles, as an app adds them.
    static T Show<T>(T control, bool amiga = false) where T : Control
    {
        // The root service provider and base URI let the populate methods resolve resources and
        // avares paths as they would inside App.axaml.
        var context = new XamlIlContext.Context<Styles>(XamlIlRuntimeHelpers.CreateRootServiceProviderV2(), [], "avares://RenriVel/App.axaml");
        var theme = new Styles();
        if (amiga) AmigaThemeBuilder.PopulateAmigaTheme(context, theme);
        else AmigaThemeBuilder.PopulateStyles(context, theme);
        var workbench = new Styles();
        AmigaThemeBuilder.PopulateWorkbenchStyles(context, workbench);
        // Workbench styles come after the theme, so where both set a property the workbench value
        // wins.
        var window = new Window { Content = new StackPanel { Children = { control } }, Styles = { theme, workbench } };
        // Showing the window applies templates; before this no template parts exist for Part to
        // find.
        window.Show();
        return control;
    }

    /// <summary>
    /// Single fails the test when a template has no part by that name, or more than one.
    /// </summary>
    static T Part<T>(Visual control, string name) where T : Control =>
        control.GetVisualDescendants().OfType<T>().Single(c => c.Name == name);

    /// <summary>
    /// Fails the test if the brush is null or not a solid colour, rather than returning a default
    /// colour.
    /// </summary>
    static Color ColorOf(IBrush? brush) => Assert.IsAssignableFrom<ISolidColorBrush>(brush).Color;

    /// <summary>
    /// Classes refuses names that start with a colon, so pseudo-classes such as :pressed are set
    /// through IPseudoClasses to fake input.
    /// </summary>
    static void Set(StyledElement control, string pseudoClass) => ((IPseudoClasses)control.Classes).Set(pseudoClass, true);

    [AvaloniaFact]
    public void TheLightThemeStylesButtonsAndInputs()
    {
        var button = Show(new Button { Classes = { "primary" }, Content = "Read" });
        var textBox = Show(new TextBox());
        var bd = Part<Border>(button, "bd");
        Assert.Equal(Color.Parse("#2f6fde"), ColorOf(bd.Background));
        Assert.Equal(new CornerRadius(8), bd.CornerRadius);
        Assert.Equal("Read", button.Presenter!.Content);
        // Same, not Equal: the background must be the resource object itself.
        Assert.Same(textBox.FindResource("Win.Input.BG"), textBox.Background);
    }

    [AvaloniaFact]
    public void TheAmigaThemeGivesButtonsABevel()
    {
        var button = Show(new Button { Classes = { "primary" }, Content = "Read" }, amiga: true);
        var textBox = Show(new TextBox(), amiga: true);
        var shadow = Part<Border>(button, "shadow");
        // The Amiga button nests a highlight border inside a shadow border, and the two colours
        // form the bevel.
        var highlight = Assert.IsType<Border>(shadow.Child);
        Assert.Equal("highlight", highlight.Name);
        Assert.Equal(Color.Parse("#003388"), ColorOf(shadow.BorderBrush));
        Assert.Equal(Color.Parse("#ff8800"), ColorOf(highlight.BorderBrush));
        Assert.Equal(Color.Parse("#cc5500"), ColorOf(highlight.Background));
        Assert.Equal(Color.Parse("#0044dd"), ColorOf(textBox.Background));
    }

    [AvaloniaFact]
    public void TheWorkbenchStylesMarkACheckedTabAndTurnAnExpandedChevron()
    {
        var tab = Show(new ToggleButton { Classes = { "library-tab" }, Content = "Disks" });
        var accent = Part<Border>(tab, "TabAccent");
        Assert.Equal(Colors.Transparent, ColorOf(accent.Background));
        // The accent follows IsChecked at once, with no need to show the window again.
        tab.IsChecked = true;
        Assert.Equal(Color.Parse("#2f6fde"), ColorOf(accent.Background));

        var expander = Show(new Expander { Header = "Options", Content = new TextBlock { Text = "inside" } }, amiga: true);
        var chevron = Part<Path>(expander, "Chevron");
        // Collapsed means no transform at all; expanding sets a 90-degree RotateTransform and
        // shows the presenter.
        Assert.Null(chevron.RenderTransform);
        Assert.False(expander.Presenter!.IsVisible);
        expander.IsExpanded = true;
        Assert.Equal(90, Assert.IsType<RotateTransform>(chevron.RenderTransform).Angle);
        Assert.True(expander.Presenter!.IsVisible);
    }

    [AvaloniaFact]
    public void TheExpanderHeaderTogglesTheExpander()
    {
        var expander = Show(new Expander { Header = "Options" });
        var header = expander.GetVisualDescendants().OfType<ToggleButton>().Single();
        Assert.Contains("workbench-expander", header.Classes);
        Assert.Equal("Options", header.Content);
        // The header's IsChecked drives the expander's IsExpanded, so checking it expands the
        // expander.
        header.IsChecked = true;
        Assert.True(expander.IsExpanded);
    }

    [AvaloniaFact]
    public void APressedAmigaButtonOrCheckedTabInvertsTheBevel()
    {
        var button = Show(new Button { Classes = { "primary" } }, amiga: true);
        Set(button, ":pressed");
        // Pressed swaps the two bevel colours, #ff8800 and #003388, and darkens the highlight fill
        // from #cc5500 to #883300.
        Assert.Equal(Color.Parse("#ff8800"), ColorOf(Part<Border>(button, "shadow").BorderBrush));
        Assert.Equal(Color.Parse("#003388"), ColorOf(Part<Border>(button, "highlight").BorderBrush));
        Assert.Equal(Color.Parse("#883300"), ColorOf(Part<Border>(button, "highlight").Background));

        var tab = Show(new ToggleButton { Classes = { "op-tab" }, IsChecked = true }, amiga: true);
        // A checked op-tab gets the same swapped bevel but a blue #0066cc fill.
        Assert.Equal(Color.Parse("#ff8800"), ColorOf(Part<Border>(tab, "shadow").BorderBrush));
        Assert.Equal(Color.Parse("#0066cc"), ColorOf(Part<Border>(tab, "highlight").Background));
    }

    [AvaloniaFact]
    public void LightStatesRestyleTheTemplateBorder()
    {
        var button = Show(new Button { Classes = { "ghost" } });
        Set(button, ":pointerover");
        Assert.Equal(Color.Parse("#e6ebf1"), ColorOf(Part<Border>(button, "bd").Background));

        var tab = Show(new ToggleButton { Classes = { "op-tab" }, IsChecked = true });
        var bd = Part<Border>(tab, "bd");
        Assert.Equal(Colors.White, ColorOf(bd.Background));
        Assert.Equal(Color.Parse("#2f6fde"), ColorOf(bd.BorderBrush));
        // The checked light op-tab has square corners, unlike the 8-pixel radius on primary
        // buttons.
        Assert.Equal(new CornerRadius(0), bd.CornerRadius);
        // The base theme's checked style for a presenter of this name stays off it.
        Assert.Null(tab.Presenter!.Background);
        Assert.Equal(Color.Parse("#1f2328"), ColorOf(tab.Presenter.Foreground));
        Set(tab, ":pointerover");
        // Hover on a checked tab overrides its white background.
        Assert.Equal(Color.Parse("#eef1f5"), ColorOf(bd.Background));
    }
}
