/*
 * Builds the light theme into a Styles root: it registers named resources first, then appends
 * control styles whose setters refer back to those names. Brushes and fonts are registered as
 * deferred entries backed by builder function pointers, while sizes, corner radii, padding and
 * labels are stored as plain values. Every local helper shares one XAML context, and its parent
 * stack must stay balanced: root is pushed once at the start and popped at the end, each
 * BeginStyle is paired with an EndStyle, and each setter helper pushes and pops around its own
 * value. Style order is meaningful because later styles in the same collection override earlier
 * ones for the same property. After the styles are added, the context's name scope is attached to
 * root when root is a StyledElement, and the scope is then completed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    public partial class AmigaThemeBuilder
    {
        /// <summary>
        /// Fills root with the light theme: resource keys first, then control styles that look
        /// those keys up by name, so a dark theme must define the same keys for a theme switch to
        /// restyle everything.
        /// </summary>
        public static unsafe void PopulateStyles(IServiceProvider sp, Styles root)
        {
            // One context serves every helper below through closure capture, so resource lookups,
            // deferred builders and template factories all share its service provider, base URI
            // and parent stack.
            var context = new XamlIlContext.Context<Styles>(sp, new object[] { ServiceSingletons.Singleton }, "avares://RenriVel/Themes/LightTheme.axaml");
            // Root is recorded as both the root and the intermediate root and is pushed as the
            // first parent, so the stack is never empty while styles are built; the PopParent
            // after the last style undoes this push.
            context.RootObject = root;
            context.IntermediateRoot = root;
            context.PushParent(root);

            // The builder travels as a raw function pointer (cast to nint) together with the
            // shared context, so the key holds a factory rather than a value until the dictionary
            // resolves it.
            void AddDeferred(string key, delegate*<IServiceProvider, object> builder)
            {
                ((ResourceDictionary)root.Resources).AddDeferred(key, Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)builder, context));
            }

            // The style is pushed before its selector is assigned so that anything created while
            // it is open sees it as the current parent; every call must be matched by EndStyle, or
            // later styles would nest under a stale parent.
            Style BeginStyle(Selector selector)
            {
                var style = new Style();
                context.PushParent(style);
                style.Selector = selector;
                return style;
            }

            // The style is popped before being appended to root, so the stack returns to root and
            // the next BeginStyle starts from the same depth.
            void EndStyle(Style style)
            {
                context.PopParent();
                root.Add(style);
            }

            // Plain setters need no context because their value is final, and one value object is
            // shared by every control the style matches.
            void AddSetter(Style style, AvaloniaProperty property, object value)
            {
                style.Add(new Setter { Property = property, Value = value });
            }

            // The setter is pushed and ProvideTargetProperty is set only for the duration of
            // ProvideValue, so the dynamic resource extension sees the setter as its target;
            // clearing it afterwards keeps a stale target from leaking into the next setter. The
            // resulting value looks up the key from the styled control, so swapping the resource
            // behind a key restyles controls that already exist.
            void AddResourceSetter(Style style, AvaloniaProperty property, string key)
            {
                var setter = new Setter();
                context.PushParent(setter);
                setter.Property = property;
                var resource = new DynamicResourceExtension(key);
                context.ProvideTargetProperty = XamlIlHelpers.GetProvideTargetProperty();
                setter.Value = resource.ProvideValue(context);
                context.ProvideTargetProperty = null;
                context.PopParent();
                style.Add(setter);
            }

            // Setter and template are stacked in that order and popped in reverse, so the deferred
            // content factory captures the template as its parent; the content is produced through
            // the factory each time the template is applied, not here.
            void AddTemplateSetter(Style style, delegate*<IServiceProvider, object> builder)
            {
                var setter = new Setter();
                context.PushParent(setter);
                setter.Property = TemplatedControl.TemplateProperty;
                var template = new ControlTemplate();
                context.PushParent(template);
                template.Content = Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)builder, context);
                context.PopParent();
                setter.Value = template;
                context.PopParent();
                style.Add(setter);
            }

            // Selects a Border named bd inside the matched control's template, so the state styles
            // built with this helper take effect only on templates that contain a Border with that
            // exact name.
            Selector TemplateBorder(Selector owner) => owner.Template().OfType(typeof(Border)).Name("bd");

            // Reserves room for exactly the 48 entries added below (41 in the first run, 5 plain
            // values, 2 drive entries); if Resources is not a ResourceDictionary the reservation
            // is skipped.
            if (root.Resources is ResourceDictionary dictionary)
            {
                dictionary.EnsureCapacity(dictionary.Count + 48);
            }

            AddDeferred("Win.FontMain", &LightThemeBuilders.Build_1);
            AddDeferred("Win.FontMono", &LightThemeBuilders.Build_2);
            // Font sizes are stored as doubles, which FontSize setters can use directly: 14 for
            // the main font and 12 for the monospaced one.
            root.Resources.Add("Win.FontSize", 14d);
            root.Resources.Add("Win.FontSizeMono", 12d);
            AddDeferred("Win.BG", &LightThemeBuilders.Build_3);
            AddDeferred("Win.Panel", &LightThemeBuilders.Build_4);
            AddDeferred("Win.Panel2", &LightThemeBuilders.Build_5);
            AddDeferred("Win.Text", &LightThemeBuilders.Build_6);
            AddDeferred("Win.SubText", &LightThemeBuilders.Build_7);
            AddDeferred("Win.Accent", &LightThemeBuilders.Build_8);
            AddDeferred("Win.AccentHover", &LightThemeBuilders.Build_9);
            AddDeferred("Win.Separator", &LightThemeBuilders.Build_10);
            AddDeferred("Win.Highlight", &LightThemeBuilders.Build_11);
            AddDeferred("Win.Success", &LightThemeBuilders.Build_12);
            AddDeferred("Win.Warning", &LightThemeBuilders.Build_13);
            AddDeferred("Win.Error", &LightThemeBuilders.Build_14);
            AddDeferred("Win.TitleBar.BG", &LightThemeBuilders.Build_15);
            AddDeferred("Win.TitleBar.FG", &LightThemeBuilders.Build_16);
            AddDeferred("Win.TitleBar.Close", &LightThemeBuilders.Build_17);
            AddDeferred("Win.TitleBar.Min", &LightThemeBuilders.Build_18);
            AddDeferred("Win.Input.BG", &LightThemeBuilders.Build_19);
            AddDeferred("Win.Input.Border", &LightThemeBuilders.Build_20);
            AddDeferred("Win.Input.FocusBdr", &LightThemeBuilders.Build_21);
            AddDeferred("Win.Btn.BG", &LightThemeBuilders.Build_22);
            AddDeferred("Win.Btn.FG", &LightThemeBuilders.Build_23);
            AddDeferred("Win.Btn.Hover", &LightThemeBuilders.Build_24);
            AddDeferred("Win.Btn.Pressed", &LightThemeBuilders.Build_25);
            AddDeferred("Win.Btn.Disabled.BG", &LightThemeBuilders.Build_26);
            AddDeferred("Win.Btn.Disabled.FG", &LightThemeBuilders.Build_27);
            AddDeferred("Win.Btn.Ghost.Hover", &LightThemeBuilders.Build_28);
            AddDeferred("Win.Tab.Active.BG", &LightThemeBuilders.Build_29);
            AddDeferred("Win.Tab.Active.FG", &LightThemeBuilders.Build_30);
            AddDeferred("Win.Tab.Active.Bdr", &LightThemeBuilders.Build_31);
            AddDeferred("Win.Tab.Idle.BG", &LightThemeBuilders.Build_32);
            AddDeferred("Win.Tab.Idle.FG", &LightThemeBuilders.Build_33);
            AddDeferred("Win.Log.BG", &LightThemeBuilders.Build_34);
            AddDeferred("Win.Log.FG", &LightThemeBuilders.Build_35);
            AddDeferred("Win.Cmd.BG", &LightThemeBuilders.Build_36);
            AddDeferred("Win.Cmd.FG", &LightThemeBuilders.Build_37);
            AddDeferred("Amiga.Highlight", &LightThemeBuilders.Build_38);
            AddDeferred("Amiga.Shadow", &LightThemeBuilders.Build_39);
            // Each key is added once to this root, and styles look keys up by these exact strings,
            // so renaming a key here requires the same change in every setter that names it.
            root.Resources.Add("Win.Corner", new CornerRadius(8d, 8d, 8d, 8d));
            root.Resources.Add("Win.CornerBtn", new CornerRadius(8d, 8d, 8d, 8d));
            root.Resources.Add("Win.BtnPadding", new Thickness(14d, 6d, 14d, 6d));
            // ThemeName holds the current theme, while the toggle label holds the name of the
            // other one.
            root.Resources.Add("Win.ThemeName", "Light");
            root.Resources.Add("Win.ThemeToggleLabel", "Dark");
            AddDeferred("Win.Drive.BG", &LightThemeBuilders.Build_40);
            AddDeferred("Win.Drive.Border", &LightThemeBuilders.Build_41);

            // TextBox takes input colors, main font and accent caret from resources, while the
            // one-pixel border, padding and vertical centering stay fixed in this theme.
            var textBox = BeginStyle(Selectors.OfType(null, typeof(TextBox)));
            AddResourceSetter(textBox, TemplatedControl.BackgroundProperty, "Win.Input.BG");
            AddResourceSetter(textBox, TemplatedControl.ForegroundProperty, "Win.Text");
            AddResourceSetter(textBox, TemplatedControl.BorderBrushProperty, "Win.Input.Border");
            AddSetter(textBox, TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d));
            AddSetter(textBox, TemplatedControl.PaddingProperty, new Thickness(6d, 4d, 6d, 4d));
            AddResourceSetter(textBox, TemplatedControl.FontFamilyProperty, "Win.FontMain");
            AddResourceSetter(textBox, TemplatedControl.FontSizeProperty, "Win.FontSize");
            AddSetter(textBox, TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center);
            AddResourceSetter(textBox, TextBox.CaretBrushProperty, "Win.Accent");
            EndStyle(textBox);

            // Declared after the base TextBox style, so while a box has focus its border brush
            // comes from Win.Input.FocusBdr instead of Win.Input.Border.
            var textBoxFocus = BeginStyle(Selectors.OfType(null, typeof(TextBox)).Class(":focus"));
            AddResourceSetter(textBoxFocus, TemplatedControl.BorderBrushProperty, "Win.Input.FocusBdr");
            EndStyle(textBoxFocus);

            var label = BeginStyle(Selectors.OfType(null, typeof(Label)));
            AddResourceSetter(label, TemplatedControl.ForegroundProperty, "Win.SubText");
            AddResourceSetter(label, TemplatedControl.FontFamilyProperty, "Win.FontMain");
            AddResourceSetter(label, TemplatedControl.FontSizeProperty, "Win.FontSize");
            AddSetter(label, TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 8d, 0d));
            AddSetter(label, ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center);
            EndStyle(label);

            var comboBox = BeginStyle(Selectors.OfType(null, typeof(ComboBox)));
            AddResourceSetter(comboBox, TemplatedControl.BackgroundProperty, "Win.Input.BG");
            AddResourceSetter(comboBox, TemplatedControl.ForegroundProperty, "Win.Text");
            AddResourceSetter(comboBox, TemplatedControl.BorderBrushProperty, "Win.Input.Border");
            AddSetter(comboBox, TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d));
            AddResourceSetter(comboBox, TemplatedControl.FontFamilyProperty, "Win.FontMain");
            AddResourceSetter(comboBox, TemplatedControl.FontSizeProperty, "Win.FontSize");
            EndStyle(comboBox);

            // Drop-down items reuse the input background so the list matches the closed ComboBox.
            var comboBoxItem = BeginStyle(Selectors.OfType(null, typeof(ComboBoxItem)));
            AddResourceSetter(comboBoxItem, TemplatedControl.BackgroundProperty, "Win.Input.BG");
            AddResourceSetter(comboBoxItem, TemplatedControl.ForegroundProperty, "Win.Text");
            AddSetter(comboBoxItem, TemplatedControl.PaddingProperty, new Thickness(8d, 4d, 8d, 4d));
            AddResourceSetter(comboBoxItem, TemplatedControl.FontFamilyProperty, "Win.FontMain");
            EndStyle(comboBoxItem);

            // Because this style comes later than the plain item style, a selected item gets
            // Win.Highlight as background while its text keeps Win.Text.
            var comboBoxItemSelected = BeginStyle(Selectors.OfType(null, typeof(ComboBoxItem)).Class(":selected"));
            AddResourceSetter(comboBoxItemSelected, TemplatedControl.BackgroundProperty, "Win.Highlight");
            AddResourceSetter(comboBoxItemSelected, TemplatedControl.ForegroundProperty, "Win.Text");
            EndStyle(comboBoxItemSelected);

            var checkBox = BeginStyle(Selectors.OfType(null, typeof(CheckBox)));
            AddResourceSetter(checkBox, TemplatedControl.ForegroundProperty, "Win.Text");
            AddResourceSetter(checkBox, TemplatedControl.FontFamilyProperty, "Win.FontMain");
            AddResourceSetter(checkBox, TemplatedControl.FontSizeProperty, "Win.FontSize");
            EndStyle(checkBox);

            var radioButton = BeginStyle(Selectors.OfType(null, typeof(RadioButton)));
            AddResourceSetter(radioButton, TemplatedControl.ForegroundProperty, "Win.Text");
            AddResourceSetter(radioButton, TemplatedControl.FontFamilyProperty, "Win.FontMain");
            AddResourceSetter(radioButton, TemplatedControl.FontSizeProperty, "Win.FontSize");
            EndStyle(radioButton);

            // Applies only to Buttons carrying the primary class; the border thickness is zero and
            // the control template is replaced, so state colors below are applied to the
            // template's bd border rather than to Button.Background.
            var primaryButton = BeginStyle(Selectors.OfType(null, typeof(Button)).Class("primary"));
            AddResourceSetter(primaryButton, TemplatedControl.BackgroundProperty, "Win.Btn.BG");
            AddResourceSetter(primaryButton, TemplatedControl.ForegroundProperty, "Win.Btn.FG");
            AddSetter(primaryButton, TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d));
            AddResourceSetter(primaryButton, TemplatedControl.PaddingProperty, "Win.BtnPadding");
            AddResourceSetter(primaryButton, TemplatedControl.FontFamilyProperty, "Win.FontMain");
            AddResourceSetter(primaryButton, TemplatedControl.FontSizeProperty, "Win.FontSize");
            AddSetter(primaryButton, InputElement.CursorProperty, new Cursor(StandardCursorType.Hand));
            AddTemplateSetter(primaryButton, &LightThemeBuilders.Build_42);
            EndStyle(primaryButton);

            // Hover, pressed and disabled are declared in that order, so a later state overrides
            // an earlier one: a primary button that is both hovered and pressed shows
            // Win.Btn.Pressed.
            var primaryButtonHover = BeginStyle(TemplateBorder(Selectors.OfType(null, typeof(Button)).Class("primary").Class(":pointerover")));
            AddResourceSetter(primaryButtonHover, Border.BackgroundProperty, "Win.Btn.Hover");
            EndStyle(primaryButtonHover);

            var primaryButtonPressed = BeginStyle(TemplateBorder(Selectors.OfType(null, typeof(Button)).Class("primary").Class(":pressed")));
            AddResourceSetter(primaryButtonPressed, Border.BackgroundProperty, "Win.Btn.Pressed");
            EndStyle(primaryButtonPressed);

            // Disabled is split into two styles because the background lives on the template's bd
            // border, while the text color is the Button's own Foreground.
            var primaryButtonDisabledBorder = BeginStyle(TemplateBorder(Selectors.OfType(null, typeof(Button)).Class("primary").Class(":disabled")));
            AddResourceSetter(primaryButtonDisabledBorder, Border.BackgroundProperty, "Win.Btn.Disabled.BG");
            EndStyle(primaryButtonDisabledBorder);

            var primaryButtonDisabled = BeginStyle(Selectors.OfType(null, typeof(Button)).Class("primary").Class(":disabled"));
            AddResourceSetter(primaryButtonDisabled, TemplatedControl.ForegroundProperty, "Win.Btn.Disabled.FG");
            EndStyle(primaryButtonDisabled);

            // Ghost buttons keep a fixed brush for their background and no border; only hover and
            // pressed change the bd border's background.
            var ghostButton = BeginStyle(Selectors.OfType(null, typeof(Button)).Class("ghost"));
            AddSetter(ghostButton, TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu));
            AddResourceSetter(ghostButton, TemplatedControl.ForegroundProperty, "Win.Text");
            AddSetter(ghostButton, TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d));
            AddSetter(ghostButton, TemplatedControl.PaddingProperty, new Thickness(8d, 4d, 8d, 4d));
            AddSetter(ghostButton, InputElement.CursorProperty, new Cursor(StandardCursorType.Hand));
            AddResourceSetter(ghostButton, TemplatedControl.FontFamilyProperty, "Win.FontMain");
            AddResourceSetter(ghostButton, TemplatedControl.FontSizeProperty, "Win.FontSize");
            AddTemplateSetter(ghostButton, &LightThemeBuilders.Build_43);
            EndStyle(ghostButton);

            var ghostButtonHover = BeginStyle(TemplateBorder(Selectors.OfType(null, typeof(Button)).Class("ghost").Class(":pointerover")));
            AddResourceSetter(ghostButtonHover, Border.BackgroundProperty, "Win.Btn.Ghost.Hover");
            EndStyle(ghostButtonHover);

            var ghostButtonPressed = BeginStyle(TemplateBorder(Selectors.OfType(null, typeof(Button)).Class("ghost").Class(":pressed")));
            AddResourceSetter(ghostButtonPressed, Border.BackgroundProperty, "Win.Btn.Pressed");
            EndStyle(ghostButtonPressed);

            // Tabs are ToggleButtons with the op-tab class: a 40-pixel height, a 3-pixel
            // bottom-only border and semibold text. Their template is set inline without pushing a
            // setter and template onto the parent stack, unlike AddTemplateSetter.
            var tab = BeginStyle(Selectors.OfType(null, typeof(ToggleButton)).Class("op-tab"));
            AddResourceSetter(tab, TemplatedControl.BackgroundProperty, "Win.Tab.Idle.BG");
            AddResourceSetter(tab, TemplatedControl.ForegroundProperty, "Win.Tab.Idle.FG");
            AddSetter(tab, TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 3d));
            AddSetter(tab, TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFFu));
            AddSetter(tab, TemplatedControl.PaddingProperty, new Thickness(18d, 0d, 18d, 0d));
            AddResourceSetter(tab, TemplatedControl.FontFamilyProperty, "Win.FontMain");
            AddResourceSetter(tab, TemplatedControl.FontSizeProperty, "Win.FontSize");
            AddSetter(tab, TemplatedControl.FontWeightProperty, FontWeight.SemiBold);
            AddSetter(tab, InputElement.CursorProperty, new Cursor(StandardCursorType.Hand));
            AddSetter(tab, Layoutable.HeightProperty, 40d);
            AddSetter(tab, TemplatedControl.TemplateProperty, new ControlTemplate
            {
                Content = Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&LightThemeBuilders.Build_44, context)
            });
            EndStyle(tab);

            // When checked, the tab's bd border switches both its background and its border brush
            // to the active-tab resources.
            var tabCheckedBorder = BeginStyle(TemplateBorder(Selectors.OfType(null, typeof(ToggleButton)).Class("op-tab").Class(":checked")));
            AddResourceSetter(tabCheckedBorder, Border.BackgroundProperty, "Win.Tab.Active.BG");
            AddResourceSetter(tabCheckedBorder, Border.BorderBrushProperty, "Win.Tab.Active.Bdr");
            EndStyle(tabCheckedBorder);

            // The active foreground is set on the ToggleButton itself, so template content
            // inheriting Foreground follows the checked state.
            var tabChecked = BeginStyle(Selectors.OfType(null, typeof(ToggleButton)).Class("op-tab").Class(":checked"));
            AddResourceSetter(tabChecked, TemplatedControl.ForegroundProperty, "Win.Tab.Active.FG");
            EndStyle(tabChecked);

            // Declared after the checked style, so for a checked tab under the pointer both styles
            // set the bd background and this one wins, showing Win.Panel2 instead of
            // Win.Tab.Active.BG.
            var tabHover = BeginStyle(TemplateBorder(Selectors.OfType(null, typeof(ToggleButton)).Class("op-tab").Class(":pointerover")));
            AddResourceSetter(tabHover, Border.BackgroundProperty, "Win.Panel2");
            EndStyle(tabHover);

            // Rectangles with the hsep class become one-pixel-high horizontal lines that stretch
            // across their container and are filled with Win.Separator.
            var separator = BeginStyle(Selectors.OfType(null, typeof(Rectangle)).Class("hsep"));
            AddSetter(separator, Layoutable.HeightProperty, 1d);
            AddResourceSetter(separator, Shape.FillProperty, "Win.Separator");
            AddSetter(separator, Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            EndStyle(separator);

            // Balances the initial push of root, leaving the context's parent stack empty.
            context.PopParent();
            // The name scope is attached only when root is a StyledElement; the scope is completed
            // in either case so no further names can be registered.
            if ((object)root is StyledElement nameScopeOwner)
            {
                NameScope.SetNameScope(nameScopeOwner, context.AvaloniaNameScope);
            }
            context.AvaloniaNameScope.Complete();
        }
    }
}
