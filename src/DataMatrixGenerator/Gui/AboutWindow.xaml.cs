/*
 * Shows the program version and the current license state in a badge card. The user can recheck
 * the license on demand, and when the last status reports a newer version the window offers to
 * download and start its installer. The constructor draws whatever status or error the caller
 * already has, and the Loaded handler fetches a status only when it has neither. Every refresh
 * stores either a status or an error message in the two shared fields, reports them through the
 * callback and redraws the card with UpdateLicenseView. The update path reads the same stored
 * status, and on success it shuts the whole application down so the installer can run.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Media;

namespace DataMatrixGenerator.Gui
{
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Optional: when it is null, the report after a refresh is skipped. It receives the new
        /// status and error so the owner can keep its own copy in step with this window.
        /// </summary>
        private readonly Action<LicenseStatusSnapshot, string> _onStatusRefreshed;
        private readonly string _themeMode;
        /// <summary>
        /// After a refresh exactly one of these two fields is set: either a status with a null
        /// error, or a null status with the exception message. Both are null only when the caller
        /// passed nothing in, which the Loaded handler treats as never checked.
        /// </summary>
        private LicenseStatusSnapshot _lastLicenseStatus;
        private string _lastLicenseError;
        /// <summary>True while an installer download is awaited; a redraw then leaves the update button alone.</summary>
        private bool _downloadingUpdate;

        public AboutWindow(Window owner, string themeMode, LicenseStatusSnapshot initialStatus, string initialError, Action<LicenseStatusSnapshot, string> onStatusRefreshed)
        {
            InitializeComponent();
            Owner = owner;
            _themeMode = Theme.Normalize(themeMode);
            Theme.Apply(this, _themeMode);
            _onStatusRefreshed = onStatusRefreshed;
            _lastLicenseStatus = initialStatus;
            _lastLicenseError = initialError;
            VersionTextBlock.Text = "Версия " + AppVersionInfo.CurrentVersion;
            // Draws the card before the window is shown, so a status or error handed in by the
            // caller is visible without waiting for the license server.
            UpdateLicenseView();
            Loaded += AboutWindow_Loaded;
        }

        private async void AboutWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Fetches only when the caller supplied neither a status nor any error text, so
            // opening the window with cached data does not query the license server again.
            if (_lastLicenseStatus == null && string.IsNullOrWhiteSpace(_lastLicenseError))
            {
                await RefreshLicenseStatusAsync();
            }
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshLicenseStatusAsync();
        }

        private void BuyLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            PurchaseLicenseWindow window = new PurchaseLicenseWindow(this, _themeMode);
            window.ShowDialog();
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // The status and its URL are copied to locals before the dialog and the await. A
            // refresh that replaces _lastLicenseStatus in the meantime therefore cannot change
            // which installer is downloaded.
            LicenseStatusSnapshot status = _lastLicenseStatus;
            if (status == null || !status.UpdateAvailable)
            {
                return;
            }

            string updateUrl = status.UpdateUrl;
            if (!AppMessageDialog.ShowYesNo(
                this,
                "Обновление",
                "Будет загружен установщик версии " + status.LatestVersion + " и запущено обновление. Программа при этом закроется. Продолжить?",
                AppMessageKind.Question,
                _themeMode))
            {
                return;
            }

            // Disabling the button stops a second click from starting a parallel download while
            // this one is awaited.
            UpdateButton.IsEnabled = false;
            _downloadingUpdate = true;
            UpdateTextBlock.Text = "Загрузка установщика...";
            Mouse.OverrideCursor = Cursors.Wait;

            string installerPath = null;
            string error = null;
            try
            {
                // The download runs on a pool thread. Any exception it throws is turned into a
                // message here instead of escaping the async void handler.
                installerPath = await Task.Run(delegate { return ClientUpdater.DownloadInstaller(updateUrl); });
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            // The cursor is reset before branching, so the wait cursor is cleared on both the
            // failure path and the success path.
            Mouse.OverrideCursor = null;
            _downloadingUpdate = false;

            if (error != null)
            {
                UpdateButton.IsEnabled = true;
                UpdateTextBlock.Text = "Не удалось загрузить обновление: " + error;
                AppMessageDialog.ShowInfo(this, "Обновление", "Не удалось загрузить обновление: " + error, AppMessageKind.Warning, _themeMode);
                return;
            }

            try
            {
                ClientUpdater.StartInstaller(installerPath);
            }
            catch (Exception ex)
            {
                UpdateButton.IsEnabled = true;
                UpdateTextBlock.Text = "Не удалось запустить установщик: " + ex.Message;
                AppMessageDialog.ShowInfo(this, "Обновление", "Не удалось запустить установщик: " + ex.Message, AppMessageKind.Warning, _themeMode);
                return;
            }

            // Reached only after the installer process has started, and the confirmation text
            // already told the user that the program will close.
            Application.Current.Shutdown();
        }

        private void EmailHyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            OpenInDefaultApp(e.Uri.AbsoluteUri);
            // Marking the event handled stops WPF from trying to navigate on its own after the
            // shell has been asked to open the link.
            e.Handled = true;
        }

        private void SiteHyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            OpenInDefaultApp(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        private static void OpenInDefaultApp(string url)
        {
            try
            {
                // Shell execution passes the mailto or https address to whatever handler the
                // system has registered for it.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                // браузер не открылся — не критично
            }
        }

        private async Task RefreshLicenseStatusAsync()
        {
            // The placeholder badge and texts show while the status is fetched. The button stays
            // disabled until the card has been redrawn, so refreshes never overlap.
            RefreshButton.IsEnabled = false;
            BadgeBorder.Background = GetBrush("BadgeDemoBrush");
            BadgeTextBlock.Foreground = GetBrush("BadgeDemoTextBrush");
            BadgeTextBlock.Text = "Проверка...";
            LicenseNameTextBlock.Text = "Получение информации о лицензии...";
            DetailsTextBlock.Text = string.Empty;

            try
            {
                LicenseStatusSnapshot status = await Task.Run(delegate { return GeneratorService.GetLicenseStatus(); });
                _lastLicenseStatus = status;
                _lastLicenseError = null;
            }
            catch (Exception ex)
            {
                _lastLicenseStatus = null;
                _lastLicenseError = ex.Message;
            }

            if (_onStatusRefreshed != null)
            {
                // Called on the UI thread before the redraw, with the same status and error pair
                // that UpdateLicenseView will render.
                _onStatusRefreshed(_lastLicenseStatus, _lastLicenseError);
            }

            UpdateLicenseView();
            RefreshButton.IsEnabled = true;
        }

        private void UpdateLicenseView()
        {
            // Runs first because every license branch below returns early and would otherwise skip
            // it.
            UpdateAvailabilityView();

            // There are four outcomes, in this order of precedence: licensed, server unreachable,
            // free mode, and no data. IsLicensed is tested before ServerError, so a licensed
            // status wins even when both flags are set.
            if (_lastLicenseStatus != null)
            {
                if (_lastLicenseStatus.IsLicensed)
                {
                    BadgeBorder.Background = GetBrush("BadgeOkBrush");
                    BadgeTextBlock.Foreground = GetBrush("BadgeOkTextBrush");
                    BadgeTextBlock.Text = "Лицензия активна";
                    LicenseNameTextBlock.Text = string.IsNullOrWhiteSpace(_lastLicenseStatus.LicenseName)
                        ? "Лицензированная копия"
                        : "Клиент: " + _lastLicenseStatus.LicenseName;
                    DetailsTextBlock.Text = string.IsNullOrWhiteSpace(_lastLicenseStatus.Message)
                        ? "Подключение к серверу лицензирования выполнено успешно."
                        : _lastLicenseStatus.Message;
                    return;
                }

                if (_lastLicenseStatus.ServerError)
                {
                    BadgeBorder.Background = GetBrush("BadgeErrorBrush");
                    BadgeTextBlock.Foreground = GetBrush("BadgeErrorTextBrush");
                    BadgeTextBlock.Text = "Нет связи с сервером";
                    LicenseNameTextBlock.Text = "Сервер лицензирования недоступен";
                    DetailsTextBlock.Text = string.IsNullOrWhiteSpace(_lastLicenseStatus.Message)
                        ? "Не удалось получить ответ от сервера лицензирования. Программа продолжит работу в бесплатном режиме."
                        : _lastLicenseStatus.Message;
                    return;
                }

                BadgeBorder.Background = GetBrush("BadgeDemoBrush");
                BadgeTextBlock.Foreground = GetBrush("BadgeDemoTextBrush");
                BadgeTextBlock.Text = "Бесплатный режим";
                LicenseNameTextBlock.Text = "Лицензия не подтверждена";
                // Unlike the other branches, this one has no fallback text, so an empty Message
                // leaves the details line blank.
                DetailsTextBlock.Text = _lastLicenseStatus.Message;
                return;
            }

            BadgeBorder.Background = GetBrush("BadgeErrorBrush");
            BadgeTextBlock.Foreground = GetBrush("BadgeErrorTextBrush");
            BadgeTextBlock.Text = "Нет данных";
            LicenseNameTextBlock.Text = "Не удалось получить сведения о лицензии";
            DetailsTextBlock.Text = string.IsNullOrWhiteSpace(_lastLicenseError)
                ? "Статус лицензии еще не был получен."
                : _lastLicenseError;
        }

        private void UpdateAvailabilityView()
        {
            // A null status, such as after a failed refresh, hides both the update panel and the
            // update button.
            bool updateAvailable = _lastLicenseStatus != null && _lastLicenseStatus.UpdateAvailable;
            UpdateBorder.Visibility = updateAvailable ? Visibility.Visible : Visibility.Collapsed;
            UpdateButton.Visibility = updateAvailable ? Visibility.Visible : Visibility.Collapsed;

            if (updateAvailable && !_downloadingUpdate)
            {
                // The button is re-enabled on every redraw but one made during a download, so
                // after a failed download a refresh makes it clickable again.
                UpdateButton.IsEnabled = true;
                UpdateTextBlock.Text = "Доступна новая версия " + _lastLicenseStatus.LatestVersion + " (установлена " + AppVersionInfo.CurrentVersion + ").";
            }
        }

        private SolidColorBrush GetBrush(string resourceKey)
        {
            return Theme.GetBrush(this, resourceKey);
        }
    }
}
