/*
 * Holds one theme's colors as thirty named strings. They cover window and panel backgrounds, text,
 * inputs, buttons, navigation, status badges and hover states. An instance is filled once through
 * its constructor, and no code can change a palette after it has been built.
 */
using System.Windows;

namespace DataMatrixGenerator.Gui
{
    /// <summary>
    /// A plain value holder with no behavior of its own; it neither checks nor parses the strings
    /// it stores.
    /// </summary>
    internal sealed class ThemePalette
    {
        /// <summary>
        /// All thirty parameters are strings taken by position. Swapping two arguments therefore
        /// compiles without complaint and shows up only as wrong colors, which named arguments at
        /// the call site make visible.
        /// </summary>
        public ThemePalette(
            string windowBackground, string sidebarBackground, string sidebarBorder,
            string mainPanelBackground, string cardBackground, string cardBorder,
            string textPrimary, string textSecondary, string inputBackground, string inputBorder,
            string accent, string accentForeground,
            string secondaryButtonBackground, string secondaryButtonBorder,
            string danger, string dangerForeground, string dangerBorder,
            string navSelected, string navSelectedBorder, string themePanel,
            string badgeOk, string badgeOkText, string badgeDemo, string badgeDemoText, string badgeError, string badgeErrorText,
            string logHover, string hover, string themeSelected, string themeSelectedBorder)
        {
            // Each parameter is stored unchanged in the property of the same name, and null or
            // malformed values are kept as given.
            WindowBackground = windowBackground;
            SidebarBackground = sidebarBackground;
            SidebarBorder = sidebarBorder;
            MainPanelBackground = mainPanelBackground;
            CardBackground = cardBackground;
            CardBorder = cardBorder;
            TextPrimary = textPrimary;
            TextSecondary = textSecondary;
            InputBackground = inputBackground;
            InputBorder = inputBorder;
            Accent = accent;
            AccentForeground = accentForeground;
            SecondaryButtonBackground = secondaryButtonBackground;
            SecondaryButtonBorder = secondaryButtonBorder;
            Danger = danger;
            DangerForeground = dangerForeground;
            DangerBorder = dangerBorder;
            NavSelected = navSelected;
            NavSelectedBorder = navSelectedBorder;
            ThemePanel = themePanel;
            BadgeOk = badgeOk;
            BadgeOkText = badgeOkText;
            BadgeDemo = badgeDemo;
            BadgeDemoText = badgeDemoText;
            BadgeError = badgeError;
            BadgeErrorText = badgeErrorText;
            LogHover = logHover;
            Hover = hover;
            ThemeSelected = themeSelected;
            ThemeSelectedBorder = themeSelectedBorder;
        }

        /// <summary>
        /// Get-only auto-properties, which can be assigned only inside the constructor.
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
        /// <summary>
        /// The three Badge pairs each give a background color and a text color, for the ok, demo
        /// and error states.
        /// </summary>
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
}
