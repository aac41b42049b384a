/*
 * Themed replacement for a standard message box, showing an icon, a title, a message and either
 * one OK button or a Yes/No pair. ShowInfo and ShowYesNo are the only way in: they build the
 * window through the private constructor, which applies the theme, then ApplyKind picks the icon
 * and badge colours and ApplyButtons sets up the buttons before the dialog is shown modally. The
 * answer comes back through DialogResult, set by the two button handlers.
 */
using System.Windows;

namespace DataMatrixGenerator.Gui
{
    public partial class AppMessageDialog
        : Window
    {
        /// <summary>
        /// Icon characters shown in IconTextBlock, one per message kind; ApplyKind chooses between
        /// them.
        /// </summary>
        private const string InfoGlyph = "\uE946";
        private const string WarningGlyph = "\uE7BA";
        private const string ErrorGlyph = "\uE783";
        private const string QuestionGlyph = "\uE9CE";

        private AppMessageDialog(
            string title,
            string message,
            AppMessageKind kind,
            AppMessageButtons buttons,
            string themeMode
        )
        {
            // InitializeComponent must run first so the named elements exist, and Theme.Apply must
            // run before ApplyKind, because the badge brushes ApplyKind looks up are the ones
            // Apply puts into this window's resources.
            this
                .InitializeComponent();

            Theme
                .Apply(
                    this,
                    Theme
                        .Normalize(
                            themeMode
                        )
                );

            // The title goes both to the window caption and to the heading inside the window.
            this.Title =
                title;

            this.TitleTextBlock.Text =
                title;

            this.MessageTextBlock.Text =
                message;

            this.ApplyKind(
                kind
            );

            this.ApplyButtons(
                buttons
            );
        }

        private void ApplyKind(
            AppMessageKind kind
        )
        {
            switch (kind)
            {
                // Warning uses the demo badge colours; Question and the default case both use the
                // ok badge colours and differ only in the glyph.
                case AppMessageKind.Warning:
                    {
                        this.IconTextBlock.Text =
                            WarningGlyph;

                        // TryFindResource searches this window, its ancestors and the application
                        // resources; the indexer fallback looks only at this window's own
                        // dictionary, where Apply has already placed the key.
                        this.IconBadge.Background =
                            (System.Windows.Media.Brush)(
                                this.TryFindResource(
                                    "BadgeDemoBrush"
                                )
                                ?? this.Resources[
                                    "BadgeDemoBrush"
                                ]
                            );

                        this.IconTextBlock.Foreground =
                            (System.Windows.Media.Brush)(
                                this.TryFindResource(
                                    "BadgeDemoTextBrush"
                                )
                                ?? this.Resources[
                                    "BadgeDemoTextBrush"
                                ]
                            );

                        break;
                    }
                case AppMessageKind.Error:
                    {
                        this.IconTextBlock.Text =
                            ErrorGlyph;

                        this.IconBadge.Background =
                            (System.Windows.Media.Brush)(
                                this.TryFindResource(
                                    "BadgeErrorBrush"
                                )
                                ?? this.Resources[
                                    "BadgeErrorBrush"
                                ]
                            );

                        this.IconTextBlock.Foreground =
                            (System.Windows.Media.Brush)(
                                this.TryFindResource(
                                    "BadgeErrorTextBrush"
                                )
                                ?? this.Resources[
                                    "BadgeErrorTextBrush"
                                ]
                            );

                        break;
                    }
                case AppMessageKind.Question:
                    {
                        this.IconTextBlock.Text =
                            QuestionGlyph;

                        this.IconBadge.Background =
                            (System.Windows.Media.Brush)(
                                this.TryFindResource(
                                    "BadgeOkBrush"
                                )
                                ?? this.Resources[
                                    "BadgeOkBrush"
                                ]
                            );

                        this.IconTextBlock.Foreground =
                            (System.Windows.Media.Brush)(
                                this.TryFindResource(
                                    "BadgeOkTextBrush"
                                )
                                ?? this.Resources[
                                    "BadgeOkTextBrush"
                                ]
                            );

                        break;
                    }
                // Covers Info and any other value of AppMessageKind.
                default:
                    {
                        this.IconTextBlock.Text =
                            InfoGlyph;

                        this.IconBadge.Background =
                            (System.Windows.Media.Brush)(
                                this.TryFindResource(
                                    "BadgeOkBrush"
                                )
                                ?? this.Resources[
                                    "BadgeOkBrush"
                                ]
                            );

                        this.IconTextBlock.Foreground =
                            (System.Windows.Media.Brush)(
                                this.TryFindResource(
                                    "BadgeOkTextBrush"
                                )
                                ?? this.Resources[
                                    "BadgeOkTextBrush"
                                ]
                            );

                        break;
                    }
            }
        }

        private void ApplyButtons(
            AppMessageButtons buttons
        )
        {
            // Only YesNo shows two buttons; every other value gets a single OK button with the
            // secondary one collapsed.
            if (buttons == AppMessageButtons.YesNo)
            {
                this.SecondaryButton.Content = "Нет";
                // IsCancel makes Esc press No, so dismissing by keyboard reads as a refusal.
                this.SecondaryButton.IsCancel = true;
                this.PrimaryButton.Content = "Да";

                return;
            }

            this.SecondaryButton.Visibility =
                Visibility.Collapsed;

            this.PrimaryButton.Content = "OK";
        }

        private void PrimaryButton_Click(
            object sender,
            RoutedEventArgs e
        )
        {
            // Setting DialogResult on a window opened with ShowDialog closes it and becomes the
            // value ShowDialog returns.
            this.DialogResult = true;
        }

        private void SecondaryButton_Click(
            object sender,
            RoutedEventArgs e
        )
        {
            // Same mechanism with false, used for No.
            this.DialogResult = false;
        }

        public static void ShowInfo(
            Window owner,
            string title,
            string message,
            AppMessageKind kind,
            string themeMode
        )
        {
            // The theme is normalized here and again inside the constructor and Theme.Apply; any
            // unknown value ends up as Light.
            string normalizedTheme =
                Theme
                    .Normalize(
                        themeMode
                    );

            AppMessageDialog dialog =
                new AppMessageDialog(
                    title,
                    message,
                    kind,
                    AppMessageButtons.OkOnly,
                    normalizedTheme
                );

            // Owner is set only when one is given; with a null owner the dialog is shown without a
            // parent window.
            if (owner != null)
            {
                dialog.Owner =
                    owner;
            }

            // Blocks until the dialog closes; the result is not read because there is only an OK
            // button.
            dialog.ShowDialog();
        }

        public static bool ShowYesNo(
            Window owner,
            string title,
            string message,
            AppMessageKind kind,
            string themeMode
        )
        {
            string normalizedTheme =
                Theme
                    .Normalize(
                        themeMode
                    );

            AppMessageDialog dialog =
                new AppMessageDialog(
                    title,
                    message,
                    kind,
                    AppMessageButtons.YesNo,
                    normalizedTheme
                );

            if (owner != null)
            {
                dialog.Owner =
                    owner;
            }

            // ShowDialog returns a nullable bool; GetValueOrDefault maps both false and a null
            // result to false, so only a click on Yes returns true.
            return dialog
                .ShowDialog()
                .GetValueOrDefault();
        }
    }
}
