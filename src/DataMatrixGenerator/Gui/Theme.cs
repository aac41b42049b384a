/*
 * Defines two fixed colour palettes and pushes one of them into a WPF element's resources as solid
 * brushes. A theme name is first folded by Normalize to Dark or Light, GetPalette maps that to one
 * of two shared ThemePalette instances, and Apply writes one brush per palette colour under a key
 * made of the property name plus Brush. GetBrush reads brushes back from the given element's own
 * dictionary only, so it finds just the keys placed there, for example by Apply.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace DataMatrixGenerator.Gui
{
    /// <summary>
    /// Immutable set of thirty colour strings in #RRGGBB form, each set once by the constructor and
    /// read by Theme.Apply.
    /// </summary>
    internal sealed class ThemePalette
    {
        /// <summary>
        /// All thirty parameters are positional strings of the same type, so swapping two arguments
        /// still compiles and silently swaps those colours; both palettes in Theme rely on this
        /// exact order.
        /// </summary>
        public ThemePalette(
            string windowBackground,
            string sidebarBackground,
            string sidebarBorder,
            string mainPanelBackground,
            string cardBackground,
            string cardBorder,
            string textPrimary,
            string textSecondary,
            string inputBackground,
            string inputBorder,
            string accent,
            string accentForeground,
            string secondaryButtonBackground,
            string secondaryButtonBorder,
            string danger,
            string dangerForeground,
            string dangerBorder,
            string navSelected,
            string navSelectedBorder,
            string themePanel,
            string badgeOk,
            string badgeOkText,
            string badgeDemo,
            string badgeDemoText,
            string badgeError,
            string badgeErrorText,
            string logHover,
            string hover,
            string themeSelected,
            string themeSelectedBorder
        )
        {
            // Values are stored as given with no parsing or null check, so a bad colour string
            // only surfaces when Apply converts it.
            this.WindowBackground =
                windowBackground;

            this.SidebarBackground =
                sidebarBackground;

            this.SidebarBorder =
                sidebarBorder;

            this.MainPanelBackground =
                mainPanelBackground;

            this.CardBackground =
                cardBackground;

            this.CardBorder =
                cardBorder;

            this.TextPrimary =
                textPrimary;

            this.TextSecondary =
                textSecondary;

            this.InputBackground =
                inputBackground;

            this.InputBorder =
                inputBorder;

            this.Accent =
                accent;

            this.AccentForeground =
                accentForeground;

            this.SecondaryButtonBackground =
                secondaryButtonBackground;

            this.SecondaryButtonBorder =
                secondaryButtonBorder;

            this.Danger =
                danger;

            this.DangerForeground =
                dangerForeground;

            this.DangerBorder =
                dangerBorder;

            this.NavSelected =
                navSelected;

            this.NavSelectedBorder =
                navSelectedBorder;

            this.ThemePanel =
                themePanel;

            this.BadgeOk =
                badgeOk;

            this.BadgeOkText =
                badgeOkText;

            this.BadgeDemo =
                badgeDemo;

            this.BadgeDemoText =
                badgeDemoText;

            this.BadgeError =
                badgeError;

            this.BadgeErrorText =
                badgeErrorText;

            this.LogHover =
                logHover;

            this.Hover =
                hover;

            this.ThemeSelected =
                themeSelected;

            this.ThemeSelectedBorder =
                themeSelectedBorder;
        }

        /// <summary>
        /// Get-only auto-properties, so a palette cannot change after construction and the shared
        /// static palettes can be handed to any caller.
        /// </summary>
        public string WindowBackground { get; }

        public string SidebarBackground { get; }

        public string SidebarBorder { get; }

        public string MainPanelBackground { get; }

        public string CardBackground { get; }

        public string CardBorder { get; }

        public string TextPrimary { get; }

        public string TextSecondary { get; }

        public string InputBackground { get; }

        public string InputBorder { get; }

        public string Accent { get; }

        public string AccentForeground { get; }

        public string SecondaryButtonBackground { get; }

        public string SecondaryButtonBorder { get; }

        public string Danger { get; }

        public string DangerForeground { get; }

        public string DangerBorder { get; }

        public string NavSelected { get; }

        public string NavSelectedBorder { get; }

        public string ThemePanel { get; }

        public string BadgeOk { get; }

        public string BadgeOkText { get; }

        public string BadgeDemo { get; }

        public string BadgeDemoText { get; }

        public string BadgeError { get; }

        public string BadgeErrorText { get; }

        public string LogHover { get; }

        public string Hover { get; }

        public string ThemeSelected { get; }

        public string ThemeSelectedBorder { get; }
    }

    internal static class Theme
    {
        /// <summary>
        /// Arguments follow the constructor order one by one; for example the eleventh value is
        /// Accent, and it is the same in both palettes.
        /// </summary>
        public static readonly ThemePalette LightPalette =
            new ThemePalette(
                "#F5F7FB",
                "#FFFFFF",
                "#E5EAF2",
                "#F7F9FC",
                "#FFFFFF",
                "#E2E8F0",
                "#1F2937",
                "#6B7280",
                "#FFFFFF",
                "#D7DFEA",
                "#2F80ED",
                "#FFFFFF",
                "#FFFFFF",
                "#D7DFEA",
                "#E04F5F",
                "#FFFFFF",
                "#E6A6AD",
                "#EAF2FF",
                "#D4E3FF",
                "#EEF3FB",
                "#EAF8EE",
                "#2E7D32",
                "#FFF4E5",
                "#C56A00",
                "#FFE8EA",
                "#B42318",
                "#F3F6FB",
                "#F0F4FA",
                "#EAF2FF",
                "#D4E3FF"
            );

        /// <summary>
        /// Same order as LightPalette; a colour added to ThemePalette needs a matching argument in
        /// both palettes and a matching SetBrushColor call in Apply.
        /// </summary>
        public static readonly ThemePalette DarkPalette =
            new ThemePalette(
                "#07111E",
                "#08192D",
                "#11304D",
                "#061726",
                "#0A2034",
                "#15324B",
                "#F7FAFC",
                "#9FB2C8",
                "#0B2337",
                "#21425E",
                "#2F80ED",
                "#FFFFFF",
                "#0B2337",
                "#21425E",
                "#FF5B6E",
                "#FFFFFF",
                "#A33D4A",
                "#123458",
                "#1E4C78",
                "#0B2337",
                "#163924",
                "#7DD68B",
                "#433118",
                "#FFB85C",
                "#431C23",
                "#FF8D9A",
                "#0E253A",
                "#163556",
                "#163B63",
                "#2C5D8A"
            );

        /// <summary>
        /// Folds any input to one of two names: only a case-insensitive match of Dark gives Dark,
        /// so DARK gives Dark, while null, empty, Auto or Dark with a trailing space all give
        /// Light.
        /// </summary>
        public static string Normalize(
            string themeMode
        )
        {
            if (
                string.Equals(
                    themeMode,
                    "Dark",
                    StringComparison.OrdinalIgnoreCase
                )
            )
            {
                return "Dark";
            }

            return "Light";
        }

        /// <summary>
        /// Returns the shared static palette instance rather than a new one, so every caller asking
        /// for the same mode gets the same object.
        /// </summary>
        public static ThemePalette GetPalette(
            string themeMode
        )
        {
            string normalized =
                Normalize(
                    themeMode
                );

            // An exact comparison is enough because Normalize only ever returns Dark or Light.
            if (normalized == "Dark")
            {
                return DarkPalette;
            }

            return LightPalette;
        }

        /// <summary>
        /// Accepts any mode string because GetPalette normalizes it. Each call stores a new brush
        /// under the key instead of changing the old brush's colour, so XAML that reaches these
        /// keys through DynamicResource follows a theme switch, while StaticResource lookups and
        /// brushes already fetched by GetBrush keep the previous colours. The brushes go into
        /// target.Resources, so they are visible to target and its descendants.
        /// </summary>
        public static void Apply(
            FrameworkElement target,
            string themeMode
        )
        {
            ThemePalette palette =
                GetPalette(
                    themeMode
                );

            // Keys are written in palette order; each is the palette property name with Brush
            // appended, and a lookup with any other spelling finds nothing here.
            SetBrushColor(
                target,
                "WindowBackgroundBrush",
                palette.WindowBackground
            );

            SetBrushColor(
                target,
                "SidebarBackgroundBrush",
                palette.SidebarBackground
            );

            SetBrushColor(
                target,
                "SidebarBorderBrush",
                palette.SidebarBorder
            );

            SetBrushColor(
                target,
                "MainPanelBackgroundBrush",
                palette.MainPanelBackground
            );

            SetBrushColor(
                target,
                "CardBackgroundBrush",
                palette.CardBackground
            );

            SetBrushColor(
                target,
                "CardBorderBrush",
                palette.CardBorder
            );

            SetBrushColor(
                target,
                "TextPrimaryBrush",
                palette.TextPrimary
            );

            SetBrushColor(
                target,
                "TextSecondaryBrush",
                palette.TextSecondary
            );

            SetBrushColor(
                target,
                "InputBackgroundBrush",
                palette.InputBackground
            );

            SetBrushColor(
                target,
                "InputBorderBrush",
                palette.InputBorder
            );

            SetBrushColor(
                target,
                "AccentBrush",
                palette.Accent
            );

            SetBrushColor(
                target,
                "AccentForegroundBrush",
                palette.AccentForeground
            );

            SetBrushColor(
                target,
                "SecondaryButtonBackgroundBrush",
                palette.SecondaryButtonBackground
            );

            SetBrushColor(
                target,
                "SecondaryButtonBorderBrush",
                palette.SecondaryButtonBorder
            );

            SetBrushColor(
                target,
                "DangerBrush",
                palette.Danger
            );

            SetBrushColor(
                target,
                "DangerForegroundBrush",
                palette.DangerForeground
            );

            SetBrushColor(
                target,
                "DangerBorderBrush",
                palette.DangerBorder
            );

            SetBrushColor(
                target,
                "NavSelectedBrush",
                palette.NavSelected
            );

            SetBrushColor(
                target,
                "NavSelectedBorderBrush",
                palette.NavSelectedBorder
            );

            SetBrushColor(
                target,
                "ThemePanelBrush",
                palette.ThemePanel
            );

            SetBrushColor(
                target,
                "BadgeOkBrush",
                palette.BadgeOk
            );

            SetBrushColor(
                target,
                "BadgeOkTextBrush",
                palette.BadgeOkText
            );

            SetBrushColor(
                target,
                "BadgeDemoBrush",
                palette.BadgeDemo
            );

            SetBrushColor(
                target,
                "BadgeDemoTextBrush",
                palette.BadgeDemoText
            );

            SetBrushColor(
                target,
                "BadgeErrorBrush",
                palette.BadgeError
            );

            SetBrushColor(
                target,
                "BadgeErrorTextBrush",
                palette.BadgeErrorText
            );

            SetBrushColor(
                target,
                "LogHoverBrush",
                palette.LogHover
            );

            SetBrushColor(
                target,
                "HoverBrush",
                palette.Hover
            );

            SetBrushColor(
                target,
                "ThemeSelectedBrush",
                palette.ThemeSelected
            );

            SetBrushColor(
                target,
                "ThemeSelectedBorderBrush",
                palette.ThemeSelectedBorder
            );
        }

        /// <summary>
        /// Reads back a brush for code that sets colours directly instead of through XAML; the
        /// result is the instance now in the dictionary, so a later Apply replaces it there but not
        /// where it was already assigned.
        /// </summary>
        public static SolidColorBrush GetBrush(
            FrameworkElement target,
            string resourceKey
        )
        {
            // TransparentBrush is answered from the shared Brushes.Transparent without touching
            // the dictionary, so it need not be defined anywhere.
            if (resourceKey == "TransparentBrush")
            {
                return Brushes.Transparent;
            }

            // Only target's own Resources dictionary is searched, not ancestors or the
            // application; a key missing there yields null, and a resource that is not a
            // SolidColorBrush throws InvalidCastException.
            return (SolidColorBrush)
                target.Resources[
                    resourceKey
                ];
        }

        /// <summary>
        /// ColorConverter parses #RRGGBB with full opacity; a malformed string throws and stops
        /// Apply partway, leaving the brushes set before it in place.
        /// </summary>
        private static void SetBrushColor(
            FrameworkElement target,
            string resourceKey,
            string hexColor
        )
        {
            // Assigning through the indexer adds the key if absent and replaces the entry if
            // present, so repeated Apply calls never fail on existing keys.
            target.Resources[
                resourceKey
            ] = new SolidColorBrush(
                (Color)ColorConverter
                    .ConvertFromString(
                        hexColor
                    )
            );
        }
    }
}
