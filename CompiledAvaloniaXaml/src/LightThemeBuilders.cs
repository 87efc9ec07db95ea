/*
 * Supplies factories for the light theme's resources and control templates: each Build_n takes a
 * service provider and constructs a new font family, solid brush or border on every call. The
 * brushes are fixed colours given as packed values, and several keys share a colour while still
 * getting a brush of their own. The three templates all come from BuildBorderTemplate, which wraps
 * the shared content presenter in a border named bd and, for the rounded variants, binds its
 * corner radius to the Win.CornerBtn resource.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace CompiledAvaloniaXaml
{
    /// <summary>
    /// The deferred builders of Themes/LightTheme.axaml: its fonts, its light palette (light
    /// backgrounds, dark text, one blue accent) and its button and tab templates.
    /// </summary>
    internal static class LightThemeBuilders
    {
        /// <summary>
        /// Fonts, like the brushes below, are created afresh on each call rather than cached in
        /// this class.
        /// </summary>
        public static object Build_1(IServiceProvider sp) => new FontFamily("Inter"); // Win.FontMain
        /// <summary>
        /// The comma-separated names form a fallback list, tried in order until a family is found
        /// on the system.
        /// </summary>
        public static object Build_2(IServiceProvider sp) => new FontFamily("Cascadia Mono, Consolas, DejaVu Sans Mono"); // Win.FontMono
        /// <summary>
        /// The uint is read as ARGB, and the high byte FF makes every brush in this list fully
        /// opaque.
        /// </summary>
        public static object Build_3(IServiceProvider sp) => new SolidColorBrush(0xFFF5F6F8u); // Win.BG
        public static object Build_4(IServiceProvider sp) => new SolidColorBrush(0xFFFFFFFFu); // Win.Panel
        public static object Build_5(IServiceProvider sp) => new SolidColorBrush(0xFFEEF1F5u); // Win.Panel2
        public static object Build_6(IServiceProvider sp) => new SolidColorBrush(0xFF1F2328u); // Win.Text
        public static object Build_7(IServiceProvider sp) => new SolidColorBrush(0xFF5B6472u); // Win.SubText
        /// <summary>
        /// Win.Accent, Win.Input.FocusBdr, Win.Btn.BG and Win.Tab.Active.Bdr all hold this value,
        /// so changing the accent means editing all four builders.
        /// </summary>
        public static object Build_8(IServiceProvider sp) => new SolidColorBrush(0xFF2F6FDEu); // Win.Accent
        public static object Build_9(IServiceProvider sp) => new SolidColorBrush(0xFF4A86EFu); // Win.AccentHover
        public static object Build_10(IServiceProvider sp) => new SolidColorBrush(0xFFD8DDE4u); // Win.Separator
        public static object Build_11(IServiceProvider sp) => new SolidColorBrush(0xFFDCE8FBu); // Win.Highlight
        public static object Build_12(IServiceProvider sp) => new SolidColorBrush(0xFF1F883Du); // Win.Success
        public static object Build_13(IServiceProvider sp) => new SolidColorBrush(0xFFBF8700u); // Win.Warning
        public static object Build_14(IServiceProvider sp) => new SolidColorBrush(0xFFCF222Eu); // Win.Error
        public static object Build_15(IServiceProvider sp) => new SolidColorBrush(0xFFE9ECF0u); // Win.TitleBar.BG
        /// <summary>
        /// Same value as Win.Text and Win.Tab.Active.FG; the keys stay separate, so each can be
        /// retuned alone.
        /// </summary>
        public static object Build_16(IServiceProvider sp) => new SolidColorBrush(0xFF1F2328u); // Win.TitleBar.FG
        public static object Build_17(IServiceProvider sp) => new SolidColorBrush(0xFFE5484Du); // Win.TitleBar.Close
        public static object Build_18(IServiceProvider sp) => new SolidColorBrush(0xFFF5A623u); // Win.TitleBar.Min
        public static object Build_19(IServiceProvider sp) => new SolidColorBrush(0xFFFFFFFFu); // Win.Input.BG
        public static object Build_20(IServiceProvider sp) => new SolidColorBrush(0xFFC9D0D9u); // Win.Input.Border
        public static object Build_21(IServiceProvider sp) => new SolidColorBrush(0xFF2F6FDEu); // Win.Input.FocusBdr
        public static object Build_22(IServiceProvider sp) => new SolidColorBrush(0xFF2F6FDEu); // Win.Btn.BG
        public static object Build_23(IServiceProvider sp) => new SolidColorBrush(0xFFF6F8FAu); // Win.Btn.FG
        public static object Build_24(IServiceProvider sp) => new SolidColorBrush(0xFF4A86EFu); // Win.Btn.Hover
        public static object Build_25(IServiceProvider sp) => new SolidColorBrush(0xFF2458B5u); // Win.Btn.Pressed
        public static object Build_26(IServiceProvider sp) => new SolidColorBrush(0xFFD0D5DCu); // Win.Btn.Disabled.BG
        public static object Build_27(IServiceProvider sp) => new SolidColorBrush(0xFF8C959Fu); // Win.Btn.Disabled.FG
        public static object Build_28(IServiceProvider sp) => new SolidColorBrush(0xFFE6EBF1u); // Win.Btn.Ghost.Hover
        public static object Build_29(IServiceProvider sp) => new SolidColorBrush(0xFFFFFFFFu); // Win.Tab.Active.BG
        public static object Build_30(IServiceProvider sp) => new SolidColorBrush(0xFF1F2328u); // Win.Tab.Active.FG
        public static object Build_31(IServiceProvider sp) => new SolidColorBrush(0xFF2F6FDEu); // Win.Tab.Active.Bdr
        public static object Build_32(IServiceProvider sp) => new SolidColorBrush(0xFFF5F6F8u); // Win.Tab.Idle.BG
        public static object Build_33(IServiceProvider sp) => new SolidColorBrush(0xFF5B6472u); // Win.Tab.Idle.FG
        public static object Build_34(IServiceProvider sp) => new SolidColorBrush(0xFFFAFBFCu); // Win.Log.BG
        public static object Build_35(IServiceProvider sp) => new SolidColorBrush(0xFF24292Fu); // Win.Log.FG
        public static object Build_36(IServiceProvider sp) => new SolidColorBrush(0xFFF0F2F5u); // Win.Cmd.BG
        public static object Build_37(IServiceProvider sp) => new SolidColorBrush(0xFF0B5394u); // Win.Cmd.FG
        /// <summary>
        /// These two keys are the ones the bevel in TemplateBuilders looks up, so a bevel template
        /// would also find brushes under this palette.
        /// </summary>
        public static object Build_38(IServiceProvider sp) => new SolidColorBrush(0xFFFFFFFFu); // Amiga.Highlight
        public static object Build_39(IServiceProvider sp) => new SolidColorBrush(0xFF8C959Fu); // Amiga.Shadow
        public static object Build_40(IServiceProvider sp) => new SolidColorBrush(0xFFEEF1F5u); // Win.Drive.BG
        public static object Build_41(IServiceProvider sp) => new SolidColorBrush(0xFFC9D0D9u); // Win.Drive.Border

        // The primary and ghost buttons: a border named "bd", rounded by Win.CornerBtn, around the content.
        public static object Build_42(IServiceProvider sp) => BuildBorderTemplate(sp, rounded: true);
        /// <summary>
        /// Same result as Build_42, but a separate builder, so each of the two templates builds its
        /// own element tree on every call.
        /// </summary>
        public static object Build_43(IServiceProvider sp) => BuildBorderTemplate(sp, rounded: true);

        // The op-tab: the same border, square, so its bottom border reads as an underline.
        public static object Build_44(IServiceProvider sp) => BuildBorderTemplate(sp, rounded: false);

        /// <summary>
        /// Builds the tree inside out: the content presenter first, then the border that takes the
        /// control's background, border and padding, then the name.
        /// </summary>
        private static Border BuildBorderTemplate(IServiceProvider sp, bool rounded)
        {
            // Named registers bd in the INameScope that sp returns, so sp must provide one;
            // without one, the Register call fails on null.
            var border = XamlIlHelpers.Named(sp, "bd", XamlIlHelpers.TemplateBorder(XamlIlHelpers.BuildContentPresenter(sp)));
            // For the rounded variants the radius is bound, not copied, so a later change to
            // Win.CornerBtn reaches an existing border. The square variant keeps Border's default
            // radius.
            if (rounded)
                border[~Border.CornerRadiusProperty] = new DynamicResourceExtension("Win.CornerBtn").ProvideValue(sp);
            return border;
        }
    }
}
