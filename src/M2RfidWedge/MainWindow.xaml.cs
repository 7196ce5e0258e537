using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using System.Windows.Interop;      // For WTSSESSION changes
using System.Diagnostics;          // For Process
using System.Threading;            // For Sleep and Thread
using System.Runtime.InteropServices;  // For DllImport

namespace M2RfidWedge
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // Session change codes sent with WM_WTSSESSION_CHANGE.
        public enum WTSMessage
        {
            /// <summary>
            /// These values match the codes carried in wParam of WM_WTSSESSION_CHANGE. Only console
            /// connect and disconnect are acted on.
            /// </summary>
            WTS_CONSOLE_CONNECT = 1,
            WTS_CONSOLE_DISCONNECT = 2,
            WTS_REMOTE_CONNECT = 3,
            WTS_REMOTE_DISCONNECT = 4,
            WTS_SESSION_LOGON = 5,
            WTS_SESSION_LOGOFF = 6,
            WTS_SESSION_LOCK = 7,
            WTS_SESSION_UNLOCK = 8,
            WTS_SESSION_REMOTE_CONTROL = 9
        }

        // From dbt.h
        private const uint DEVICE_NOTIFY_WINDOW_HANDLE = 0u;

        // for device event system.
        [DllImport("User32.dll")]
        public static extern IntPtr RegisterSuspendResumeNotification(IntPtr hRecipient, uint Flags);

        [DllImport("User32.dll")]
        public static extern bool UnregisterSuspendResumeNotification(IntPtr RegistrationHandle);
        /// <summary>
        /// Zero means not registered. Window_Unloaded unregisters only a non-zero handle and then
        /// clears it.
        /// </summary>
        private IntPtr hSuspendResumeNotif = IntPtr.Zero;

        private const uint WM_POWERBROADCAST = 0x0218;      // From WinUser.h
        private const uint PBT_APMSUSPEND = 0x0004;         // From WinUser.h
        private const uint PBT_APMRESUMESUSPEND = 0x0007;   // From WinUser.h

        /// <summary>
        /// Window_Loaded registers with flag 0, which limits notifications to the session this
        /// process runs in.
        /// </summary>
        [DllImport("WtsApi32.dll")]
        public static extern bool WTSRegisterSessionNotification(IntPtr hWnd, [MarshalAs(UnmanagedType.U4)] int dwFlags);

        [DllImport("WtsApi32.dll")]
        public static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);

        /// <summary>
        /// Returns the session attached to the physical console. WndProc compares it with
        /// initialSessionId to tell whether this app's user holds the console.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int WTSGetActiveConsoleSessionId();
        private const int WM_WTSSESSION_CHANGE = 0x02b1;    // From WinUser.h

        delegate void UpdateUiCallback();

        RfidViewModel rfidViewModel;
        MainWindowViewModel mainVM;
        HwndSource _hwndSource;

        /// <summary>
        /// Counts suspend notifications not yet matched by a resume. The reader is paused only on
        /// the first suspend and resumed only when the count returns to zero. For example, two
        /// suspends followed by one resume leave the count at 1, so the reader stays paused.
        /// </summary>
        int suspendCounter;
        int initialSessionId;

        /// <summary>
        /// True while another session holds the console and the reader has been deinitialized.
        /// While it is set, suspend and resume leave the reader alone.
        /// </summary>
        bool bUserSwitched;

        public MainWindow()
        {
            rfidViewModel = new RfidViewModel();
            mainVM = new MainWindowViewModel(rfidViewModel);

            InitializeComponent();
            this.DataContext = mainVM;

            suspendCounter = 0;
            initialSessionId = 0;

            bUserSwitched = false;
        }

        private void MinimizeButtonClicked(object sender, RoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(Application.Current.MainWindow);
        }

        private void MaximizeButtonClicked(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                SystemCommands.RestoreWindow(Application.Current.MainWindow);
            }
            else
            {
                SystemCommands.MaximizeWindow(Application.Current.MainWindow);
            }
        }

        private void CloseButtonClicked(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        //
        // Function BringToForeground
        //
        //     Bring the window to the foreground in various steps.
        //
        // Parameters:
        //    None
        //
        // Return Value: None
        //
        public void BringToForeground()
        {
            // A minimized or hidden window is shown and restored first, so the activation steps
            // below act on a visible window.
            if (WindowState == WindowState.Minimized || Visibility == Visibility.Hidden)
            {
                Show();
                WindowState = WindowState.Normal;
            }

            // According to some sources these steps gurantee that an 
            // app will be brought to foreground.
            Activate();
            // Setting Topmost and then clearing it raises the window above others without leaving
            // it pinned on top.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        //
        // Function ShowErrorMessageAndShutdown
        //
        //     This function shows the specified message as an error messsage
        //     and then shuts down the app.
        //
        // Parameters:
        //    message - string that contains the message to display to the user.
        //
        // Return Value: None
        //
        public void ShowErrorMessageAndShutdown(string message)
        {
            // An empty message skips the dialog, but the app still shuts down.
            if ("" != message)
            {
                // The only way I've found to get this message box to show over top of
                // the splash screen is to create a new window and make it act like the
                // main app window.
                Window errorMessageForm = new Window();
                // The owner window is transparent, borderless, 1x1 at the top-left corner and
                // hidden from the taskbar. It exists only to give the message box an owner.
                errorMessageForm.AllowsTransparency = true;
                errorMessageForm.Background = Brushes.Transparent;
                errorMessageForm.WindowStyle = WindowStyle.None;
                errorMessageForm.Top = 0;
                errorMessageForm.Left = 0;
                errorMessageForm.Width = 1;
                errorMessageForm.Height = 1;
                errorMessageForm.ShowInTaskbar = false;
                errorMessageForm.Show();

                MessageBox.Show(errorMessageForm, message);
            }

            // Shut down the app.
            Application.Current.Shutdown();
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            // Initialize the RFID support.
            string message;
            if (!rfidViewModel.InitializeRfid(out message))
            {
                // If initialization fails, show the message and shut down the app.
                ShowErrorMessageAndShutdown(message);
                // Returning here keeps UI visibility from being updated after shutdown has been
                // requested.
                return;
            }

            mainVM.UpdateUiVisibility();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            rfidViewModel.DeinitializeRfid();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Get the handle of the window.
            IntPtr h = new WindowInteropHelper(this).Handle;

            // Get the HwndSource from the window handle.
            _hwndSource = HwndSource.FromHwnd(h);

            // Register a function to be called when message are sent to 
            // the window.
            _hwndSource.AddHook(WndProc);

            // Register for suspend/resume events.
            hSuspendResumeNotif =
                RegisterSuspendResumeNotification(_hwndSource.Handle, DEVICE_NOTIFY_WINDOW_HANDLE);

            // Register for session change events
            WTSRegisterSessionNotification(h, 0);

            // Get the session id this program is running under.
            initialSessionId = Process.GetCurrentProcess().SessionId;

            // Applied after the hooks are registered, so a minimized start still receives power
            // and session messages.
            if (rfidViewModel.startMinimized)
                WindowState = WindowState.Minimized;

            // Open the menu on a separate thread, so that the Window_Loaded
            // event function does not give the window focus any time later
            // in this app's run cycle.
            Thread tMenu = new Thread(OpenHamThread);
            tMenu.Start();
        }

        private void OpenHam()
        {
            hamMenu.IsOpen = true;
        }

        private void OpenHamThread()
        {
            // Sleep for a bit to give the main app window time to open and be
            // brought to the foreground first.
            Thread.Sleep(750);

            // The worker thread cannot touch the control directly, so the IsOpen change is
            // marshalled onto the UI thread. Invoke blocks the worker until it is done.
            hamMenu.Dispatcher.Invoke(new UpdateUiCallback(this.OpenHam), new object[] { });
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            WTSUnRegisterSessionNotification(new WindowInteropHelper(this).Handle);

            if (IntPtr.Zero != hSuspendResumeNotif)
            {
                UnregisterSuspendResumeNotification(hSuspendResumeNotif);
                hSuspendResumeNotif = IntPtr.Zero;
            }

            // Unregister the function called when a message is sent to the
            // window.
            if (null != _hwndSource)
            {
                _hwndSource.RemoveHook(WndProc);
            }
        }

        private IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam,
            ref bool handled)
        {
            // Suspend and resume arrive as WM_POWERBROADCAST. The event code is in wParam.
            if (WM_POWERBROADCAST == msg)
            {
                if (PBT_APMSUSPEND == wParam.ToInt32())
                {
                    suspendCounter++;
                    if ((1 == suspendCounter) && (false == bUserSwitched))
                    {
                        rfidViewModel.SuspendRfid();
                    }
                }
                else if (PBT_APMRESUMESUSPEND == wParam.ToInt32())
                {
                    suspendCounter--;
                    if ((0 == suspendCounter) && (false == bUserSwitched))
                    {
                        rfidViewModel.ResumeRfid();
                    }
                }
            }
            else if (WM_WTSSESSION_CHANGE == msg)
            {
                // Read at message time, because the console owner has just changed.
                int currentSessionId = WTSGetActiveConsoleSessionId();

                WTSMessage message = (WTSMessage)wParam.ToInt32();

                // Deinitialize only when the console has moved to a different session and the
                // reader was not already released. A repeated disconnect therefore does nothing.
                if (WTSMessage.WTS_CONSOLE_DISCONNECT == message)
                {
                    // Deinit RFID
                    if ((initialSessionId != currentSessionId) && (false == bUserSwitched))
                    {
                        bUserSwitched = true; // Live on the edge and race condition if button is clicked.
                        rfidViewModel.DeinitializeRfid();
                    }
                }
                else if (WTSMessage.WTS_CONSOLE_CONNECT == message)
                {
                    // Init RFID
                    if ((initialSessionId == currentSessionId) && (true == bUserSwitched))
                    {
                        bUserSwitched = false; // Live on the edge and race condition if button is clicked.
                        string message2;
                        // Reinitialize when the console returns to the original session. A failure
                        // here shuts the app down, the same as a failure at startup.
                        if (!rfidViewModel.InitializeRfid(out message2))
                        {
                            ShowErrorMessageAndShutdown(message2);
                        }
                    }
                }
            }

            // Returns zero and leaves handled false, so WPF still processes every message.
            return IntPtr.Zero;
        }
    }
}
