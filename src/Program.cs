using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BraraTix
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Lang.Init();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool createdNew;
            // Mutex name tied to install directory so multiple launchers (e.g. test env) can
            // coexist without blocking each other's update/relaunch handshake.
            string dir = Path.GetDirectoryName(Application.ExecutablePath).ToLowerInvariant();
            // Lower-casing the folder first means differently cased paths to the same install map
            // to one mutex name.
            string mutexName = "BraraTixLauncher_" + dir.GetHashCode().ToString("x");
            using (Mutex mutex = new Mutex(true, mutexName, out createdNew))
            {
                if (!createdNew)
                {
                    // old instance may be shutting down due to a pending update; wait briefly
                    bool acquired;
                    // When the mutex already exists, the constructor does not grant ownership, so
                    // it must be acquired here. An abandoned mutex means the old instance exited
                    // without releasing it, and ownership still passes to this thread.
                    try { acquired = mutex.WaitOne(5000); }
                    catch (AbandonedMutexException) { acquired = true; }
                    if (!acquired) return; // another launcher instance is running
                }
                // This runs only while holding the mutex, so the previous launcher has already
                // closed.
                Updater.CleanOldLauncher();
                try
                {
                    Application.Run(new MainForm());
                }
                finally
                {
                    // Release happens on the thread that acquired the mutex, even if the form
                    // throws.
                    try { mutex.ReleaseMutex(); } catch { }
                }
            }
        }
    }

    enum BtnKind { Normal, Main, Small, Account, Social }

    public enum EntryMode { Required, KeepIfExists }

    static class Links
    {
        public const string Register = "https://game-portal.example/?r=launcher#account";
        public const string Instagram = "https://www.instagram.com/example_server";
        public const string Facebook = "https://www.facebook.com/profile.php?id=1000000000000";
        public const string YouTube = "https://www.youtube.com/@ExampleServer";
        public const string Discord = "https://discord.gg/EXAMPLE";
    }
}
