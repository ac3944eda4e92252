using System;
using System.Windows;

namespace FastLauncher
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Обработка запуска приложения
        /// </summary>
        /// <param name="e">События запуска</param>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Глобальная обработка исключений в приложении
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            // Exceptions thrown on the UI dispatcher land here first; marking them handled keeps
            // the window alive instead of letting WPF tear the process down.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            
            // Handlers are attached before base.OnStartup so that exceptions raised while the
            // StartupUri window is being built are also caught.
            base.OnStartup(e);
        }
        
        /// <summary>
        /// Обработчик необработанных исключений в домене приложения
        /// </summary>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var exception = e.ExceptionObject as Exception;
            // ExceptionObject is typed as object and may not be an Exception, in which case the
            // cast yields null and LogException returns without showing anything.
            LogException(exception, "Необработанное исключение");
        }
        
        /// <summary>
        /// Обработчик необработанных исключений в диспетчере UI
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogException(e.Exception, "Исключение в UI потоке");
            // Setting Handled means the faulting UI action is abandoned but the application keeps
            // running in whatever state it reached.
            e.Handled = true; // Предотвращаем закрытие приложения
        }
        
        /// <summary>
        /// Логирование исключений
        /// </summary>
        private void LogException(Exception? exception, string context)
        {
            // Null input shows nothing, which covers non-Exception objects from the domain-level
            // handler.
            if (exception == null) return;
            
            // Показываем пользователю дружественное сообщение об ошибке
            MessageBox.Show(
                $"Произошла ошибка: {exception.Message}\n\nПриложение продолжит работу.",
                "Fast Launcher - Ошибка",
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );
        }
    }
}
