using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using FastLauncher.Core;
using Localization = FastLauncher.Core.Localization;

namespace FastLauncher
{
    /// <summary>
    /// Главное окно лаунчера
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly FastFileChecker _fileChecker;
        /// <summary>
        /// Exactly three slots, matching the three fixed progress rows in the XAML; ResetAllSlots
        /// and UpdateSlotProgress also assume indexes 0 to 2.
        /// </summary>
        private readonly DownloadSlot[] _downloadSlots = new DownloadSlot[3];
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Guards every read and write of the slot array, since thread progress events may arrive
        /// from worker threads while the UI thread reads IsActive.
        /// </summary>
        private readonly object _slotsLock = new();
        
        // Переменные для расчета скорости скачивания
        private DateTime _downloadStartTime = DateTime.Now;
        private long _totalDownloadedBytes = 0;
        /// <summary>
        /// Guards the downloaded byte total and its start time as one pair so a reset cannot
        /// interleave with an addition.
        /// </summary>
        private readonly object _statsLock = new();
        
        // Состояние текущей операции
        private bool _isOperationRunning = false;
        /// <summary>
        /// Set only by ShowCompletionPanel and cleared by ResetProgress; UpdatePanelVisibility uses
        /// it to choose the completion panel over the logo.
        /// </summary>
        private bool _operationCompleted = false;
        private readonly LauncherConfig _config;

        /// <summary>
        /// Создает экземпляр главного окна
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            
            // Инициализируем конфигурацию
            _config = LauncherConfig.Load();
            _fileChecker = new FastFileChecker(_config);
            
            // Подписываемся на изменения языка
            Localization.LanguageChanged += OnLanguageChanged;
            // Runs before the checker events are wired and before the slots exist, so it must not
            // touch _downloadSlots.
            UpdateLanguageUI();
            
            // Подписка на события
            _fileChecker.ProgressChanged += OnProgressChanged;
            _fileChecker.StatusChanged += OnStatusChanged;
            _fileChecker.StatusWithProgressChanged += OnStatusWithProgressChanged;
            _fileChecker.LogMessage += OnLogMessage;
            _fileChecker.ThreadProgressChanged += OnThreadProgressChanged;
            _fileChecker.FilesToReplaceCountChanged += OnFilesToReplaceCountChanged;
            
