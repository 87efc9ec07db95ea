/*
 * Starts a desktop app whose window shows one sample of each styled control under the theme chosen
 * by its argument. At initialization it stacks three style layers on the application: Fluent, then
 * the light or Amiga styles, then the workbench styles. AmigaThemeBuilder fills the last two
 * layers against one shared XAML context. The controls pick up those styles through the class
 * names they carry, and the window's background comes from the Win.BG resource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using CompiledAvaloniaXaml;

// Shows one control of each class that the themes style, under the theme named by the
// argument: light (the default) or amiga, with the workbench styles on top.
AppBuilder.Configure(() => new ExampleApp(args.Length > 0 ? args[0] : "light"))
    .UsePlatformDetect()
    .StartWithClassicDesktopLifetime(args);

/// <summary>
/// The theme argument is captured by the primary constructor and read only in
/// OnFrameworkInitializationCompleted.
/// </summary>
class ExampleApp(string theme) : Application
{
    public override void OnFrameworkInitializationCompleted()
    {
        Styles.Add(new FluentTheme());
        // One context serves both populate calls, so they share its name scope and parent stack.
        // With no static providers, any service the context does not answer itself goes straight
        // to the root provider.
        var context = new XamlIlContext.Context<Styles>(XamlIlRuntimeHelpers.CreateRootServiceProviderV2(), [], "avares://RenriVel/App.axaml");
        var themeStyles = new Styles();
        // Only the exact, case-sensitive string amiga picks the Amiga theme. Any other argument,
        // such as dark, gets the light styles while the title still reads "Themes: dark".
        if (theme == "amiga")
            AmigaThemeBuilder.PopulateAmigaTheme(context, themeStyles);
        else
            AmigaThemeBuilder.PopulateStyles(context, themeStyles);
        var workbench = new Styles();
        AmigaThemeBuilder.PopulateWorkbenchStyles(context, workbench);
        // Later entries win where setters clash, so this order lets the theme override Fluent and
        // the workbench styles override both.
        Styles.Add(themeStyles);
        Styles.Add(workbench);

        // The background is a dynamic resource binding, so it follows whichever Win.BG resource is
        // in scope rather than a colour fixed here.
        var window = new Window
        {
            Title = $"Themes: {theme}", Width = 420, Height = 640,
            [~TemplatedControl.BackgroundProperty] = new DynamicResourceExtension("Win.BG"),
            Content = new StackPanel
            {
                Margin = new Thickness(16), Spacing = 8,
                Children =
                {
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
                    {
                        new Button { Classes = { "primary" }, Content = "Read disk" },
                        new Button { Classes = { "ghost" }, Content = "Cancel" },
                    } },
                    new StackPanel { Orientation = Orientation.Horizontal, Children =
                    {
                        new ToggleButton { Classes = { "op-tab" }, Content = "Read", IsChecked = true },
                        new ToggleButton { Classes = { "op-tab" }, Content = "Write" },
                    } },
                    new Label { Content = "Image name" },
                    new TextBox { Text = "disk.img" },
                    new ComboBox { ItemsSource = new[] { "ibm.1440", "ibm.720", "amiga.amigados" }, SelectedIndex = 0 },
                    new CheckBox { Content = "Verify", IsChecked = true },
                    new RadioButton { Content = "Drive A" },
                    new Rectangle { Classes = { "hsep" } },
                    new ToggleButton { Classes = { "workbench-nav" }, Content = "Workbench", IsChecked = true },
                    new ToggleButton { Classes = { "library-tab" }, Content = "Library", IsChecked = true },
                    new Button { Classes = { "tool-action" }, Content = "Rescue Read" },
                    new Expander { Header = "Options", Content = new TextBlock { Text = "Retries: 3" }, IsExpanded = true },
                }
            }
        };
        ((IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!).MainWindow = window;
        base.OnFrameworkInitializationCompleted();
    }
}
