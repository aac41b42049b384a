/*
 * Window of the setup program that installs, updates or removes the application through
 * InstallerEngine. The payload version is read once at construction, while the installed version
 * is reread by RefreshState after every operation and drives the button captions, enablement and
 * status text. Install and uninstall run the engine on a thread-pool thread through
 * RunEngineAsync, which turns any exception into a message string, and the engine's progress
 * messages are marshalled back to the UI thread into a timestamped log. _isBusy, changed only
 * through SetBusy, keeps a second operation from starting while one runs.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using DataMatrixGenerator;
using DataMatrixGenerator.Gui;

namespace DatamarkGeneratorSetup
{
    public partial class MainWindow
        : Window
    {
        /// <summary>
        /// The setup window always uses the light theme, both for itself and for the dialogs it
        /// opens.
        /// </summary>
        private const string ThemeMode = "Light";

        /// <summary>
        /// Null means no installation was found; refreshed only by RefreshState.
        /// </summary>
        private Version _installedVersion;

        /// <summary>
        /// Null when the version could not be read; set once in the constructor.
        /// </summary>
        private Version _payloadVersion;

        private bool _isBusy;

        /// <summary>
        /// В памяти копятся строки лога.
        /// </summary>
        private readonly StringBuilder _log =
            new StringBuilder();

        public MainWindow()
        {
            this.InitializeComponent();

            Theme
                .Apply(
                    this,
                    ThemeMode
                );

            // Must be set before RefreshState, whose status text shows it.
            this._payloadVersion =
                SafeGetPayloadVersion();

            this.RefreshState();

            // Only a log line is added here; uninstallation itself still runs from
            // UninstallButton_Click after confirmation.
            if (App.StartedForUninstall)
            {
                this.AppendLog(
                    "Запущено удаление из «Программы и компоненты»."
                );
            }
        }

        private async void InstallButton_Click(
            object sender,
            RoutedEventArgs e
        )
        {
            if (this._isBusy)
            {
                return;
            }

            // Both values are read on the UI thread before the work moves to the thread pool,
            // where touching the checkbox would throw; isUpdate is true whenever any version is
            // installed, including a reinstall of the same version.
            bool isUpdate =
                this._installedVersion != null;

            bool launchAfter =
                this.LaunchAfterInstallCheckBox.IsChecked == true;

            this.SetBusy(
                true
            );

            this.AppendLog(
                isUpdate
                    ? "Обновление..."
                    : "Установка..."
            );

            string error =
                await this.RunEngineAsync(
                    delegate()
                    {
                        InstallerEngine.Install(
                            launchAfter,
                            delegate(string message)
                            {
                                this.AppendLogThreadSafe(
                                    message
                                );
                            }
                        );
                    }
                );

            // Code after await resumes on the UI thread. SetBusy(false) comes before RefreshState
            // so that RefreshState, which reads _isBusy, re-enables the buttons.
            this.SetBusy(
                false
            );

            this.RefreshState();

            if (error != null)
            {
                this.AppendLog(
                    "Ошибка: " +
                    error
                );

                AppMessageDialog
                    .ShowInfo(
                        this,
                        "Установка",
                        error,
                        AppMessageKind.Error,
                        ThemeMode
                    );

                return;
            }

            AppMessageDialog
                .ShowInfo(
                    this,
                    "Установка",
                    isUpdate
                        ? "Обновление завершено."
                        : "Установка завершена.",
                    AppMessageKind.Info,
                    ThemeMode
                );

            // Launching is left to InstallerEngine.Install through the flag; the window only
            // closes after a successful install.
            if (launchAfter)
            {
                this.Close();
            }
        }

        private async void UninstallButton_Click(
            object sender,
            RoutedEventArgs e
        )
        {
            if (this._isBusy)
            {
                return;
            }

            // Asked before SetBusy, so declining or closing the dialog leaves the window
            // untouched.
            bool confirm =
                AppMessageDialog
                    .ShowYesNo(
                        this,
                        "Удаление",
                        "Удалить Raltanor QR Generator с этого компьютера?",
                        AppMessageKind.Question,
                        ThemeMode
                    );

            if (!confirm)
            {
                return;
            }

            this.SetBusy(
                true
            );

            string error =
                await this.RunEngineAsync(
                    delegate()
                    {
                        InstallerEngine.Uninstall(
                            delegate(string message)
                            {
                                this.AppendLogThreadSafe(
                                    message
                                );
                            }
                        );
                    }
                );

            this.SetBusy(
                false
            );

            this.RefreshState();

            if (error != null)
            {
                this.AppendLog(
                    "Ошибка: " +
                    error
                );

                AppMessageDialog
                    .ShowInfo(
                        this,
                        "Удаление",
                        error,
                        AppMessageKind.Error,
                        ThemeMode
                    );

                return;
            }

            AppMessageDialog
                .ShowInfo(
                    this,
                    "Удаление",
                    "Программа удалена.",
                    AppMessageKind.Info,
                    ThemeMode
                );
        }

        private void CloseButton_Click(
            object sender,
            RoutedEventArgs e
        )
        {
            this.Close();
        }

        private async Task<string> RunEngineAsync(
            Action action
        )
        {
            try
            {
                // await rethrows the action's own exception rather than an AggregateException, so
                // Message is the engine's text; null signals success and any non-null string a
                // failure.
                await Task.Run(
                    action
                );

                return null;
            }
            catch (Exception exception)
            {
                return exception.Message;
            }
        }

        private void RefreshState()
        {
            this._installedVersion =
                InstallerEngine.GetInstalledVersion();

            bool isInstalled =
                this._installedVersion != null;

            bool hasUpdate =
                isInstalled &&
                this._payloadVersion != null &&
                this._payloadVersion > this._installedVersion;

            // The caption says update whenever something is installed, even when the payload is
            // not newer.
            this.InstallButton.Content =
                isInstalled
                    ? "Обновить"
                    : "Установить";

            this.InstallButton.IsEnabled =
                !this._isBusy;

            this.UninstallButton.IsEnabled =
                isInstalled &&
                !this._isBusy;

            if (!isInstalled)
            {
                this.StateTextBlock.Text =
                    "Программа не установлена. " +
                    "Будет установлена версия " +
                    VersionText(
                        this._payloadVersion
                    ) +
                    " в " +
                    AppPaths.InstallDirectory;

                return;
            }

            if (hasUpdate)
            {
                this.StateTextBlock.Text =
                    "Установлена версия " +
                    VersionText(
                        this._installedVersion
                    ) +
                    ". Доступно обновление до версии " +
                    VersionText(
                        this._payloadVersion
                    ) +
                    ".";

                return;
            }

            this.StateTextBlock.Text =
                "Установлена версия " +
                VersionText(
                    this._installedVersion
                ) +
                ". В установщике версия " +
                VersionText(
                    this._payloadVersion
                ) +
                " — можно переустановить или удалить программу.";
        }

        private static string VersionText(
            Version version
        )
        {
            if (version == null)
            {
                return "неизвестно";
            }

            return version.ToString();
        }

        /// <summary>
        /// Any exception yields null, so the window still opens and the status text shows the
        /// payload version as unknown.
        /// </summary>
        private static Version SafeGetPayloadVersion()
        {
            try
            {
                return InstallerEngine.GetPayloadVersion();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void SetBusy(
            bool isBusy
        )
        {
            this._isBusy =
                isBusy;

            this.BusyProgressBar.Visibility =
                isBusy
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            this.InstallButton.IsEnabled =
                !isBusy;

            // Uses _installedVersion from the last RefreshState, so during an operation it
            // reflects the state before that operation until RefreshState runs again.
            this.UninstallButton.IsEnabled =
                !this._isBusy &&
                this._installedVersion != null;

            this.CloseButton.IsEnabled =
                !isBusy;

            this.LaunchAfterInstallCheckBox.IsEnabled =
                !isBusy;
        }

        private void AppendLogThreadSafe(
            string message
        )
        {
            // Invoke is synchronous, so the engine thread waits until the line is appended; this
            // works because the UI thread is free while the handler awaits.
            this.Dispatcher.Invoke(
                delegate()
                {
                    this.AppendLog(
                        message
                    );
                }
            );
        }

        private void AppendLog(
            string message
        )
        {
            this._log.AppendLine(
                DateTime
                    .Now
                    .ToString(
                        "HH:mm:ss"
                    ) +
                "  " +
                message
            );

            // The whole accumulated log is reassigned each time and then scrolled to the newest
            // line; this method touches controls and must run on the UI thread.
            this.LogTextBlock.Text =
                this._log.ToString();

            this.LogScrollViewer.ScrollToEnd();
        }
    }
}
