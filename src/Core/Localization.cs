/*
 * Supplies UI strings in Russian and English from two in-memory tables, which the static
 * constructor builds once, with Russian as the starting language. Get looks a key up in the
 * current language, falls back to the Russian table, and finally returns the key wrapped in
 * brackets. It formats placeholders only when arguments are passed. SetLanguage and ToggleLanguage
 * switch the current language and raise LanguageChanged so listeners can refresh their text. The
 * choice is not persisted, so each process starts in Russian.
 */
using System;
using System.Collections.Generic;

namespace FastLauncher.Core
{
    public static class Localization
    {
        /// <summary>
        /// The outer key is a language code, either "ru" or "en". The inner dictionary maps a
        /// string key to its text. It is filled only by InitializeTranslations.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> _translations;
        /// <summary>
        /// Russian is also the fallback table in Get and the target ToggleLanguage picks for any
        /// non-Russian language.
        /// </summary>
        private static string _currentLanguage = "ru";

        static Localization()
        {
            _translations = new Dictionary<string, Dictionary<string, string>>();
            // Runs once, before any member of the class is first used, so Get never sees empty
            // tables.
            InitializeTranslations();
        }

        private static void InitializeTranslations()
        {
            
            // Indexer-style initializers assign entries one at a time, so a repeated key
            // overwrites the earlier text instead of throwing as Add would. Entries containing {0}
            // or {1} expect that many arguments in Get.
            _translations["ru"] = new Dictionary<string, string>
            {
                
                ["QuickCheck"] = "Быстрая проверка",
                ["FullCheck"] = "Полная проверка",
                ["StartGame"] = "⚡ НАЧАТЬ ИГРУ",
                ["Cancel"] = "Отменить",
                
                
                ["Ready"] = "Готов к проверке",
                ["Preparing"] = "Подготовка...",
                ["CheckingFiles"] = "Проверка файлов",
                ["DownloadingFiles"] = "Загрузка файлов",
                ["DownloadStarted"] = "Загрузка началась!",
                ["AnalyzingFiles"] = "Анализ файлов...",
                ["CheckComplete"] = "Проверка закончена",
                ["FilesUpdated"] = "Файлы обновлены",
                ["LoadingFileList"] = "Загрузка списка файлов...",
                ["AnalyzingLocalFiles"] = "Анализ локальных файлов...",
                ["OperationCanceled"] = "Операция отменена",
                ["CheckError"] = "Ошибка при проверке файлов",
                ["LauncherUpdate"] = "Обновление лаунчера",
                ["UpdateReady"] = "Обновление готово - требуется перезапуск",
                ["FilesToReplace"] = "Составляю список файлов для замены: {0}",
                ["CheckingProgress"] = "Проверка хешей файлов {0}/{1}",
                ["DownloadProgress"] = "Загрузка файлов {0}/{1}",
                ["Speed"] = "Скорость:",
                ["Traffic"] = "Трафик:",
                ["Waiting"] = "Ожидание...",
                
                
                ["GameNotFound"] = "Исполняемый файл игры не найден. Выполните проверку файлов.",
                ["GameNotFoundTitle"] = "Файл игры не найден",
                
                
                ["LaunchError"] = "Не удалось запустить игру: {0}",
                ["CheckError"] = "Ошибка при проверке: {0}",
                ["GeneralError"] = "Произошла ошибка: {0}",
                ["ConfirmClose"] = "Операция выполняется. Вы уверены, что хотите закрыть лаунчер?",
                ["Confirmation"] = "Подтверждение",
                ["Error"] = "Ошибка",
                ["Warning"] = "Предупреждение",
                
                
                ["Forum"] = "📋 Форум",
                ["Telegram"] = "📱 TELEGRAM",
                ["Cabinet"] = "👤 Личный Кабинет",
                ["LinkError"] = "Не удалось открыть ссылку: {0}",
                
                
                ["LanguageTooltip"] = "Сменить язык"
            };

            
            // If a key is missing here, Get looks it up in the Russian table instead.
            _translations["en"] = new Dictionary<string, string>
            {
                
                ["QuickCheck"] = "Quick Check",
                ["FullCheck"] = "Full Check",
                ["StartGame"] = "⚡ START GAME",
                ["Cancel"] = "Cancel",
                
                
                ["Ready"] = "Ready to check",
                ["Preparing"] = "Preparing...",
                ["CheckingFiles"] = "Checking files",
                ["DownloadingFiles"] = "Downloading files",
                ["DownloadStarted"] = "Download started!",
                ["AnalyzingFiles"] = "Analyzing files...",
                ["CheckComplete"] = "Check completed",
                ["FilesUpdated"] = "Files updated",
                ["LoadingFileList"] = "Loading file list...",
                ["AnalyzingLocalFiles"] = "Analyzing local files...",
                ["OperationCanceled"] = "Operation canceled",
                ["CheckError"] = "File check error",
                ["LauncherUpdate"] = "Launcher update",
                ["UpdateReady"] = "Update ready - restart required",
                ["FilesToReplace"] = "Building replacement list: {0}",
                ["CheckingProgress"] = "Checking file hashes {0}/{1}",
                ["DownloadProgress"] = "Downloading files {0}/{1}",
                ["Speed"] = "Speed:",
                ["Traffic"] = "Traffic:",
                ["Waiting"] = "Waiting...",
                
                
                ["GameNotFound"] = "Game executable not found. Please check files.",
                ["GameNotFoundTitle"] = "Game file not found",
                
                
                ["LaunchError"] = "Failed to launch game: {0}",
                ["CheckError"] = "Check error: {0}",
                ["GeneralError"] = "An error occurred: {0}",
                ["ConfirmClose"] = "Operation in progress. Are you sure you want to close the launcher?",
                ["Confirmation"] = "Confirmation",
                ["Error"] = "Error",
                ["Warning"] = "Warning",
                
                
                ["Forum"] = "📋 Forum",
                ["Telegram"] = "📱 TELEGRAM",
                ["Cabinet"] = "👤 Personal Cabinet",
                ["LinkError"] = "Failed to open link: {0}",
                
                
                ["LanguageTooltip"] = "Change Language"
            };

            // Matches the field initializer, so the language is Russian once the tables exist.
            _currentLanguage = "ru";
        }

