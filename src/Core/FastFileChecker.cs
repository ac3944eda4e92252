/*
 * Checks a game directory against an XML manifest from the server and downloads whatever differs.
 * CheckFilesAsync runs the pipeline in order: GetServerFileListAsync fetches the manifest,
 * ParseXmlFileList turns it into GameFileInfo entries, UpdateLocalFileInfoAsync marks which
 * entries exist locally, CheckFileHashesAsync hashes the existing ones, and DownloadFilesAsync
 * fetches every entry that still needs an update through DownloadFileAsync. If a launcher
 * executable is among the files to update, the run stops there: HandleLauncherUpdateAsync
 * downloads it beside the old one and writes a batch script that swaps and restarts it. One
 * HttpClient and two semaphores, which cap concurrent downloads and hash checks, live as long as
 * the object and are released by Dispose. Progress, status and log text leave only through the
 * events.
 */
using System.Xml.Linq;
using Newtonsoft.Json;
using System.Net.Http;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace FastLauncher.Core
{
    /// <summary>
    /// Высокопроизводительный проверщик файлов с поддержкой многопоточности
    /// </summary>
    public class FastFileChecker : IDisposable
    {
        /// <summary>
        /// Characters refused in a launcher file name before it is embedded in the quoted strings
        /// of the generated batch script. Quotes, percent signs, command separators, redirection,
        /// the caret escape and line breaks all change how cmd reads a line.
        /// </summary>
        private static readonly char[] UnsafeScriptChars = { '"', '%', '&', '|', '<', '>', '^', '\r', '\n' };

        /// <summary>
        /// Validated once in the constructor. It supplies the URLs, the game directory, concurrency
        /// limits, timeouts and retry settings to every method.
        /// </summary>
        private readonly LauncherConfig _config;
        /// <summary>
        /// One client is shared by the manifest request and all file downloads. Its default headers
        /// and timeout are set once in the constructor.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Caps concurrent downloads at MaxConcurrentDownloads. DownloadFilesAsync sizes its slot
        /// array to the same count.
        /// </summary>
        private readonly SemaphoreSlim _downloadSemaphore;
        /// <summary>
        /// Caps concurrent hash computations at MaxConcurrentHashChecks.
        /// </summary>
        private readonly SemaphoreSlim _hashSemaphore;
        /// <summary>
        /// Set only by Dispose(true). Worker lambdas read it before waiting on or releasing a
        /// semaphore, and skip that step once it is set.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Raised by both the hashing phase and the download phase, each with its own total. During
        /// downloads it also carries megabytes downloaded and speed.
        /// </summary>
        public event EventHandler<ProgressEventArgs>? ProgressChanged;
        public event EventHandler<string>? StatusChanged;
        public event EventHandler<StatusWithProgressEventArgs>? StatusWithProgressChanged;
        public event EventHandler<string>? LogMessage;
        /// <summary>
        /// Per-slot download progress. ThreadId is the slot index assigned in DownloadFilesAsync,
        /// and IsActive false marks that slot as idle.
        /// </summary>
        public event EventHandler<ThreadProgressEventArgs>? ThreadProgressChanged;
        /// <summary>
        /// Reports the running count of files to replace. It starts with the number of missing
        /// files and grows by one for each existing file whose hash check says it needs an update.
        /// </summary>
        public event EventHandler<int>? FilesToReplaceCountChanged;

        public FastFileChecker(LauncherConfig config)
        {
            // A null config fails at once. Validate is called before any setting is read below.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _config.Validate();

            // Инициализируем HTTP клиент с оптимальными настройками
            var handler = new HttpClientHandler();

            _httpClient = new HttpClient(handler);
            // User-Agent comes from config. The no-cache header asks intermediaries for a fresh
            // copy of the manifest and of each file.
            _httpClient.DefaultRequestHeaders.Add("User-Agent", _config.UserAgent);
            _httpClient.DefaultRequestHeaders.Add("Accept", "text/xml,application/xml,text/plain,*/*");
            _httpClient.DefaultRequestHeaders.Add("Cache-Control", "no-cache");
            // Applies to each request sent through this client. The manifest request also has its
            // own 30-second limit.
            _httpClient.Timeout = TimeSpan.FromSeconds(_config.DownloadTimeoutSeconds);

            // Семафоры для контроля количества одновременных операций
            _downloadSemaphore = new SemaphoreSlim(_config.MaxConcurrentDownloads, _config.MaxConcurrentDownloads);
            // Both semaphores start full, so up to the configured number of callers pass at once
            // before the rest wait.
            _hashSemaphore = new SemaphoreSlim(_config.MaxConcurrentHashChecks, _config.MaxConcurrentHashChecks);

            LogMessage?.Invoke(this, $"FastFileChecker инициализирован. Потоков загрузки: {_config.MaxConcurrentDownloads}, потоков хэширования: {_config.MaxConcurrentHashChecks}");
        }

        /// <summary>
        /// Основной метод проверки и обновления файлов
        /// </summary>
        public async Task<CheckResult> CheckFilesAsync(bool fullCheck, CancellationToken cancellationToken = default)
        {
            // The steps run in a fixed order (manifest, local existence, hashes, downloads)
            // because each step reads flags the previous one set on the shared GameFileInfo
            // objects. Failures other than cancellation come back as a result with Success false
            // and an ErrorMessage; cancellation is rethrown.
            var stopwatch = Stopwatch.StartNew();
            var result = new CheckResult();

            try
            {
                // Шаг 1: Загружаем список файлов с сервера
                StatusChanged?.Invoke(this, Localization.Get("LoadingFileList"));
                // Returns null for any network error, timeout or unexpected failure. Returns an
                // empty list when parsing fails or yields no usable entries. Both cases end the
                // check below.
                var serverFiles = await GetServerFileListAsync(fullCheck, cancellationToken);
                // GetServerFileListAsync turns a cancelled request into a null result. This check
                // is what turns the caller's cancellation into an OperationCanceledException
                // instead of the null-list error.
                cancellationToken.ThrowIfCancellationRequested();

                if (serverFiles == null)
                {
                    result.ErrorMessage = "Не удалось получить список файлов с сервера (serverFiles == null)";
                    LogMessage?.Invoke(this, $"❌ Ошибка: serverFiles == null");
                    return result;
                }

                if (serverFiles.Count == 0)
                {
                    result.ErrorMessage = "Список файлов с сервера пуст";
                    LogMessage?.Invoke(this, $"❌ Ошибка: список файлов пуст");
                    return result;
                }

                result.TotalFiles = serverFiles.Count;
                LogMessage?.Invoke(this, $"✅ Получен список из {serverFiles.Count} файлов");

                // Шаг 2: Параллельно проверяем локальные файлы
                StatusChanged?.Invoke(this, Localization.Get("AnalyzingLocalFiles"));
                // Sets Exists on each entry in place. The existing/missing split below depends on
                // it.
                await UpdateLocalFileInfoAsync(serverFiles, cancellationToken);

                // Шаг 3: Разделяем файлы на категории
                var existingFiles = serverFiles.Where(f => f.Exists).ToList();
                var missingFiles = serverFiles.Where(f => !f.Exists).ToList();

                LogMessage?.Invoke(this, $"Локальных файлов: {existingFiles.Count}, отсутствует: {missingFiles.Count}");

                // Увеличиваем счетчик файлов, которые нужно заменить (отсутствующие файлы)
                int initialFilesToReplace = missingFiles.Count;
                // Missing files always need a download, so they seed the replace counter before
                // any hashing. For example, 3 missing files report 3 here.
                if (initialFilesToReplace > 0)
                {
                    FilesToReplaceCountChanged?.Invoke(this, initialFilesToReplace);
                }

                // Шаг 4: Параллельно проверяем хэши существующих файлов
                if (existingFiles.Count > 0)
                {
                    // Passing the missing count lets the hash phase continue the same counter.
                    // With 3 missing and 2 mismatched files, the event reports 3, then 4 and 5.
                    await CheckFileHashesAsync(existingFiles, cancellationToken, initialFilesToReplace);
                }

                // Шаг 5: Определяем файлы для обновления
                var filesToUpdate = serverFiles.Where(f => f.NeedsUpdate()).ToList();

                // Проверяем, есть ли обновление лаунчера
                var launcherFile = filesToUpdate.FirstOrDefault(f =>
                    f.FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                    (f.FileName.Contains("Launcher") || f.FileName.Contains("FastLauncher")));

                // The launcher is matched by a case-insensitive .exe suffix and a case-sensitive
                // substring of its name. When one is found, no other file is downloaded in this
                // run. HandleLauncherUpdateAsync reports no failure, so Success and
                // LauncherUpdated are set whatever it managed to do.
                if (launcherFile != null)
                {
                    await HandleLauncherUpdateAsync(launcherFile, cancellationToken);
                    result.Success = true;
                    result.LauncherUpdated = true;
                    return result;
                }

                // Шаг 6: Параллельно загружаем/обновляем файлы
                if (filesToUpdate.Count > 0)
                {
                    StatusChanged?.Invoke(this, Localization.Get("DownloadStarted"));
                    // Resets the progress display to zero, against the download total, before any
                    // worker reports.
                    ProgressChanged?.Invoke(this, new ProgressEventArgs
                    {
                        ProgressPercentage = 0,
                        ProcessedFiles = 0,
                        TotalFiles = filesToUpdate.Count,
                        DownloadedMB = 0,
                        SpeedMBps = 0
                    });

                    await DownloadFilesAsync(filesToUpdate, result, cancellationToken);
                    // Counts every file that was attempted, including ones whose download failed.
                    result.UpdatedFiles = filesToUpdate.Count;
                }

                result.Success = true;
                stopwatch.Stop();
                LogMessage?.Invoke(this, $"Проверка завершена за {stopwatch.Elapsed.TotalSeconds:F1} сек");
                StatusChanged?.Invoke(this, Localization.Get("CheckComplete"));
                
                return result;
            }
            catch (OperationCanceledException)
            {
                // The message is recorded, but the exception is still rethrown, so callers see
                // cancellation as an exception rather than as this result.
                result.ErrorMessage = Localization.Get("OperationCanceled");
                StatusChanged?.Invoke(this, Localization.Get("OperationCanceled"));
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception becomes a failed result instead of propagating.
                result.ErrorMessage = ex.Message;
                LogMessage?.Invoke(this, $"Ошибка: {ex.Message}");
                StatusChanged?.Invoke(this, Localization.Get("CheckError", ex.Message));
                return result;
            }
        }

        /// <summary>
        /// Быстро загружает список файлов с сервера
        /// </summary>
        private async Task<List<GameFileInfo>> GetServerFileListAsync(bool fullCheck, CancellationToken cancellationToken)
        {
            // fullCheck selects between the two manifest URLs.
            var url = fullCheck ? _config.FullUpdateUrl : _config.QuickUpdateUrl;
            LogMessage?.Invoke(this, $"Загрузка XML: {url}");

            // Linked to the caller's token, so either the caller or the 30-second limit cancels
            // the request. The source is disposed when the method exits.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(30)); // Таймаут 30 секунд

            try
            {
                LogMessage?.Invoke(this, "Отправка HTTP запроса...");
                string xmlContent = await _httpClient.GetStringAsync(url, timeoutCts.Token);

                LogMessage?.Invoke(this, $"Получен ответ, размер: {xmlContent.Length} символов");

                // An empty body is treated the same as a failed request.
                if (string.IsNullOrEmpty(xmlContent))
                {
                    LogMessage?.Invoke(this, "Ошибка: Пустой ответ от сервера");
                    return null;
                }

                LogMessage?.Invoke(this, $"Парсинг XML...");
                var fileList = ParseXmlFileList(xmlContent);
                LogMessage?.Invoke(this, $"XML успешно обработан, найдено файлов: {fileList.Count}");

                return fileList;
            }
            catch (TaskCanceledException ex)
            {
                // Catches both the 30-second timeout and the caller's cancellation, since both
                // surface as TaskCanceledException. Either way, null is returned.
                LogMessage?.Invoke(this, $"Таймаут загрузки XML: {ex.Message}");
                LogMessage?.Invoke(this, "Проверьте подключение к интернету и доступность сервера");
                return null;
            }
            catch (HttpRequestException ex)
            {
                LogMessage?.Invoke(this, $"Ошибка HTTP запроса: {ex.Message}");
                LogMessage?.Invoke(this, "Возможные причины: сервер недоступен, проблемы с DNS, блокировка файрволом");
                return null;
            }
            catch (Exception ex)
            {
                // Every remaining exception also maps to null, so the caller never receives an
                // exception from this method.
                LogMessage?.Invoke(this, $"Неожиданная ошибка загрузки XML: {ex.GetType().Name}: {ex.Message}");
                LogMessage?.Invoke(this, $"Стек вызовов: {ex.StackTrace}");
                return null;
            }
        }

        /// <summary>
        /// Парсит XML в список файлов
        /// </summary>
        private List<GameFileInfo> ParseXmlFileList(string xmlContent)
        {
            var fileList = new List<GameFileInfo>();

            try
            {
                LogMessage?.Invoke(this, "Начинаем парсинг XML...");
                
                // Логируем первые 500 символов XML для отладки
                var preview = xmlContent.Substring(0, Math.Min(500, xmlContent.Length));
                // Logs the first 500 characters, or the whole content when it is shorter.
                LogMessage?.Invoke(this, $"Первые 500 символов XML: {preview}");
                
                var xmlDoc = XDocument.Parse(xmlContent);
                // This is a deferred query. It is enumerated once for the count below and again by
                // the loop.
                var fileElements = xmlDoc.Descendants("file");
                LogMessage?.Invoke(this, $"Найдено элементов <file>: {fileElements.Count()}");
                
                int processed = 0;
                int skipped = 0;
                
                foreach (var element in fileElements)
                {
                    processed++;
                    
                    // Поддерживаем оба формата: path/checksum (новый) и name/crc32 (старый)
                    string filePath = element.Attribute("path")?.Value 
                        ?? element.Attribute("name")?.Value 
                        ?? string.Empty;
                    
                    // Attribute precedence is path before name, and checksum before crc32 before
                    // crc. A missing attribute falls through to the next one; if none is present,
                    // the value is an empty string.
                    string checksum = element.Attribute("checksum")?.Value 
                        ?? element.Attribute("crc32")?.Value 
                        ?? element.Attribute("crc")?.Value
                        ?? string.Empty;

                    if (string.IsNullOrEmpty(filePath))
                    {
                        LogMessage?.Invoke(this, $"Пропущен файл #{processed}: пустой путь");
                        skipped++;
                        continue;
                    }
                    
                    if (string.IsNullOrEmpty(checksum))
                    {
                        LogMessage?.Invoke(this, $"Пропущен файл {filePath}: нет checksum");
                        skipped++;
                        continue;
                    }

                    // Нормализуем путь (заменяем \ на /)
                    var normalizedPath = filePath.Replace('\\', '/');

                    // Определяем тип хэша по формату checksum
                    var fileInfo = new GameFileInfo
                    {
                        FileName = normalizedPath,
                        Size = -1 // Размер определим при загрузке
                    };

                    // Определяем тип хэша
                    if (uint.TryParse(checksum, out var crcValue))
                    {
                        // A checksum made only of decimal digits that fits in 32 bits is read as a
                        // decimal CRC and rewritten as eight uppercase hex digits. For example,
                        // 305419896 becomes 12345678 and 255 becomes 000000FF.
                        fileInfo.Crc32 = crcValue.ToString("X8");
                    }
                    else if (checksum.Length == 16)
                    {
                        // A 16-character value that failed the decimal parse is stored as an
                        // xxHash64 hex string. A 16-digit number always exceeds uint, so it also
                        // lands here.
                        fileInfo.XxHash64 = checksum.ToUpperInvariant();
                    }
                    else if (checksum.Length == 8) // 8 символов - CRC32 в HEX без 0x
                    {
                        // An 8-character value is stored as CRC32 hex. The final else stores every
                        // other length as CRC32 as well.
                        fileInfo.Crc32 = checksum.ToUpperInvariant();
                    }
                    else
                    {
                        // Если не удалось определить, пробуем как CRC32
                        fileInfo.Crc32 = checksum.ToUpperInvariant();
                    }

                    // Проверяем, что хэш определился
                    var expectedHash = fileInfo.GetExpectedHash();
                    // Entries for which GetExpectedHash returns null are left out of the list.
                    if (expectedHash == null)
                    {
                        LogMessage?.Invoke(this, $"Пропущен файл {filePath}: не удалось определить формат хэша '{checksum}'");
                        skipped++;
                        continue;
                    }

                    fileList.Add(fileInfo);
                    
                    // Логируем первые несколько файлов
                    if (processed <= 5)
                    {
                        // processed counts every element, skipped ones included. So this logs only
                        // those among the first five elements seen that were added, not the first
                        // five entries added.
                        LogMessage?.Invoke(this, $"Файл #{processed}: {normalizedPath} ({fileInfo.HashType}: {expectedHash})");
                    }
                }
                
                LogMessage?.Invoke(this, $"Парсинг завершен: обработано {processed}, добавлено {fileList.Count}, пропущено {skipped}");
            }
            catch (Exception ex)
            {
                // A parse failure is logged but not rethrown, so the caller gets the list as built
                // so far rather than an exception.
                LogMessage?.Invoke(this, $"Ошибка парсинга XML: {ex.GetType().Name}: {ex.Message}");
                LogMessage?.Invoke(this, $"Стек вызовов: {ex.StackTrace}");
            }

            return fileList;
        }

        /// <summary>
        /// Параллельно обновляет информацию о локальных файлах
        /// </summary>
        private async Task UpdateLocalFileInfoAsync(List<GameFileInfo> files, CancellationToken cancellationToken)
        {
            // Runs the blocking Parallel.ForEach on the thread pool so the awaiting caller is not
            // blocked, with up to one worker per processor. Cancellation stops the loop and
            // surfaces as OperationCanceledException.
            await Task.Run(() =>
            {
                Parallel.ForEach(files, new ParallelOptions
                {
                    CancellationToken = cancellationToken,
                    MaxDegreeOfParallelism = Environment.ProcessorCount
                }, file =>
                {
                    file.UpdateLocalInfo(_config.GameDirectory);
                });
            }, cancellationToken);
        }

        /// <summary>
        /// Проверяет хэши файлов с многопоточностью
        /// </summary>
        private async Task CheckFileHashesAsync(List<GameFileInfo> files, CancellationToken cancellationToken, int initialFilesToReplaceCount = 0)
        {
            // Hashes each existing file, with at most MaxConcurrentHashChecks computations at
            // once, and stores the result in LocalHash. The tasks start when Task.WhenAll
            // enumerates the Select, and each one waits on the semaphore before hashing.
            var filesToCheck = files.Where(f => f.Exists).ToList();
            // Shared by all tasks and changed only through Interlocked, so concurrent completions
            // get distinct counts.
            int processedCount = 0;
            int filesToReplaceCount = initialFilesToReplaceCount;

            LogMessage?.Invoke(this, $"Проверка хэшей {filesToCheck.Count} файлов...");

            var tasks = filesToCheck.Select(async file =>
            {
                // Проверяем, не отменена ли операция
                if (_disposed)
                {
                    // Once the object is disposed, the task ends without hashing.
                    return;
                }

                try
                {
                    // An OperationCanceledException from this wait is not caught here. It faults
                    // the task, and Task.WhenAll rethrows it.
                    await _hashSemaphore.WaitAsync(cancellationToken);
                }
                catch (ObjectDisposedException)
                {
                    // If the semaphore is disposed while waiting, the task ends quietly. It never
                    // reaches the release in finally, because the wait sits outside that try.
                    return;
                }

                try
                {
                    var localPath = file.GetLocalPath(_config.GameDirectory);
                    // Written directly onto the shared entry, so NeedsUpdate below sees the
                    // freshly computed hash.
                    file.LocalHash = await FastHashEngine.ComputeHashAsync(localPath, file.HashType, cancellationToken);

                    var currentCount = Interlocked.Increment(ref processedCount);
                    // Progress is relative to the files being hashed; for example, 30 of 120 gives
                    // 25%. Files whose hashing throws are not counted, so the percentage can stop
                    // short of 100.
                    var progressPercent = filesToCheck.Count > 0 ? (double)currentCount / filesToCheck.Count * 100 : 0;

                    // Если файл нужно обновить, увеличиваем счетчик файлов для замены и отправляем событие
                    if (file.NeedsUpdate())
                    {
                        int newFilesToReplaceCount = Interlocked.Increment(ref filesToReplaceCount);
                        FilesToReplaceCountChanged?.Invoke(this, newFilesToReplaceCount);
                    }

                    StatusWithProgressChanged?.Invoke(this, new StatusWithProgressEventArgs
                    {
                        Status = Localization.Get("CheckingFiles"),
                        ProcessedFiles = currentCount,
                        TotalFiles = filesToCheck.Count
                    });
                    ProgressChanged?.Invoke(this, new ProgressEventArgs
                    {
                        ProgressPercentage = progressPercent,
                        ProcessedFiles = currentCount,
                        TotalFiles = filesToCheck.Count
                    });
                }
                catch (Exception)
                {
                    // Игнорируем ошибки хэширования для отдельных файлов
                }
                finally
                {
                    // Only a task that acquired a permit reaches this point. The release is
                    // skipped once the object is disposed.
                    try
                    {
                        if (!_disposed)
                        {
                            _hashSemaphore.Release();
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // Семафор уже закрыт, игнорируем
                    }
                }
            });

            // Waits for every task, then rethrows the first failure, such as cancellation.
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Параллельно загружает файлы
        /// </summary>
        private async Task DownloadFilesAsync(List<GameFileInfo> filesToDownload, CheckResult result, CancellationToken cancellationToken)
        {
            // Downloads every listed file, with at most MaxConcurrentDownloads running at once.
            // Each running download also claims a numbered slot, so listeners can show one
            // progress row per slot. The byte, file and speed totals are shared across tasks.
            long downloadedBytes = 0;
            int processedFiles = 0;
            // Speed is measured from the start of this phase, so it is an average over the whole
            // batch rather than the current rate.
            var stopwatch = Stopwatch.StartNew();

            // Отслеживание занятых слотов потоков (0 = свободен, 1 = занят)
            var threadSlots = new int[_config.MaxConcurrentDownloads];
            // Guards threadSlots. Both claiming and freeing a slot happen under this lock.
            var slotLock = new object();

            var tasks = filesToDownload.Select(async file =>
            {
                // Проверяем, не был ли освобожден семафор
                if (_disposed)
                {
                    return;
                }

                try
                {
                    // Cancellation while waiting is not caught here. It propagates through
                    // Task.WhenAll.
                    await _downloadSemaphore.WaitAsync(cancellationToken);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                // Stays -1 if no slot is free, and listeners then receive ThreadId -1.
                int slotId = -1;
                try
                {
                    // Находим свободный слот потока
                    lock (slotLock)
                    {
                        // The first free index wins. The array has as many slots as the semaphore
                        // has permits, and each slot is freed before its permit is returned, so a
                        // task past the semaphore normally finds one.
                        for (int i = 0; i < threadSlots.Length; i++)
                        {
                            if (threadSlots[i] == 0)
                            {
                                threadSlots[i] = 1;
                                slotId = i;
                                break;
                            }
                        }
                    }

                    // Отправляем событие начала загрузки файла
                    ThreadProgressChanged?.Invoke(this, new ThreadProgressEventArgs
                    {
                        ThreadId = slotId,
                        FileName = file.FileName,
                        CurrentBytes = 0,
                        TotalBytes = 0,
                        IsActive = true
                    });

                    // The callback runs once with zero bytes and then after each buffered write.
                    // It carries the slot id, so the listener updates the matching row.
                    var downloadResult = await DownloadFileAsync(file, cancellationToken,
                        (current, total) =>
                        {
                            // Отправляем событие прогресса для этого потока
                            ThreadProgressChanged?.Invoke(this, new ThreadProgressEventArgs
                            {
                                ThreadId = slotId,
                                FileName = file.FileName,
                                CurrentBytes = current,
                                TotalBytes = total,
                                IsActive = true
                            });
                        });

                    // Counted whether or not the download succeeded, so the percentage reaches
                    // 100% even when some files fail.
                    var currentCount = Interlocked.Increment(ref processedFiles);
                    var progressPercent = filesToDownload.Count > 0 ? (double)currentCount / filesToDownload.Count * 100 : 0;

                    if (downloadResult.Success)
                    {
                        // Interlocked.Add returns the new running total, which feeds both the MB
                        // figure and the speed. For example, 50 MiB after 10,000 ms gives 5.0
                        // MB/s.
                        var newDownloadedBytes = Interlocked.Add(ref downloadedBytes, downloadResult.FileSize);
                        // At zero elapsed milliseconds the speed is reported as 0 instead of
                        // dividing by zero time.
                        var speedMBps = stopwatch.ElapsedMilliseconds > 0
                            ? (newDownloadedBytes / 1024.0 / 1024.0) / (stopwatch.ElapsedMilliseconds / 1000.0)
                            : 0;

                        StatusWithProgressChanged?.Invoke(this, new StatusWithProgressEventArgs
                        {
                            Status = Localization.Get("DownloadingFiles"),
                            ProcessedFiles = currentCount,
                            TotalFiles = filesToDownload.Count
                        });
                        ProgressChanged?.Invoke(this, new ProgressEventArgs
                        {
                            ProgressPercentage = progressPercent,
                            ProcessedFiles = currentCount,
                            TotalFiles = filesToDownload.Count,
                            DownloadedMB = newDownloadedBytes / 1024.0 / 1024.0,
                            SpeedMBps = speedMBps
                        });
                    }
                    else
                    {
                        // Обрабатываем ошибку загрузки файла
                        StatusWithProgressChanged?.Invoke(this, new StatusWithProgressEventArgs
                        {
                            Status = Localization.Get("DownloadingFiles"),
                            ProcessedFiles = currentCount,
                            TotalFiles = filesToDownload.Count
                        });
                        // A failed file still advances the count. It reports speed 0 and leaves
                        // the byte total unchanged.
                        ProgressChanged?.Invoke(this, new ProgressEventArgs
                        {
                            ProgressPercentage = progressPercent,
                            ProcessedFiles = currentCount,
                            TotalFiles = filesToDownload.Count,
                            DownloadedMB = downloadedBytes / 1024.0 / 1024.0,
                            SpeedMBps = 0
                        });
                    }

                    // Marks the slot idle for listeners. The array entry itself is cleared in
                    // finally.
                    ThreadProgressChanged?.Invoke(this, new ThreadProgressEventArgs
                    {
                        ThreadId = slotId,
                        FileName = "",
                        CurrentBytes = 0,
                        TotalBytes = 0,
                        IsActive = false
                    });
                }
                catch (Exception)
                {
                    // Обрабатываем ошибку загрузки файла
                    var currentCount = Interlocked.Increment(ref processedFiles);
                    // Any exception from the slot search, a handler or the download is absorbed
                    // here, cancellation included. The file is counted as processed and the
                    // exception is not rethrown.
                    var progressPercent = filesToDownload.Count > 0 ? (double)currentCount / filesToDownload.Count * 100 : 0;

                    StatusWithProgressChanged?.Invoke(this, new StatusWithProgressEventArgs
                    {
                        Status = Localization.Get("DownloadingFiles"),
                        ProcessedFiles = currentCount,
                        TotalFiles = filesToDownload.Count
                    });
                    ProgressChanged?.Invoke(this, new ProgressEventArgs
                    {
                        ProgressPercentage = progressPercent,
                        ProcessedFiles = currentCount,
                        TotalFiles = filesToDownload.Count,
                        DownloadedMB = downloadedBytes / 1024.0 / 1024.0,
                        SpeedMBps = 0
                    });

                    // Only a task that claimed a slot announces it as idle.
                    if (slotId >= 0)
                    {
                        ThreadProgressChanged?.Invoke(this, new ThreadProgressEventArgs
                        {
                            ThreadId = slotId,
                            FileName = "",
                            CurrentBytes = 0,
                            TotalBytes = 0,
                            IsActive = false
                        });
                    }
                }
                finally
                {
                    // Освобождаем слот потока
                    if (slotId >= 0)
                    {
                        // Freed before the semaphore permit, so the next task to enter finds this
                        // slot free.
                        lock (slotLock)
                        {
                            threadSlots[slotId] = 0;
                        }
                    }

                    try
                    {
                        if (!_disposed)
                        {
                            _downloadSemaphore.Release();
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // Семафор уже закрыт, игнорируем
                    }
                }
            });

            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Загружает один файл
        /// </summary>
        private async Task<DownloadResult> DownloadFileAsync(GameFileInfo file, CancellationToken cancellationToken, Action<long, long> progressCallback = null)
        {
            // Tries up to HttpRetryCount times. A non-success status moves to the next attempt at
            // once, while an exception waits HttpRetryDelayMs first, except after the last
            // attempt. A retry count of zero or less makes no attempt and returns the failure
            // result.
            var localPath = file.GetLocalPath(_config.GameDirectory);
            var url = file.GetDownloadUrl(_config.FileDownloadBaseUrl);

            for (int attempt = 1; attempt <= _config.HttpRetryCount; attempt++)
            {
                try
                {
                    // Создаем папку если нужно
                    var directory = Path.GetDirectoryName(localPath);
                    // The target directory is created on any attempt that finds it absent.
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // ResponseHeadersRead returns as soon as headers arrive, so the body is
                    // streamed to disk in 8 KB pieces rather than buffered whole.
                    using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    if (!response.IsSuccessStatusCode)
                    {
                        continue;
                    }

                    // Получаем общий размер файла
                    var totalBytes = response.Content.Headers.ContentLength ?? 0;
                    // totalBytes is 0 when the server sends no Content-Length, and the callback
                    // then receives 0 as its total.
                    var downloadedBytes = 0L;

                    using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                    // FileMode.Create truncates any existing copy, so each attempt writes the file
                    // from the start.
                    using var fileStream = new FileStream(localPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, FileShare.None, 8192, true);

                    var buffer = new byte[8192];
                    var bytesRead = 0;

                    // Отправляем начальное событие прогресса
                    progressCallback?.Invoke(0, totalBytes);

                    while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                        downloadedBytes += bytesRead;

                        // Отправляем событие прогресса
                        progressCallback?.Invoke(downloadedBytes, totalBytes);
                    }

                    await fileStream.FlushAsync(cancellationToken);
                    var fileInfo = new FileInfo(localPath);
                    // The reported size is the length on disk after flushing, not the
                    // Content-Length.
                    return new DownloadResult { Success = true, FileSize = fileInfo.Length };
                }
                catch (Exception)
                {
                    // After the last attempt no delay is taken; the loop ends and the failure
                    // result is returned. The delay honors cancellation, and a cancelled delay
                    // throws out of the method from inside this catch.
                    if (attempt < _config.HttpRetryCount)
                    {
                        await Task.Delay(_config.HttpRetryDelayMs, cancellationToken);
                    }
                }
            }

            return new DownloadResult
            {
                Success = false,
                ErrorMessage = $"Не удалось загрузить файл после {_config.HttpRetryCount} попыток"
            };
        }

        /// <summary>
        /// Обрабатывает обновление лаунчера
        /// </summary>
        private async Task HandleLauncherUpdateAsync(GameFileInfo launcherFile, CancellationToken cancellationToken)
        {
            // Downloads the new launcher next to the current one as <name>.new and writes
            // update_launcher.bat. Both paths are relative to the process's current directory, not
            // GameDirectory. Nothing here starts the script, and every exception is swallowed.
            try
            {
                StatusChanged?.Invoke(this, Localization.Get("LauncherUpdate"));

                // Names containing any UnsafeScriptChars character are refused, because the name
                // is pasted into quoted batch commands.
                if (launcherFile.FileName.IndexOfAny(UnsafeScriptChars) >= 0)
                {
                    LogMessage?.Invoke(this, $"❌ Недопустимое имя файла лаунчера: {launcherFile.FileName}");
                    return;
                }

                // Загружаем новый лаунчер во временный файл
                var tempLauncherPath = launcherFile.FileName + ".new";
                // Built here rather than through GetDownloadUrl. Trailing slashes on the base are
                // trimmed and backslashes become forward slashes, so a base ending in '/' and the
                // name bin\Launcher.exe join as base/bin/Launcher.exe with a single slash.
                var url = _config.FileDownloadBaseUrl.TrimEnd('/') + "/" + launcherFile.FileName.Replace('\\', '/');

                var downloadResult = await DownloadLauncherFileAsync(url, tempLauncherPath, cancellationToken);

                // On a failed download nothing is written and no status is raised, so the old
                // launcher stays in place.
                if (downloadResult.Success)
                {
                    // Создаем скрипт для обновления и перезапуска
                    var updateScript = CreateUpdateScript(launcherFile.FileName, tempLauncherPath);

                    // Сохраняем скрипт
                    System.IO.File.WriteAllText("update_launcher.bat", updateScript);

                    StatusChanged?.Invoke(this, Localization.Get("UpdateReady"));
                }
            }
            catch (Exception)
            {
                // Игнорируем ошибки обновления лаунчера
            }
        }

        /// <summary>
        /// Специальный метод загрузки лаунчера с расширенным логированием
        /// </summary>
        private async Task<DownloadResult> DownloadLauncherFileAsync(string url, string localPath, CancellationToken cancellationToken)
        {
            // The same retry rules as DownloadFileAsync, with a log line for each step and no
            // progress callback.
            for (int attempt = 1; attempt <= _config.HttpRetryCount; attempt++)
            {
                try
                {
                    LogMessage?.Invoke(this, $"🔄 Попытка {attempt}/{_config.HttpRetryCount} загрузки лаунчера");
                    LogMessage?.Invoke(this, $"📥 URL: {url}");
                    LogMessage?.Invoke(this, $"💾 Сохранение в: {localPath}");

                    // Создаем папку если нужно
                    var directory = Path.GetDirectoryName(localPath);
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

                    LogMessage?.Invoke(this, $"📊 HTTP статус: {response.StatusCode}");

                    if (!response.IsSuccessStatusCode)
                    {
                        LogMessage?.Invoke(this, $"❌ Ошибка HTTP: {response.StatusCode} - {response.ReasonPhrase}");
                        continue;
                    }

                    // Получаем общий размер файла
                    var totalBytes = response.Content.Headers.ContentLength ?? 0;
                    var downloadedBytes = 0L;

                    LogMessage?.Invoke(this, $"📦 Размер файла: {totalBytes} байт");

                    using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                    using var fileStream = new FileStream(localPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, FileShare.None, 8192, true);

                    var buffer = new byte[8192];
                    var bytesRead = 0;

                    while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                        downloadedBytes += bytesRead;

                        // Логируем каждые 1МБ загруженных данных
                        if (downloadedBytes % (1024 * 1024) == 0)
                        {
                            // Logged only when the running total lands exactly on a multiple of 1
                            // MiB, for example after 128 full 8192-byte reads. Reads shorter than
                            // the buffer can move the total off those multiples.
                            LogMessage?.Invoke(this, $"📈 Загружено: {downloadedBytes / (1024 * 1024)} MB");
                        }
                    }

                    await fileStream.FlushAsync(cancellationToken);
                    var fileInfo = new FileInfo(localPath);
                    LogMessage?.Invoke(this, $"✅ Лаунчер загружен успешно: {fileInfo.Length} байт");

                    return new DownloadResult { Success = true, FileSize = fileInfo.Length };
                }
                catch (Exception ex)
                {
                    LogMessage?.Invoke(this, $"❌ Ошибка загрузки лаунчера (попытка {attempt}): {ex.Message}");

                    if (attempt < _config.HttpRetryCount)
                    {
                        LogMessage?.Invoke(this, $"⏳ Ожидание {_config.HttpRetryDelayMs}мс перед повторной попыткой...");
                        await Task.Delay(_config.HttpRetryDelayMs, cancellationToken);
                    }
                }
            }

            var errorMsg = $"Не удалось загрузить лаунчер после {_config.HttpRetryCount} попыток";
            LogMessage?.Invoke(this, $"❌ {errorMsg}");
            return new DownloadResult
            {
                Success = false,
                ErrorMessage = errorMsg
            };
        }

        /// <summary>
        /// Создает скрипт для обновления лаунчера
        /// </summary>
        private string CreateUpdateScript(string currentLauncher, string newLauncher)
        {
            // The script waits 2 s, force-kills any process with the launcher's file name, waits 1
            // s, and moves the .new file over the old one. It then starts the launcher with
            // --continue-check if the target file exists, or pauses with an error otherwise.
            // Finally, it deletes itself through %~f0, its own full path. Doubled quotes in the
            // verbatim string become single quotes in the script.
            return $@"@echo off
echo Обновление лаунчера...
timeout /t 2 /nobreak >nul
taskkill /f /im ""{Path.GetFileName(currentLauncher)}"" >nul 2>&1
timeout /t 1 /nobreak >nul
move ""{newLauncher}"" ""{currentLauncher}""
if exist ""{currentLauncher}"" (
    echo Обновление завершено успешно
    start """" ""{currentLauncher}"" --continue-check
) else (
    echo Ошибка обновления
    pause
)
del ""%~f0""";
        }

        public void Dispose()
        {
            // SuppressFinalize is called because all cleanup happens in Dispose(true).
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Runs once: the flag is set at the end, so a second call does nothing. Each resource
            // is disposed in its own try, so one failure does not stop the rest.
            if (!_disposed && disposing)
            {
                try
                {
                    // Освобождаем ресурсы в обратном порядке создания
                    _httpClient?.Dispose();
                }
                catch (Exception)
                {
                    // Игнорируем ошибки при освобождении HTTP клиента
                }

                try
                {
                    _downloadSemaphore?.Dispose();
                }
                catch (Exception)
                {
                    // Игнорируем ошибки при освобождении семафора загрузки
                }

                try
                {
                    _hashSemaphore?.Dispose();
                }
                catch (Exception)
                {
                    // Игнорируем ошибки при освобождении семафора хэширования
                }

                _disposed = true;
            }
        }
    }
}
