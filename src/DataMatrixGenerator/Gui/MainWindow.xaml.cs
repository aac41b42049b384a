/*
 * Code-behind for the main window. It collects the input file, output folder and formats, runs
 * GeneratorService.Generate on a thread-pool task, and sends progress and log lines back to the UI
 * thread through Dispatcher wrappers. _isBusy and SetBusyState block a second run and lock the
 * inputs while a run is active. A CancellationTokenSource created for each run lets Stop cancel it
 * and is disposed when the run ends. Settings are loaded in the constructor and saved on most
 * edits and on close. After the first render a single license check runs; its result feeds the
 * update badge, the About window and one-time notices.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace DataMatrixGenerator.Gui
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Cleared at the start of each run. Holds the same entry objects as _historyEntries.
        /// </summary>
        private readonly ObservableCollection<LogEntryViewModel> _executionEntries = new ObservableCollection<LogEntryViewModel>();
        /// <summary>
        /// Never cleared by a run, only by the History view's clear button, so it accumulates
        /// entries for the whole window lifetime.
        /// </summary>
        private readonly ObservableCollection<LogEntryViewModel> _historyEntries = new ObservableCollection<LogEntryViewModel>();

        /// <summary>
        /// Always the value returned by Theme.Normalize. It is compared against "Light" and "Dark"
        /// and saved with the settings.
        /// </summary>
        private string _currentThemeMode = "Light";
        /// <summary>
        /// Either "Generator" or "History". ClearLogButton_Click uses it to decide which list to
        /// empty.
        /// </summary>
        private string _currentView = "Generator";
        private bool _isBusy;
        /// <summary>
        /// Non-null only while a run is in progress. It is created before the run starts and
        /// disposed and nulled in its finally block.
        /// </summary>
        private CancellationTokenSource _generationCancellationTokenSource;
        /// <summary>
        /// After a refresh, only one of these two holds a value: the status on success, or the
        /// error text on failure. Both are passed into AboutWindow.
        /// </summary>
        private LicenseStatusSnapshot _lastLicenseStatus;
        private string _lastLicenseError;
        /// <summary>
        /// These flags are set on first use and never reset, so each notice appears at most once
        /// per window.
        /// </summary>
        private bool _nonLicensedLimitDialogShown;
        private bool _serverErrorNoticeShown;
        /// <summary>
        /// Makes sure the startup license check starts only once.
        /// </summary>
        private bool _startupLicenseCheckStarted;

        /// <summary>
        /// SetBusyState(false) runs after LoadGuiState, so the multi-page check box's enabled state
        /// reflects both the loaded formats and the idle state. UpdateGenerationProgress(0, 0)
        /// shows "0 / 0 (0%)".
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            ExecutionLogListBox.ItemsSource = _executionEntries;
            HistoryLogListBox.ItemsSource = _historyEntries;
            LoadGuiState();
            SetBusyState(false);
            UpdateGenerationProgress(0, 0);
            ContentRendered += MainWindow_ContentRendered;
            Closing += MainWindow_Closing;
        }

        /// <summary>
        /// async void because it is an event handler. Every path ends in the finally block, which
        /// resets the busy state.
        /// </summary>
        private async void GenerateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy)
            {
                return;
            }

            try
            {
                OutputFormat outputFormat = GetSelectedOutputFormat();
                if (outputFormat == OutputFormat.None)
                {
                    AppMessageDialog.ShowInfo(
                        this,
                        "Datamark Generator",
                        "Выберите хотя бы один формат: PNG или PDF.",
                        AppMessageKind.Warning,
                        _currentThemeMode);
                    return;
                }

                // Paths are trimmed before the blank checks, so a path made only of spaces counts
                // as missing.
                string inputFile = InputFileTextBox.Text.Trim();
                string outputDir = OutputDirectoryTextBox.Text.Trim();
                bool multiPagePdf = MultiPageCheckBox.IsChecked == true;

                if (string.IsNullOrWhiteSpace(inputFile))
                {
                    AppMessageDialog.ShowInfo(
                        this,
                        "Datamark Generator",
                        "Укажите файл с исходными данными.",
                        AppMessageKind.Warning,
                        _currentThemeMode);
                    return;
                }

                if (string.IsNullOrWhiteSpace(outputDir))
                {
                    AppMessageDialog.ShowInfo(
                        this,
                        "Datamark Generator",
                        "Укажите папку для сохранения результатов.",
                        AppMessageKind.Warning,
                        _currentThemeMode);
                    return;
                }

                // The token source must exist before SetBusyState enables Stop, because
                // StopButton_Click ignores clicks while it is null.
                _generationCancellationTokenSource = new CancellationTokenSource();
                SetBusyState(true);
                _executionEntries.Clear();
                AppendLog("Запуск генерации...");
                // Saves the settings first, so the paths used for this run persist even if the run
                // fails.
                SaveGuiState();
                // Reads the whole file only to count its lines, blank lines included. A missing or
                // unreadable file throws here and goes to the catch block.
                int totalLines = File.ReadAllLines(inputFile, Encoding.UTF8).Length;
                UpdateGenerationProgress(0, totalLines);

                // The token is copied into a local so the worker lambda never reads the field,
                // which the finally block sets to null.
                var cancellationToken = _generationCancellationTokenSource.Token;

                // Task.Run keeps the UI responsive. The generator reports log lines and progress
                // through the thread-safe wrappers.
                GenerationSummary summary = await System.Threading.Tasks.Task.Run(() =>
                    GeneratorService.Generate(
                        new GenerationRequest(inputFile, outputDir, outputFormat, multiPagePdf),
                        AppendLogThreadSafe,
                        cancellationToken,
                        UpdateGenerationProgressThreadSafe)
                );

                AppendLog(
                    "Итог: строк=" + summary.TotalLines +
                    ", OK=" + summary.GeneratedCount +
                    ", пропущено=" + summary.SkippedCount + ".");

                // After a cancel, the bar stays at the last reported position, such as 7 / 10.
                // Otherwise it is set to full using the summary's own total.
                if (!summary.WasCancelled)
                {
                    UpdateGenerationProgress(summary.TotalLines, summary.TotalLines);
                }

                // When a server error also occurred, the server notice is shown instead of the
                // free-mode limit dialog.
                if (summary.GenerationLimitReached && !summary.ServerError)
                {
                    ShowNonLicensedLimitDialog();
                }

                if (summary.ServerError)
                {
                    ShowServerErrorNotice(summary.WasCancelled);
                }

                if (summary.Errors.Count > 0)
                {
                    AppendLog("Ошибок: " + summary.Errors.Count + ".");
                }

                string message = summary.WasCancelled ? "Генерация остановлена." : "Генерация завершена.";
                // This final dialog appears after every run that completes, whether it finished or
                // was stopped.
                AppMessageDialog.ShowInfo(this, "Datamark Generator", message, summary.WasCancelled ? AppMessageKind.Warning : AppMessageKind.Success, _currentThemeMode);
            }
            catch (Exception ex)
            {
                AppendLog("Ошибка запуска: " + ex.Message);
                AppMessageDialog.ShowInfo(this, "Datamark Generator", ex.Message, AppMessageKind.Error, _currentThemeMode);
            }
            finally
            {
                // Disposing and nulling the source makes later Stop clicks no-ops.
                // SetBusyState(false) re-enables the inputs and clears the wait cursor.
                if (_generationCancellationTokenSource != null)
                {
                    _generationCancellationTokenSource.Dispose();
                    _generationCancellationTokenSource = null;
                }
                SetBusyState(false);
            }
        }

        /// <summary>
        /// Shown at most once per window. Answering yes opens About by calling its click handler
        /// directly.
        /// </summary>
        private void ShowNonLicensedLimitDialog()
        {
            if (_nonLicensedLimitDialogShown)
            {
                return;
            }

            _nonLicensedLimitDialogShown = true;

            bool openAbout = AppMessageDialog.ShowYesNo(
                this,
                "Бесплатный режим",
                "Из исходного файла сгенерировано 10 кодов — это максимум для одного файла в бесплатном режиме." +
                "\r\n\r\nПрограмма продолжит работу: можно сменить файл и получить следующие 10 кодов. " +
                "Запрос на приобретение лицензии (для снятия ограничений) можно оставить в окне «О программе»." +
                "\r\n\r\nОткрыть «О программе» сейчас?",
                AppMessageKind.Info,
                _currentThemeMode);

            if (openAbout)
            {
                AboutButton_Click(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// A single flag is shared by the startup check and by generation runs, so whichever hits a
        /// server error first shows the notice.
        /// </summary>
        private void ShowServerErrorNotice(bool duringGeneration)
        {
            if (_serverErrorNoticeShown)
            {
                return;
            }

            _serverErrorNoticeShown = true;

            string message =
                "Не удалось связаться с сервером лицензирования. " +
                (duringGeneration
                    ? "Генерация продолжена в бесплатном режиме."
                    : "Программа работает в бесплатном режиме.") +
                "\r\n\r\nПодробности — в окне «О программе».";

            AppMessageDialog.ShowInfo(
                this,
                "Datamark Generator",
                message,
                AppMessageKind.Warning,
                _currentThemeMode);
        }

        /// <summary>
        /// Starts the dialog from the current text. Settings are saved only if the user confirms a
        /// file.
        /// </summary>
        private void BrowseInputFileButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
            dialog.FileName = InputFileTextBox.Text;
            if (dialog.ShowDialog(this) == true)
            {
                InputFileTextBox.Text = dialog.FileName;
                SaveGuiState();
            }
        }

        private void BrowseOutputDirectoryButton_Click(object sender, RoutedEventArgs e)
        {
            using (WinForms.FolderBrowserDialog dialog = new WinForms.FolderBrowserDialog())
            {
                dialog.Description = "Выберите папку для сохранения результатов";
                dialog.ShowNewFolderButton = true;
                // The current text is used as the starting folder only if that folder exists.
                if (Directory.Exists(OutputDirectoryTextBox.Text))
                {
                    dialog.SelectedPath = OutputDirectoryTextBox.Text;
                }

                if (dialog.ShowDialog() == WinForms.DialogResult.OK)
                {
                    OutputDirectoryTextBox.Text = dialog.SelectedPath;
                    SaveGuiState();
                }
            }
        }

        /// <summary>
        /// Creates the folder first so the shell has something to open. CreateDirectory does
        /// nothing if the folder already exists. A path that can't be made or opened is shown as
        /// an error instead of escaping the handler.
        /// </summary>
        private void OpenOutputButton_Click(object sender, RoutedEventArgs e)
        {
            string path = OutputDirectoryTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AppMessageDialog.ShowInfo(this, "Datamark Generator", ex.Message, AppMessageKind.Error, _currentThemeMode);
            }
        }

        private void GeneratorNavButton_Click(object sender, RoutedEventArgs e)
        {
            SwitchView("Generator");
        }

        private void HistoryNavButton_Click(object sender, RoutedEventArgs e)
        {
            SwitchView("History");
        }

        /// <summary>
        /// The theme is applied before saving, so the saved ThemeMode is the new one.
        /// </summary>
        private void LightThemeButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyTheme("Light");
            SaveGuiState();
        }

        private void DarkThemeButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyTheme("Dark");
            SaveGuiState();
        }

        /// <summary>
        /// The callback lets AboutWindow send back a fresh license status or error, which then
        /// updates the badge. ShowDialog blocks until the window closes.
        /// </summary>
        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            AboutWindow window = new AboutWindow(this, _currentThemeMode, _lastLicenseStatus, _lastLicenseError, (status, error) =>
            {
                _lastLicenseStatus = status;
                _lastLicenseError = error;
                UpdateAvailabilityBadge();
            });
            window.ShowDialog();
        }

        /// <summary>
        /// Stop is disabled at once so repeated clicks log nothing more. Cancellation is
        /// cooperative, so the run ends only when the generator observes the token.
        /// </summary>
        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_isBusy || _generationCancellationTokenSource == null)
            {
                return;
            }

            AppendLog("Запрошена остановка генерации...");
            StopButton.IsEnabled = false;
            _generationCancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Also runs while LoadGuiState assigns the check boxes, whenever an assignment changes
        /// IsChecked.
        /// </summary>
        private void FormatOptionChanged(object sender, RoutedEventArgs e)
        {
            UpdateMultiPageAvailability();
            SaveGuiState();
        }

        /// <summary>
        /// Multi-page is allowed only when PDF alone is selected and no run is active. With PDF and
        /// PNG both checked, it is disabled and unchecked. That uncheck raises Unchecked and
        /// re-enters this method once, and the second pass changes nothing.
        /// </summary>
        private void UpdateMultiPageAvailability()
        {
            bool pdfOnlySelected = PdfCheckBox.IsChecked == true && PngCheckBox.IsChecked != true;
            MultiPageCheckBox.IsEnabled = pdfOnlySelected && !_isBusy;
            if (!pdfOnlySelected)
            {
                MultiPageCheckBox.IsChecked = false;
            }
        }

        /// <summary>
        /// Both clear buttons use this handler. Clearing one list leaves the other untouched, even
        /// though they share entry objects.
        /// </summary>
        private void ClearLogButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentView == "History")
            {
                _historyEntries.Clear();
            }
            else
            {
                _executionEntries.Clear();
            }

            UpdateLogSummaries();
        }

        /// <summary>
        /// Both boxes checked give Png | Pdf. Neither gives None, which the caller rejects.
        /// </summary>
        private OutputFormat GetSelectedOutputFormat()
        {
            OutputFormat format = OutputFormat.None;
            if (PngCheckBox.IsChecked == true)
            {
                format |= OutputFormat.Png;
            }

            if (PdfCheckBox.IsChecked == true)
            {
                format |= OutputFormat.Pdf;
            }

            return format;
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so the worker waits until each line is added. This
        /// cannot deadlock because the UI thread awaits the task rather than blocking on it.
        /// </summary>
        private void AppendLogThreadSafe(string message)
        {
            Dispatcher.Invoke(delegate
            {
                AppendLog(message);
            });
        }

        private void UpdateGenerationProgressThreadSafe(int processed, int total)
        {
            Dispatcher.Invoke(delegate
            {
                UpdateGenerationProgress(processed, total);
            });
        }

        /// <summary>
        /// Blank messages are dropped. Each entry is stamped with the local time and added to both
        /// lists, and both lists scroll to it.
        /// </summary>
        private void AppendLog(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            LogEntryViewModel entry = new LogEntryViewModel
            {
                Time = DateTime.Now.ToString("HH:mm:ss"),
                Message = message
            };

            _executionEntries.Add(entry);
            _historyEntries.Add(entry);
            ExecutionLogListBox.ScrollIntoView(entry);
            HistoryLogListBox.ScrollIntoView(entry);
            UpdateLogSummaries();
        }

        /// <summary>
        /// The multi-page box goes through UpdateMultiPageAvailability because its enabled state
        /// also depends on the format choice. OverrideCursor sets the wait cursor for the whole
        /// application.
        /// </summary>
        private void SetBusyState(bool isBusy)
        {
            _isBusy = isBusy;
            GenerateButton.IsEnabled = !isBusy;
            OpenOutputButton.IsEnabled = !isBusy;
            BrowseInputFileButton.IsEnabled = !isBusy;
            BrowseOutputDirectoryButton.IsEnabled = !isBusy;
            InputFileTextBox.IsEnabled = !isBusy;
            OutputDirectoryTextBox.IsEnabled = !isBusy;
            PdfCheckBox.IsEnabled = !isBusy;
            PngCheckBox.IsEnabled = !isBusy;
            UpdateMultiPageAvailability();
            StopButton.IsEnabled = isBusy;
            Mouse.OverrideCursor = isBusy ? Cursors.Wait : null;
        }

        /// <summary>
        /// The guard makes sure the license check runs once, after the window is first shown,
        /// rather than on every ContentRendered event.
        /// </summary>
        private async void MainWindow_ContentRendered(object sender, EventArgs e)
        {
            if (_startupLicenseCheckStarted)
            {
                return;
            }

            _startupLicenseCheckStarted = true;
            await RefreshLicenseStatusAsync();
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SaveGuiState();
        }

        private void LoadGuiState()
        {
            GuiState state = GuiStateStore.Load();
            InputFileTextBox.Text = state.InputFile;
            OutputDirectoryTextBox.Text = state.OutputDirectory;
            PngCheckBox.IsChecked = state.SavePng;
            PdfCheckBox.IsChecked = state.SavePdf;
            MultiPageCheckBox.IsChecked = state.MultiPagePdf;
            UpdateMultiPageAvailability();
            ApplyTheme(state.ThemeMode);
            SwitchView("Generator");
            UpdateLogSummaries();
        }

        /// <summary>
        /// Paths are trimmed, and an indeterminate (null) IsChecked is saved as false.
        /// </summary>
        private void SaveGuiState()
        {
            GuiStateStore.Save(new GuiState
            {
                InputFile = InputFileTextBox.Text.Trim(),
                OutputDirectory = OutputDirectoryTextBox.Text.Trim(),
                SavePng = PngCheckBox.IsChecked == true,
                SavePdf = PdfCheckBox.IsChecked == true,
                MultiPagePdf = MultiPageCheckBox.IsChecked == true,
                ThemeMode = _currentThemeMode
            });
        }

        /// <summary>
        /// Runs the license lookup off the UI thread and catches every exception, so this awaited
        /// path never throws into the async void caller. A server error reported inside a
        /// successful snapshot still leads to the notice.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshLicenseStatusAsync()
        {
            try
            {
                LicenseStatusSnapshot status = await System.Threading.Tasks.Task.Run(() => GeneratorService.GetLicenseStatus());
                _lastLicenseStatus = status;
                _lastLicenseError = null;
            }
            catch (Exception ex)
            {
                _lastLicenseStatus = null;
                _lastLicenseError = ex.Message;
            }

            UpdateAvailabilityBadge();

            if (_lastLicenseStatus != null && _lastLicenseStatus.ServerError)
            {
                ShowServerErrorNotice(false);
            }
        }

        private void UpdateAvailabilityBadge()
        {
            // Visible only when a snapshot exists and reports an available update. A failed check
            // hides it.
            UpdateBadgeTextBlock.Visibility = _lastLicenseStatus != null && _lastLicenseStatus.UpdateAvailable
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void UpdateLogSummaries()
        {
            ExecutionLogSummaryTextBlock.Text = _executionEntries.Count == 0
                ? "Записей пока нет"
                : "Записей в текущем запуске: " + _executionEntries.Count;
            HistorySummaryTextBlock.Text = _historyEntries.Count == 0
                ? "Журнал последних операций генерации"
                : "Всего записей: " + _historyEntries.Count;
        }

        /// <summary>
        /// Clamps processed into 0..max, with max at least 1. For 3 of 8, the value is 3 and
        /// Math.Round(37.5) gives 38%. For 12 of 10, the value is clamped to 10 and shows 100%. The
        /// text shows the raw total.
        /// </summary>
        private void UpdateGenerationProgress(int processed, int total)
        {
            int max = Math.Max(total, 1);
            int value = Math.Max(0, Math.Min(processed, max));
            int percent = (int)Math.Round((double)value / max * 100.0);
            GenerationProgressBar.Maximum = max;
            GenerationProgressBar.Value = value;
            GenerationProgressTextBlock.Text = value + " / " + total + " (" + percent + "%)";
        }

        /// <summary>
        /// Any name other than "Generator", compared without regard to case, shows the History
        /// panel.
        /// </summary>
        private void SwitchView(string viewName)
        {
            _currentView = viewName;
            bool isGenerator = string.Equals(viewName, "Generator", StringComparison.OrdinalIgnoreCase);
            GeneratorViewPanel.Visibility = isGenerator ? Visibility.Visible : Visibility.Collapsed;
            HistoryViewPanel.Visibility = isGenerator ? Visibility.Collapsed : Visibility.Visible;

            ApplyNavButtonState(GeneratorNavButton, isGenerator);
            ApplyNavButtonState(HistoryNavButton, !isGenerator);
        }

        /// <summary>
        /// Brushes come from the current theme's resources, which is why ApplyTheme calls
        /// SwitchView again afterwards.
        /// </summary>
        private void ApplyNavButtonState(Button button, bool isSelected)
        {
            button.Background = GetBrush(isSelected ? "NavSelectedBrush" : "SidebarBackgroundBrush");
            button.BorderBrush = GetBrush(isSelected ? "NavSelectedBorderBrush" : "SidebarBackgroundBrush");
            button.Foreground = GetBrush("TextPrimaryBrush");
        }

        /// <summary>
        /// The normalized mode is what gets stored, saved and compared. Theme buttons are
        /// highlighted only for exactly "Light" or "Dark".
        /// </summary>
        private void ApplyTheme(string themeMode)
        {
            _currentThemeMode = Theme.Normalize(themeMode);
            Theme.Apply(this, _currentThemeMode);

            ApplyThemeButtonState(LightThemeButton, _currentThemeMode == "Light");
            ApplyThemeButtonState(DarkThemeButton, _currentThemeMode == "Dark");
            SwitchView(_currentView);
        }

        private void ApplyThemeButtonState(Button button, bool isActive)
        {
            button.Background = GetBrush(isActive ? "ThemeSelectedBrush" : "TransparentBrush");
            button.BorderBrush = GetBrush(isActive ? "ThemeSelectedBorderBrush" : "TransparentBrush");
            button.Foreground = GetBrush("TextPrimaryBrush");
        }

        private System.Windows.Media.SolidColorBrush GetBrush(string resourceKey)
        {
            return Theme.GetBrush(this, resourceKey);
        }

        /// <summary>
        /// One log row, bound by Time and Message in both list templates. These plain properties
        /// raise no change notifications, so editing them after an entry is added would not refresh
        /// the row.
        /// </summary>
        private sealed class LogEntryViewModel
        {
            public string Time
            {
                get;
                set;
            }

            public string Message
            {
                get;
                set;
            }
        }
    }
}