        public static string CurrentLanguage => _currentLanguage;

        
        /// <summary>
        /// With English selected, Get("CheckingProgress", 3, 10) gives "Checking file hashes 3/10"
        /// and Get("Nope") gives "[Nope]". Too few arguments for the placeholders make
        /// string.Format throw FormatException, while extra arguments are ignored. With no
        /// arguments, placeholder text such as {0} is returned literally.
        /// </summary>
        public static string Get(string key, params object[] args)
        {
            if (_translations.ContainsKey(_currentLanguage) && _translations[_currentLanguage].ContainsKey(key))
            {
                var text = _translations[_currentLanguage][key];
                return args.Length > 0 ? string.Format(text, args) : text;
            }
            
            
            // Skipped when the current language is already Russian, because that table was just
            // checked.
            if (_currentLanguage != "ru" && _translations.ContainsKey("ru") && _translations["ru"].ContainsKey(key))
            {
                var text = _translations["ru"][key];
                return args.Length > 0 ? string.Format(text, args) : text;
            }
            
            // The bracketed key makes a missing translation visible in the UI instead of throwing.
            return $"[{key}]";
        }

        
        /// <summary>
        /// Unknown codes are ignored silently, and re-selecting the current language raises no
        /// event, so handlers run only on a real change.
        /// </summary>
        public static void SetLanguage(string language)
        {
            if (_translations.ContainsKey(language))
            {
                if (_currentLanguage != language)
                {
                    _currentLanguage = language;
                    // The sender is null because the class is static. Handlers receive the new
                    // language code as the event argument, and they run synchronously on the
                    // caller's thread.
                    LanguageChanged?.Invoke(null!, language);
                }
            }
        }

        
        public static void ToggleLanguage()
        {
            // Any language other than Russian switches to Russian, so with the two tables this
            // alternates between "ru" and "en".
            var newLanguage = _currentLanguage == "ru" ? "en" : "ru";
            SetLanguage(newLanguage);
        }

        public static event EventHandler<string>? LanguageChanged;
    }
}
