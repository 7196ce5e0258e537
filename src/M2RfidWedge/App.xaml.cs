using System;
using System.Linq;
using System.Threading;
using System.Windows;

namespace M2RfidWedge
{
    /// <summary>
    /// Application entry and single-instance handling.
    /// </summary>
    public class App : System.Windows.Application
    {
        // Unique identifier
        private const string UniqueEventName = "{D13AA589-3F05-47A2-989D-1C2E308F80D4}";
        private const string UniqueMutexName = "{AECEA39D-8A38-4EF9-B282-5BCFD792BFE7}";

        private EventWaitHandle eventWaitHandle;
        private volatile Mutex mutex; // Need to keep reference to act as a lock.
        
        // The will be started by default.
        private void OnAppStartup(object sender, StartupEventArgs e)
        {

            // Getmutex. It will be false, if it already exists.
            bool mutexIsNew;
            mutex = new Mutex(true, UniqueMutexName, out mutexIsNew);

            // Create unique eventWaitHandle
            eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, UniqueEventName);



            if (mutexIsNew)
            {
                // Start listening on another thread, for signal from other instances of this application
                new Thread(delegate()
                {
                    while (eventWaitHandle.WaitOne())
                    {
                        Current.Dispatcher.BeginInvoke(new Action(delegate()
                        {
                            ((MainWindow)Current.MainWindow).BringToForeground();
                        }));
                    }
                }) { IsBackground = true }.Start();

                MainWindow mainWindow = new MainWindow();
                mainWindow.Show();
            }
            else
            {
                // Signal other instance.
                eventWaitHandle.Set();

                // And close ourselves.
                Shutdown();
            }
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            this.Startup += new System.Windows.StartupEventHandler(OnAppStartup);
        }

        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            const string splashPath = "resources/splashscreen.jpg";
            System.Windows.SplashScreen splash = new System.Windows.SplashScreen(splashPath);
            splash.Show(true);

            M2RfidWedge.App app = new M2RfidWedge.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
