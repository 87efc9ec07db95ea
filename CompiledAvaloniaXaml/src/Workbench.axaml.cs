/*
 * Builds the workbench theme's Avalonia style set in code. It creates a XAML runtime context
 * rooted at the caller's Styles collection, then adds styles in order: toggle buttons with the
 * workbench-nav and library-tab classes, tool-action buttons, and plain TextBox, ComboBox and
 * Expander controls, plus a chevron rotation. Most brushes and fonts are DynamicResourceExtension
 * lookups by key, so they follow whatever resources are in scope where a control is styled.
 * Control templates are not built here: each ControlTemplate holds a deferred factory that points
 * at a static builder in XamlClosure_4 and shares the one context. The parent pushed at the start
 * is popped at the end, before the name scope is completed.
 */
#pragma warning disable
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public partial class AmigaThemeBuilder
    {
        /// <summary>
        /// Every style is added to the given collection, in source order. A base class style always
        /// comes before its pseudo-class variants, so when both match with equal specificity, the
        /// variant's setters win.
        /// </summary>
        public static unsafe void PopulateWorkbenchStyles(IServiceProvider serviceProvider, Styles styles)
        {
            // The base URI lets relative resource references made through this context resolve
            // against the Workbench.axaml location.
            var context = new XamlIlContext.Context<Styles>(serviceProvider, new object[] { ServiceSingletons.Singleton }, "avares://RenriVel/Themes/Workbench.axaml");
            context.RootObject = styles;
            context.IntermediateRoot = styles;
            // While this parent is on the stack, markup services that walk the parent chain find
            // the Styles collection. The push must be balanced by the PopParent call at the end of
            // the method.
            context.PushParent(styles);

            var workbenchNav = new Style(x => x.OfType<ToggleButton>().Class("workbench-nav"));
            workbenchNav.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Win.SubText")));
            // The alpha byte is 00, so the brush is a fully transparent white rather than no brush
            // at all.
            workbenchNav.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
            workbenchNav.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)));
            workbenchNav.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8, 8, 8, 8)));
            workbenchNav.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 6, 6, 6)));
            workbenchNav.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
            // The template tree is not created here. The function pointer and the shared context
            // are stored, and the builder runs each time a matching button gets templated.
            workbenchNav.Add(new Setter(TemplatedControl.TemplateProperty, new ControlTemplate
            {
                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&XamlClosure_4.Build_1, context)
            }));
            styles.Add(workbenchNav);

            // Only the background changes on hover, so the foreground stays Win.SubText unless the
            // checked style below also matches.
            var workbenchNavOver = new Style(x => x.OfType<ToggleButton>().Class("workbench-nav").Class(":pointerover"));
            workbenchNavOver.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Win.Panel2")));
            styles.Add(workbenchNavOver);

            // This is added after the hover style. A checked button under the pointer therefore
            // shows Win.Highlight, because the later style wins for the background.
            var workbenchNavChecked = new Style(x => x.OfType<ToggleButton>().Class("workbench-nav").Class(":checked"));
            workbenchNavChecked.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Win.Highlight")));
            workbenchNavChecked.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Win.Tab.Active.FG")));
            styles.Add(workbenchNavChecked);

            var libraryTab = new Style(x => x.OfType<ToggleButton>().Class("library-tab"));
            libraryTab.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Win.SubText")));
            libraryTab.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Win.Panel")));
            // The bottom edge has zero thickness, so the separator border is drawn on the left,
            // top and right only.
            libraryTab.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 0)));
            libraryTab.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Win.Separator")));
            libraryTab.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 8, 8, 8)));
            // The fixed height of 38 plus horizontal stretch means every library tab fills the
            // available width at a uniform height.
            libraryTab.Add(new Setter(Layoutable.HeightProperty, 38d));
            libraryTab.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            libraryTab.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
            libraryTab.Add(new Setter(TemplatedControl.FontSizeProperty, 12d));
            libraryTab.Add(new Setter(TemplatedControl.TemplateProperty, new ControlTemplate
            {
                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&XamlClosure_4.Build_2, context)
            }));
            styles.Add(libraryTab);

            var libraryTabOver = new Style(x => x.OfType<ToggleButton>().Class("library-tab").Class(":pointerover"));
            libraryTabOver.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Win.Panel2")));
            libraryTabOver.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Win.Text")));
            styles.Add(libraryTabOver);

            // A checked tab keeps the same background as hover but switches its border to the
            // accent brush and its text to semi-bold.
            var libraryTabChecked = new Style(x => x.OfType<ToggleButton>().Class("library-tab").Class(":checked"));
            libraryTabChecked.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Win.Panel2")));
            libraryTabChecked.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Win.Accent")));
            libraryTabChecked.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Win.Text")));
            libraryTabChecked.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
            styles.Add(libraryTabChecked);

            // This selector reaches through the tab's template to a Border named TabAccent. It
            // paints that element with the accent brush only while the tab is checked.
            var tabAccent = new Style(x => x.OfType<ToggleButton>().Class("library-tab").Class(":checked").Template().OfType<Border>().Name("TabAccent"));
            tabAccent.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Win.Accent")));
            styles.Add(tabAccent);

            // Tool actions get a fixed 280 by 42 size and are left-aligned together with their
            // content. The padding is 16 on each side and zero vertically, so the label centring
            // depends on the template.
            var toolAction = new Style(x => x.OfType<Button>().Class("tool-action"));
            toolAction.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Win.Panel2")));
            toolAction.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Win.Text")));
            toolAction.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Win.Input.Border")));
            toolAction.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
            toolAction.Add(new Setter(TemplatedControl.FontFamilyProperty, new DynamicResourceExtension("Win.FontMain")));
            toolAction.Add(new Setter(TemplatedControl.FontSizeProperty, 14d));
            toolAction.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 0, 16, 0)));
            toolAction.Add(new Setter(Layoutable.WidthProperty, 280d));
            toolAction.Add(new Setter(Layoutable.HeightProperty, 42d));
            toolAction.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left));
            toolAction.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
            toolAction.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
            // This uses the same deferred-template pattern as above, with its own builder.
            toolAction.Add(new Setter(TemplatedControl.TemplateProperty, new ControlTemplate
            {
                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&XamlClosure_4.Build_3, context)
            }));
            styles.Add(toolAction);

            var toolActionOver = new Style(x => x.OfType<Button>().Class("tool-action").Class(":pointerover"));
            toolActionOver.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Win.Panel")));
            toolActionOver.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Win.Accent")));
            styles.Add(toolActionOver);

            // Focus and hover both set the accent border. Keyboard focus is therefore shown the
            // same way as hover.
            var toolActionFocus = new Style(x => x.OfType<Button>().Class("tool-action").Class(":focus"));
            toolActionFocus.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Win.Accent")));
            styles.Add(toolActionFocus);

            // Because it is added after the hover style, the pressed background replaces the hover
            // background while the button is held down.
            var toolActionPressed = new Style(x => x.OfType<Button>().Class("tool-action").Class(":pressed"));
            toolActionPressed.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Win.Input.BG")));
            styles.Add(toolActionPressed);

            // The 0.55 opacity applies to the whole control, on top of the disabled foreground
            // brush.
            var toolActionDisabled = new Style(x => x.OfType<Button>().Class("tool-action").Class(":disabled"));
            toolActionDisabled.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Win.Btn.Disabled.FG")));
            toolActionDisabled.Add(new Setter(Visual.OpacityProperty, 0.55));
            styles.Add(toolActionDisabled);

            // This has no class filter, so it applies to every TextBox within reach of this
            // collection.
            var textBox = new Style(x => x.OfType<TextBox>());
            textBox.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8, 8, 8, 8)));
            textBox.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 8, 10, 8)));
            styles.Add(textBox);

            // Like the TextBox style, this one matches every ComboBox and makes it stretch to its
            // container's width.
            var comboBox = new Style(x => x.OfType<ComboBox>());
            comboBox.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8, 8, 8, 8)));
            comboBox.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            styles.Add(comboBox);

            var expander = new Style(x => x.OfType<Expander>());
            expander.Add(new Setter(Layoutable.MinHeightProperty, 0d));
            expander.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            // The Expander's whole template is replaced through a deferred builder, in the same
            // way as the button templates.
            expander.Add(new Setter(TemplatedControl.TemplateProperty, new ControlTemplate
            {
                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&XamlClosure_4.Build_4, context)
            }));
            styles.Add(expander);

            // This targets a Path named Chevron inside the template of a checked
            // workbench-expander toggle. It does not target the toggle itself, so it does not
            // conflict with the plain workbench-expander style added after it.
            var chevron = new Style(x => x.OfType<ToggleButton>().Class("workbench-expander").Class(":checked").Template().OfType<Path>().Name("Chevron"));
            var rotate = new RotateTransform();
            // The angle is set once on a single shared RotateTransform instance, turning the
            // chevron by 90 degrees while checked.
            rotate.SetValue(RotateTransform.AngleProperty, 90d, BindingPriority.Template);
            chevron.Add(new Setter(Visual.RenderTransformProperty, rotate));
            styles.Add(chevron);

            var workbenchExpander = new Style(x => x.OfType<ToggleButton>().Class("workbench-expander"));
            // The minimum height of zero lets the toggle shrink to its content.
            workbenchExpander.Add(new Setter(Layoutable.MinHeightProperty, 0d));
            styles.Add(workbenchExpander);

            // Popping here balances the push made at the start, so the parent stack is empty again
            // before the name scope is completed.
            context.PopParent();
            context.AvaloniaNameScope.Complete();
        }
    }
}
#pragma warning restore
