/*
 * Keeps a single launcher running per machine session. A named mutex detects an earlier instance;
 * a later launch sets a named auto-reset event and exits. The first instance runs a background
 * thread that waits on that event and, on the UI thread, tells the main window about each later
 * launch. After that setup, the main window opens either normally or in background mode, depending
 * on the command-line flags.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;

namespace ObreRia
{
    public partial class App : Application
    {
        private const string SingleInstanceMutexName = "ObreRia_SingleInstance_Mutex";
        private const string SecondInstanceSignalName = "ObreRia_SecondInstance_Signal";
        private Mutex? _singleInstanceMutex;
        private EventWaitHandle? _secondInstanceSignal;
        private Thread? _secondInstanceListenerThread;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Singleton: второй экземпляр должен поднять уже запущенный лаунчер и завершить себя.
            _singleInstanceMutex = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out var createdNew);
            // createdNew is false when another process already owns the mutex name, so this
            // process only signals and quits without creating any UI.
            if (!createdNew)
            {
                try
                {
                    // If the first instance has not yet created the event, OpenExisting throws,
                    // and the empty catch lets this process exit without signalling.
                    using var h = EventWaitHandle.OpenExisting(SecondInstanceSignalName);
                    h.Set();
                }
                catch
                {
                    // Если по какой-то причине сигнал не удалось поднять — просто закрываемся.
                }

                Shutdown();
                return;
            }

            // Auto-reset: each Set wakes one WaitOne and clears the event, so the listener handles
            // one wake-up per signal it observes.
            _secondInstanceSignal = new EventWaitHandle(false, EventResetMode.AutoReset, SecondInstanceSignalName);
            // As a background thread, the listener does not keep the process alive once the UI
            // shuts down.
            _secondInstanceListenerThread = new Thread(SecondInstanceListener)
            {
                IsBackground = true,
                Name = "ObreRia.SecondInstanceListener"
            };
            _secondInstanceListenerThread.Start();

            // С --background/--autostart стартуем в фоне, иначе — в стандартном UI.
            base.OnStartup(e);
            // Either flag, matched case-insensitively, starts in background mode; for example
            // "--AUTOSTART" counts.
            var mainWindow = new MainWindow(startInBackground: e.Args != null && e.Args.Any(a =>
                string.Equals(a, "--background", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a, "--autostart", StringComparison.OrdinalIgnoreCase)));
            MainWindow = mainWindow;
            mainWindow.Show();
        }

        private void SecondInstanceListener()
        {
            if (_secondInstanceSignal == null)
                return;

            while (true)
            {
                try
                {
                    // Blocks indefinitely; any exception from the wait or the dispatch ends the
                    // loop and with it the thread.
                    _secondInstanceSignal.WaitOne();
                    // Invoke runs the callback on the UI thread, because WPF windows may only be
                    // touched from the thread that owns them.
                    Dispatcher.Invoke(() =>
                    {
                        if (Application.Current?.MainWindow is MainWindow mw)
                            mw.NotifySecondInstanceLaunch();
                    });
                }
                catch
                {
                    break;
                }
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try { _secondInstanceSignal?.Close(); } catch { }
            try
            {
                // When this process exits through the second-instance path, it does not own the
                // mutex, so ReleaseMutex throws and the catch absorbs it.
                _singleInstanceMutex?.ReleaseMutex();
                _singleInstanceMutex?.Dispose();
            }
            catch { }
            base.OnExit(e);
        }
    }
}
