/*
 * Keeps the app to a single instance and routes every unhandled exception to AppTrace. The first
 * launch takes a named mutex, builds the service provider, shows the main window and starts a
 * thread that waits on a named event. A later launch finds the mutex held, sets that event and
 * exits, so the first instance brings its window back from the tray.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using System;
using System.Threading;
using System.Threading.Tasks;
using H.NotifyIcon;

namespace XtremLight
{
    public partial class App : Application
    {
        private const string MutexName = "Local\\XtremLight.SingleInstance";
        private const string EventName = "Local\\XtremLight.Show";
        private Mutex _mutex;
        /// <summary>
        /// Created in the field initializer so every instance opens the same named event;
        /// auto-reset means each Set releases one waiting call.
        /// </summary>
        private readonly EventWaitHandle _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);

        public App()
        {
            AppTrace.Step("App constructeur");
            AppDomain.CurrentDomain.UnhandledException += (_, args) => AppTrace.Step("AppDomain " + args.ExceptionObject);
            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                AppTrace.Step("Tâche non observée " + args.Exception);
                args.SetObserved();
            };
            this.InitializeComponent();
            AppTrace.Step("App XAML prêt");
            UnhandledException += (_, args) =>
            {
                AppTrace.Step("Exception WinUI " + args.Exception);
                try
                {
                    // Services stays null until OnLaunched assigns it, hence the null-conditional
                    // calls.
                    Services?.GetService<ILogger<App>>()?.LogError(args.Exception, "Exception non gérée.");
                }
                catch (Exception e)
                {
                    AppTrace.Step("Journal WinUI impossible " + e.Message);
                }
                // Marking it handled keeps the app running once the error is logged.
                args.Handled = true;
            };
        }

        public static IServiceProvider Services { get; private set; }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            AppTrace.Step("OnLaunched");
            _mutex = new Mutex(false, MutexName);
            try
            {
                // A zero timeout tests ownership without blocking.
                if (!_mutex.WaitOne(0))
                {
                    AppTrace.Step("Autre instance déjà ouverte, arrêt");
                    _showEvent.Set();
                    Environment.Exit(0);
                    return;
                }
            }
            catch (AbandonedMutexException)
            {
                // The wait still grants ownership when it throws this, so startup proceeds as the
                // sole instance.
                AppTrace.Step("Mutex abandonné, on continue");
            }

            AppTrace.Step("Services");
            Services = AppHost.Build();
            AppTrace.Step("Fenêtre");
            var window = Services.GetRequiredService<MainWindow>();
            AppTrace.Step("Activate");
            window.Activate();

            // Captured on the UI thread because the listener thread cannot touch the window
            // directly.
            var queue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
            new Thread(() =>
            {
                while (_showEvent.WaitOne())
                {
                    queue.TryEnqueue(window.ShowFromTray);
                }
            }) { IsBackground = true, Name = "XtremLight.Show" }.Start();
        } 
    }
}