            // Инициализация слотов загрузки
            for (int i = 0; i < _downloadSlots.Length; i++)
            {
                // Slots are created once and then mutated in place under _slotsLock; they are
                // never replaced, so references stay valid for the window's lifetime.
                _downloadSlots[i] = new DownloadSlot
                {
                    SlotId = i,
                    FileName = "",
                    IsActive = false,
                    CurrentBytes = 0,
                    TotalBytes = 0
                };
            }
            
            
            
            
            // Проверяем аргументы командной строки для автоматического продолжения
            CheckCommandLineArgs();
        }
        
        /// <summary>
        /// Проверка аргументов командной строки для автоматического продолжения проверки после обновления
        /// </summary>
        private async void CheckCommandLineArgs()
        {
            var args = Environment.GetCommandLineArgs();
            // Passed when the launcher restarts after updating itself, so the check resumes
            // without user input. The check is always the quick one.
            if (args.Contains("--continue-check"))
            {
                // Небольшая задержка, чтобы окно успело загрузиться
                await System.Threading.Tasks.Task.Delay(1000);
                
                // Запускаем проверку файлов автоматически
                await StartFileCheck(false);
            }
        }
        
        #region Event Handlers
        
        /// <summary>
        /// Обработчик единого перетаскивания окна за заголовок
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }
        
        /// <summary>
        /// Обработчик кнопки сворачивания
        /// </summary>
        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
        
        /// <summary>
        /// Обработчик кнопки закрытия  
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing during a check asks for confirmation first; declining leaves the operation
            // running untouched.
            if (_isOperationRunning)
            {
                var result = MessageBox.Show(
                    Localization.Get("ConfirmClose"),
                    Localization.Get("Confirmation"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question
                );
                
                if (result != MessageBoxResult.Yes)
                    return;
                    
                // Cancellation is only requested here; the running check observes it
                // asynchronously while Close proceeds.
                _cancellationTokenSource?.Cancel();
            }
            Close();
        }

        /// <summary>
        /// Обработчик переключения языка
        /// </summary>
        private void LanguageButton_Click(object sender, RoutedEventArgs e)
        {
            Localization.ToggleLanguage();
        }
        
        /// <summary>
        /// Обработчик изменения языка
        /// </summary>
        private void OnLanguageChanged(object? sender, string language)
        {
            // Language change may be raised from any thread, so the UI update is marshalled to the
            // dispatcher.
            Dispatcher.Invoke(UpdateLanguageUI);
        }
        
        /// <summary>
        /// Обновляет интерфейс согласно текущему языку
        /// </summary>
        private void UpdateLanguageUI()
        {
            // Обновляем иконку языка
            var iconPath = Localization.CurrentLanguage == "ru" 
                ? "pack://application:,,,/Images/ru.png" 
                : "pack://application:,,,/Images/en.png";
            LanguageIcon.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(iconPath));
            LanguageButton.ToolTip = Localization.Get("LanguageTooltip");
            
            // Обновляем текст кнопок
            if (!_isOperationRunning) 
            {
                // While a check runs this button reads Cancel, so its caption is left for
                // UpdateButtonStates to restore.
                QuickCheckButton.Content = Localization.Get("QuickCheck");
            }
            
            FullCheckButton.Content = Localization.Get("FullCheck");
            StartGameButton.Content = Localization.Get("StartGame");
            ForumButton.Content = Localization.Get("Forum");
            TelegramButton.Content = Localization.Get("Telegram");
            CabinetButton.Content = Localization.Get("Cabinet");
            
            // Обновляем тексты статусов если лаунчер не работает
            if (!_isOperationRunning)
            {
                OverallStatusText.Text = Localization.Get("Ready");
            }
            
            // Обновляем тексты в панелях
            SpeedLabel.Text = Localization.Get("Speed") + " ";
            TrafficLabel.Text = Localization.Get("Traffic") + " ";
            CompletionTitle.Text = Localization.Get("CheckComplete");
            CompletionSubtitle.Text = Localization.Get("FilesUpdated");
            
            // Обновляем значения по умолчанию
            SpeedText.Text = "0 MB/s";
            DownloadedText.Text = "0 MB";
            // The file count text always resets to zero on a language switch, even mid-check,
            // until the next count event arrives.
            CheckingStatusText.Text = Localization.Get("FilesToReplace", 0);
        }

        /// <summary>
        /// Обработчик кнопки форума
        /// </summary>
        private void ForumButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://gameserver.example/forum",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Localization.Get("LinkError", ex.Message),
                    Localization.Get("Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
            }
        }
        
        /// <summary>
        /// Обработчик кнопки Telegram
        /// </summary>
        private void TelegramButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://t.me/example_channel",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Localization.Get("LinkError", ex.Message),
                    Localization.Get("Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
            }
        }
        
        /// <summary>
        /// Обработчик кнопки личного кабинета
        /// </summary>
        private void CabinetButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://gameserver.example/auth",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Localization.Get("LinkError", ex.Message),
                    Localization.Get("Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
            }
        }

        /// <summary>
        /// Быстрая проверка файлов
        /// </summary>
        private async void QuickCheckButton_Click(object sender, RoutedEventArgs e)
        {
            // During an operation this button acts as Cancel, so a second press cancels instead of
            // starting another check.
            if (_isOperationRunning)
            {
                _cancellationTokenSource?.Cancel();
                return;
            }
            
            // Awaited from an async void handler, so exceptions not caught inside StartFileCheck
            // would reach the dispatcher handler in App.
            await StartFileCheck(false);
        }

        /// <summary>
        /// Полная проверка файлов
        /// </summary>
        private async void FullCheckButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isOperationRunning)
            {
                _cancellationTokenSource?.Cancel();
                return;
            }
            
            await StartFileCheck(true);
        }

        /// <summary>
        /// Запуск игры
        /// </summary>
        private async void StartGameButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string exePath = _config.GameExecutablePath; // Путь из конфига
                // A relative configured path resolves against the launcher's current directory,
                // both here and in GetFullPath below.
                if (File.Exists(exePath))
                {
                    // Получаем полный путь к файлу игры
                    string fullExePath = Path.GetFullPath(exePath);
                    // The game starts in its own directory so relative resource paths inside the
                    // game resolve there, not in the launcher folder.
                    string gameDirectory = Path.GetDirectoryName(fullExePath) ?? "";
                    
                    // Запускаем игру с указанием рабочей директории
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = fullExePath,
                        UseShellExecute = true,
                        WorkingDirectory = gameDirectory
                    });
                    
                    // Закрываем лаунчер после успешного запуска
                    await System.Threading.Tasks.Task.Delay(1500); // Небольшая задержка перед закрытием
                    // The 1500 ms wait before closing gives the started process time to come up;
                    // launch errors before that are shown, not swallowed.
                    Close();
                }
                else
                {
                    MessageBox.Show(
                        Localization.Get("GameNotFound"),
                        Localization.Get("GameNotFoundTitle"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Localization.Get("LaunchError", ex.Message),
                    Localization.Get("Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Запускает проверку файлов
        /// </summary>
        /// <param name="fullCheck">Полная проверка (true) или быстрая (false)</param>
        /// <returns>Задача выполнения</returns>
        private async System.Threading.Tasks.Task StartFileCheck(bool fullCheck)
        {
            // The flag and a fresh token source are set before any await so a click during the
            // check sees the operation as running.
            _isOperationRunning = true;
            _cancellationTokenSource = new CancellationTokenSource();
            
            // Блокируем кнопки, кроме кнопки отмены
            UpdateButtonStates(true);
            
            // Сбрасываем состояние UI перед началом проверки
            ResetProgress();
            var succeeded = false;

            try
            {
                // A failed result with an empty ErrorMessage shows nothing and, like any failure,
                // no completion panel in finally.
                var result = await _fileChecker.CheckFilesAsync(fullCheck, _cancellationTokenSource.Token);
                succeeded = result.Success;

                if (result.Success)
                {
                    if (result.LauncherUpdated)
                    {
                        // Лаунчер был обновлен - требуется перезапуск
                        var updateProcess = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "update_launcher.bat",
                            UseShellExecute = true,
                            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                        };
                        // The script is resolved relative to the current directory. The launcher
                        // exits right after so the script can replace its files.
                        System.Diagnostics.Process.Start(updateProcess);
                        
                        // Закрываем лаунчер
                        System.Windows.Application.Current.Shutdown();
                        // Returning from inside try still runs finally, which resets state and
                        // disposes the token source during shutdown.
                        return;
                    }
                }
                else if (!string.IsNullOrEmpty(result.ErrorMessage))
                {
                    MessageBox.Show(
                        Localization.Get("CheckError", result.ErrorMessage),
                        Localization.Get("Error"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                }
            }
            catch (OperationCanceledException)
            {
                // Операция была отменена - не показываем панель завершения
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Localization.Get("GeneralError", ex.Message),
                    Localization.Get("Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
            finally
            {
                // Cleared before ShowCompletionPanel, since UpdatePanelVisibility shows the
                // checking panel while this flag is true.
                _isOperationRunning = false;
                
                // Показываем панель завершения только если проверка успешна и НЕ была отменена (загрузка не была прервана)
                if (succeeded && !_cancellationTokenSource?.Token.IsCancellationRequested == true)
                {
                    // A failed result or an exception leaves the logo instead of the completion panel.
                    ShowCompletionPanel();
                }
                
                UpdateButtonStates(false);
                
                // Безопасное освобождение ресурсов
                try
                {
                    // Disposal happens after the cancelled check has finished, so no code still
                    // holds the token when it is released.
                    _cancellationTokenSource?.Dispose();
                }
                catch (ObjectDisposedException)
                {
                    // Объект уже освобожден - игнорируем
                }
                // Cleared so later Cancel calls through the null-conditional do nothing instead of
                // touching a disposed source.
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Обновляет состояние кнопок
        /// </summary>
        private void UpdateButtonStates(bool isRunning)
        {
            // Блокируем главные элементы управления, но кнопка навигации остается активной
            
            Dispatcher.Invoke(() => 
            {
                // Обновляем контент кнопки в зависимости от состояния и текущего языка
                QuickCheckButton.Content = isRunning ? Localization.Get("Cancel") : Localization.Get("QuickCheck");
                
                // Когда операция запущена, кнопка быстрой проверки служит кнопкой "Отмена",
                // а кнопки полной проверки и запуска игры блокируются
                FullCheckButton.IsEnabled = !isRunning;
                // Only full check and start game are disabled; quick check stays enabled because
                // it doubles as the Cancel button.
                StartGameButton.IsEnabled = !isRunning;
                
                // Устанавливаем соответствующую панель в зависимости от состояния
                UpdatePanelVisibility();
            });
        }
        
        /// <summary>
        /// Сбрасывает прогресс до начального состояния
        /// </summary>
        private void ResetProgress()
        {
            // Dispatcher.Invoke runs inline when already on the UI thread, so these resets may be
            // called from either thread.
            Dispatcher.Invoke(() => 
            {
                // Clearing this ensures the completion panel from a previous run is not shown once
                // the new run's slots go idle.
                _operationCompleted = false; // Сбрасываем флаг завершения
                
                // Сбрасываем основной прогресс-бар
                OverallProgressBar.Value = 0;
                OverallPercentText.Text = "0%";
                OverallStatusText.Text = Localization.Get("Preparing");
                
                // Сбрасываем информацию о скорости и трафике
                SpeedText.Text = "0 MB/s";
                DownloadedText.Text = "0 MB";
                
                // Сбрасываем счетчик файлов
                CheckingStatusText.Text = Localization.Get("FilesToReplace", 0);
            });
            
            // Сбрасываем все слоты
            ResetAllSlots();
            
            // Сбрасываем статистику загрузки
            ResetDownloadStats();
            
            // Обновляем видимость панелей
            UpdatePanelVisibility();
        }

        /// <summary>
        /// Обработчик изменения прогресса
        /// </summary>
        private void OnProgressChanged(object? sender, ProgressEventArgs e)
        {
            // Checker events may come from worker threads, so every UI write is marshalled through
            // the dispatcher.
            Dispatcher.Invoke(() =>
            {
                // Обновляем прогресс-бар
                OverallProgressBar.Value = e.ProgressPercentage;
                OverallPercentText.Text = $"{e.ProgressPercentage:F0}%";
                
                // Обновляем информацию о скорости и трафике
                if (e.SpeedMBps > 0)
                {
                    // Zero speed or traffic leaves the previous figure shown rather than
                    // flickering back to zero between reports.
                    SpeedText.Text = $"{e.SpeedMBps:F1} MB/s";
                }
                
                if (e.DownloadedMB > 0)
                {
                    DownloadedText.Text = $"{e.DownloadedMB:F1} MB";
                }
            });
        }

        /// <summary>
        /// Обработчик изменения статуса
        /// </summary>
        private void OnStatusChanged(object? sender, string status)
        {
            Dispatcher.Invoke(() =>
            {
                OverallStatusText.Text = status;
            });
        }

        /// <summary>
        /// Обработчик изменения статуса с прогрессом файлов
        /// </summary>
        private void OnStatusWithProgressChanged(object? sender, StatusWithProgressEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                // Обновляем статус проверки с информацией о прогрессе файлов
                if (e.TotalFiles > 0)
                {
                    // Example: status "Checking", 40 processed of 120 files gives "Checking
                    // 40/120"; with zero total only the status text is shown.
                    OverallStatusText.Text = $"{e.Status} {e.ProcessedFiles}/{e.TotalFiles}";
                }
                else
                {
                    OverallStatusText.Text = e.Status;
                }
            });
        }

        /// <summary>
        /// Обработчик сообщений лога
        /// </summary>
        private void OnLogMessage(object? sender, string message)
        {
        }

        /// <summary>
        /// Обработчик изменения количества файлов для замены
        /// </summary>
        private void OnFilesToReplaceCountChanged(object? sender, int filesToReplaceCount)
        {
            Dispatcher.Invoke(() =>
            {
                // Обновляем текст с количеством файлов для замены
                CheckingStatusText.Text = Localization.Get("FilesToReplace", filesToReplaceCount);
            });
        }
        
        /// <summary>
        /// Обработчик потоков загрузки
        /// </summary>
        private void OnThreadProgressChanged(object? sender, ThreadProgressEventArgs e)
        {
            // Обновляем данные слота
            if (e.ThreadId >= 0 && e.ThreadId < _downloadSlots.Length)
            {
                // Slot data is written under the lock, but the UI refresh below reads the event
                // values directly, not the slot, so the lock is released first.
                lock (_slotsLock)
                {
                    _downloadSlots[e.ThreadId].IsActive = e.IsActive;
                    _downloadSlots[e.ThreadId].FileName = e.FileName;
                    _downloadSlots[e.ThreadId].CurrentBytes = e.CurrentBytes;
                    _downloadSlots[e.ThreadId].TotalBytes = e.TotalBytes;
                }
                
                // Out-of-range thread ids are dropped entirely; only ids 0 to 2 reach the slot
                // array and the UI.
                UpdateSlotProgress(e.ThreadId, e.FileName, e.CurrentBytes, e.TotalBytes);
                UpdatePanelVisibility();
            }
        }
        
                
        /// <summary>
        /// Обновляет видимость панелей в зависимости от состояния
        /// </summary>
        private void UpdatePanelVisibility()
        {
            // Any active slot takes priority over every other panel, so the download rows stay
            // visible even while a check is otherwise running.
            Dispatcher.Invoke(() =>
            {
                bool hasActiveDownloads = false;
                
                lock (_slotsLock)
                {
                    // Only the IsActive snapshot is taken under the lock; the panel switching
                    // below uses that copy.
                    hasActiveDownloads = _downloadSlots.Any(s => s.IsActive);

                }
                
                // Скрываем все панели
                DefaultLogoPanel.Visibility = Visibility.Collapsed;
                CheckingPanel.Visibility = Visibility.Collapsed;
                CompletionPanel.Visibility = Visibility.Collapsed;
                // All four panels are collapsed first so exactly one ends up visible after the
                // branch below.
                DownloadProgressPanel.Visibility = Visibility.Collapsed;
                
                // Обновляем заголовок блока
                if (hasActiveDownloads)
                {
                    DownloadBlockTitle.Visibility = Visibility.Visible;
                    DownloadBlockTitle.Text = Localization.Get("DownloadingFiles");
                    DownloadProgressPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    // Когда операция запущена, показываем панель проверки
                    if (_isOperationRunning)
                    {
                        DownloadBlockTitle.Visibility = Visibility.Visible;
                        DownloadBlockTitle.Text = Localization.Get("CheckingFiles");
                        CheckingPanel.Visibility = Visibility.Visible;
                    }
                    else if (_operationCompleted)
                    {
                        // После завершения операции показываем панель с успешными данными
                        DownloadBlockTitle.Visibility = Visibility.Collapsed;
                        CompletionPanel.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // Операция не запущена - показываем заставку
                        DownloadBlockTitle.Visibility = Visibility.Collapsed;
                        DefaultLogoPanel.Visibility = Visibility.Visible;
                    }
                }
            });
        }
        
        /// <summary>
        /// Показывает панель завершения после успешной проверки файлов
        /// </summary>
        private void ShowCompletionPanel()
        {
            Dispatcher.Invoke(() =>
            {
                _operationCompleted = true;
                // The flag is set on the UI thread right before the visibility refresh that reads
                // it.
                UpdatePanelVisibility();
            });
        }
        
        #endregion

        #region Overridden Methods

        /// <summary>
        /// Обработчик закрытия окна
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                // Отменяем все операции
                if (_cancellationTokenSource != null && !_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    // Skipped when cancellation was already requested, for example by the close
                    // button, so it is not requested twice.
                    _cancellationTokenSource.Cancel();
                }
                
                // Даем время на завершение всех операций перед освобождением ресурсов
                System.Threading.Tasks.Task.Delay(100).Wait();
                
                // Безопасное освобождение ресурсов CancellationTokenSource
                try
                {
                    // Disposed after the short wait so the check has a chance to observe
                    // cancellation first; any remaining failure is swallowed below.
                    _cancellationTokenSource?.Dispose();
                }
                catch (ObjectDisposedException)
                {
                    // Объект уже освобожден - игнорируем
                }
                
                // Every shutdown error is ignored so base.OnClosed always runs.
                _fileChecker?.Dispose();
            }
            catch (Exception)
            {
                // Игнорируем ошибки при закрытии
            }
            
            base.OnClosed(e);
        }

        #endregion
        
        #region Helper Methods
        
        /// <summary>
        /// Захватывает слот для загрузки файла
        /// </summary>
        /// <param name="fileName">Имя файла</param>
        /// <returns>ID слота или -1 если нет свободных слотов</returns>
        private int AcquireSlot(string fileName)
        {
            // The first inactive slot is taken, so slot 0 is always preferred; -1 means all three
            // are busy.
            lock (_slotsLock)
            {
                for (int i = 0; i < _downloadSlots.Length; i++)
                {
                    if (!_downloadSlots[i].IsActive)
                    {
                        _downloadSlots[i].IsActive = true;
                        _downloadSlots[i].FileName = fileName;
                        _downloadSlots[i].CurrentBytes = 0;
                        _downloadSlots[i].TotalBytes = 0;
                        return i;
                    }
                }
                // Callers must handle -1, as ReleaseSlot ignores out-of-range ids.
                return -1;
            }
        }
        
        /// <summary>
        /// Освобождает слот после завершения загрузки файла
        /// </summary>
        /// <param name="slotId">ID слота</param>
        private void ReleaseSlot(int slotId)
        {
            // The UI reset runs while the slot lock is held; since it goes through
            // Dispatcher.Invoke, a worker caller waits on the UI thread here.
            lock (_slotsLock)
            {
                if (slotId >= 0 && slotId < _downloadSlots.Length)
                {
                    _downloadSlots[slotId].IsActive = false;
                    _downloadSlots[slotId].FileName = "";
                    _downloadSlots[slotId].CurrentBytes = 0;
                    _downloadSlots[slotId].TotalBytes = 0;
                    
                    // Сбрасываем прогресс в UI
                    UpdateSlotProgress(slotId, "", 0, 100);
                }
            }
        }
        
        /// <summary>
        /// Сбрасывает все слоты загрузки
        /// </summary>
        private void ResetAllSlots()
        {
            // Slot data is cleared under the lock; the UI reset after it runs outside the lock.
            lock (_slotsLock)
            {
                for (int i = 0; i < _downloadSlots.Length; i++)
                {
                    _downloadSlots[i].IsActive = false;
                    _downloadSlots[i].FileName = "";
                    _downloadSlots[i].CurrentBytes = 0;
                    _downloadSlots[i].TotalBytes = 0;
                }
            }
            
            // Полный сброс всех слотов в UI 
            for (int i = 0; i < _downloadSlots.Length; i++)
            {
                // Total 100 with current 0 gives a 0% bar rather than relying on the zero-total
                // branch.
                UpdateSlotProgress(i, Localization.Get("Waiting"), 0, 100);
            }
        }
        
        /// <summary>
        /// Обновляет отображение прогресса слота загрузки
        /// </summary>
        /// <param name="slotId">ID слота</param>
        /// <param name="fileName">Имя файла</param>
        /// <param name="currentBytes">Текущий размер</param>
        /// <param name="totalBytes">Общий размер</param>
        private void UpdateSlotProgress(int slotId, string fileName, long currentBytes, long totalBytes)
        {
            Dispatcher.Invoke(() =>
            {
                // Zero or negative totals show 0% instead of dividing by zero. Example: 3 MB of 12
                // MB gives 25%.
                double progressPercent = totalBytes > 0 ? (double)currentBytes / totalBytes * 100 : 0;
                // Only the file name part of a path is shown; an empty name shows the localized
                // waiting text.
                string? displayName = string.IsNullOrEmpty(fileName) ? Localization.Get("Waiting") : Path.GetFileName(fileName);
                
                // Ids outside 0 to 2 update nothing.
                switch (slotId)
                {
                    case 0:
                        Thread1StatusText.Text = displayName;
                        Thread1PercentText.Text = $"{progressPercent:F0}%";
                        Thread1ProgressBar.Value = progressPercent;
                        break;
                    case 1:
                        Thread2StatusText.Text = displayName;
                        Thread2PercentText.Text = $"{progressPercent:F0}%";
                        Thread2ProgressBar.Value = progressPercent;
                        break;
                    case 2:
                        Thread3StatusText.Text = displayName;
                        Thread3PercentText.Text = $"{progressPercent:F0}%";
                        Thread3ProgressBar.Value = progressPercent;
                        break;
                }
            });
        }
        
        /// <summary>
        /// Сбрасывает статистику загрузки
        /// </summary>
        private void ResetDownloadStats()
        {
            lock (_statsLock)
            {
                _totalDownloadedBytes = 0;
                // The start time is reset with the total so any rate computed from them starts
                // from the new run.
                _downloadStartTime = DateTime.Now;
            }
        }
        
        /// <summary>
        /// Обновляет статистику скачанных байт
        /// </summary>
        /// <param name="bytes">Количество добавленных байт</param>
        private void AddDownloadedBytes(long bytes)
        {
            lock (_statsLock)
            {
                _totalDownloadedBytes += bytes;
            }
        }
        
        /// <summary>
        /// Форматирует скорость в читаемый вид
        /// </summary>
        /// <param name="bytesPerSecond">Байты в секунду</param>
        /// <returns>Отформатированная скорость</returns>
        private string FormatSpeed(double bytesPerSecond)
        {
            // Each step divides by 1024. Example: 1,572,864 bytes per second is 1.5 MB/s.
            if (bytesPerSecond < 1024)
                return $"{bytesPerSecond:F0} B/s";
            else if (bytesPerSecond < 1024 * 1024)
                return $"{bytesPerSecond / 1024:F1} KB/s";
            else if (bytesPerSecond < 1024 * 1024 * 1024)
                return $"{bytesPerSecond / (1024 * 1024):F1} MB/s";
            else
                return $"{bytesPerSecond / (1024 * 1024 * 1024):F1} GB/s";
        }

        #endregion
    }
}
