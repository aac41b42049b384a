/*
 * Shows a themed modal message with an icon badge chosen by the message kind and either a single
 * OK button or a Yes/No pair. The constructor is private, so callers go through ShowInfo or
 * ShowYesNo. Each of these builds the dialog, attaches the owner when one is given and blocks
 * until the dialog closes. The buttons set DialogResult, which closes the window and becomes the
 * value that ShowDialog returns.
 */
using System.Windows;

namespace DataMatrixGenerator.Gui
{
    public partial class AppMessageDialog : Window
    {
        /// <summary>
        /// Icon characters that ApplyKind places in the badge's text block.
        /// </summary>
        private const string InfoGlyph = "\uE946";
        private const string WarningGlyph = "\uE7BA";
        private const string ErrorGlyph = "\uE783";
        private const string QuestionGlyph = "\uE9CE";

        private AppMessageDialog(string title, string message, AppMessageKind kind, AppMessageButtons buttons, string themeMode)
        {
            InitializeComponent();
            Theme.Apply(this, Theme.Normalize(themeMode));
            Title = title;
            TitleTextBlock.Text = title;
            MessageTextBlock.Text = message;
            ApplyKind(kind);
            ApplyButtons(buttons);
        }

        /// <summary>
        /// Warning uses the demo badge colors and Error uses the error colors. Question and Info
        /// both use the OK colors and differ only in their glyph. Any value not listed here gets
        /// the info look.
        /// </summary>
        private void ApplyKind(AppMessageKind kind)
        {
            switch (kind)
            {
                case AppMessageKind.Warning:
                    IconTextBlock.Text = WarningGlyph;
                    // The brush is looked up through the resource tree first. The window's own
                    // dictionary is indexed directly only when that lookup yields nothing.
                    IconBadge.Background = TryFindResource("BadgeDemoBrush") as System.Windows.Media.SolidColorBrush
                        ?? (System.Windows.Media.SolidColorBrush)Resources["BadgeDemoBrush"];
                    IconTextBlock.Foreground = TryFindResource("BadgeDemoTextBrush") as System.Windows.Media.SolidColorBrush
                        ?? (System.Windows.Media.SolidColorBrush)Resources["BadgeDemoTextBrush"];
                    break;
                case AppMessageKind.Error:
                    IconTextBlock.Text = ErrorGlyph;
                    IconBadge.Background = TryFindResource("BadgeErrorBrush") as System.Windows.Media.SolidColorBrush
                        ?? (System.Windows.Media.SolidColorBrush)Resources["BadgeErrorBrush"];
                    IconTextBlock.Foreground = TryFindResource("BadgeErrorTextBrush") as System.Windows.Media.SolidColorBrush
                        ?? (System.Windows.Media.SolidColorBrush)Resources["BadgeErrorTextBrush"];
                    break;
                case AppMessageKind.Question:
                    IconTextBlock.Text = QuestionGlyph;
                    IconBadge.Background = TryFindResource("BadgeOkBrush") as System.Windows.Media.SolidColorBrush
                        ?? (System.Windows.Media.SolidColorBrush)Resources["BadgeOkBrush"];
                    IconTextBlock.Foreground = TryFindResource("BadgeOkTextBrush") as System.Windows.Media.SolidColorBrush
                        ?? (System.Windows.Media.SolidColorBrush)Resources["BadgeOkTextBrush"];
                    break;
                default:
                    IconTextBlock.Text = InfoGlyph;
                    IconBadge.Background = TryFindResource("BadgeOkBrush") as System.Windows.Media.SolidColorBrush
                        ?? (System.Windows.Media.SolidColorBrush)Resources["BadgeOkBrush"];
                    IconTextBlock.Foreground = TryFindResource("BadgeOkTextBrush") as System.Windows.Media.SolidColorBrush
                        ?? (System.Windows.Media.SolidColorBrush)Resources["BadgeOkTextBrush"];
                    break;
            }
        }

        /// <summary>
        /// In Yes/No mode the "Нет" button is also the cancel button, so pressing Escape answers
        /// no. Any other value gives a single OK button.
        /// </summary>
        private void ApplyButtons(AppMessageButtons buttons)
        {
            if (buttons == AppMessageButtons.YesNo)
            {
                SecondaryButton.Content = "Нет";
                SecondaryButton.IsCancel = true;
                PrimaryButton.Content = "Да";
            }
            else
            {
                SecondaryButton.Visibility = Visibility.Collapsed;
                PrimaryButton.Content = "OK";
            }
        }

        private void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            // Assigning DialogResult on a modal window closes it.
            DialogResult = true;
        }

        private void SecondaryButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        public static void ShowInfo(Window owner, string title, string message, AppMessageKind kind, string themeMode)
        {
            string resolvedThemeMode = Theme.Normalize(themeMode);
            AppMessageDialog dialog = new AppMessageDialog(title, message, kind, AppMessageButtons.OkOnly, resolvedThemeMode);
            // The owner is optional: a null owner leaves the dialog unowned instead of failing.
            if (owner != null)
            {
                dialog.Owner = owner;
            }
            dialog.ShowDialog();
        }

        public static bool ShowYesNo(Window owner, string title, string message, AppMessageKind kind, string themeMode)
        {
            string resolvedThemeMode = Theme.Normalize(themeMode);
            AppMessageDialog dialog = new AppMessageDialog(title, message, kind, AppMessageButtons.YesNo, resolvedThemeMode);
            if (owner != null)
            {
                dialog.Owner = owner;
            }
            // ShowDialog returns a nullable bool, and the comparison with true maps "Нет", Escape
            // and closing the window all to false.
            return dialog.ShowDialog() == true;
        }
    }
}
