namespace MimeTor.Tests
{
    /// <summary>
    /// The tray as MimeTorContext makes it: built on a UI thread that then runs the message loop,
    /// once for the whole run (Mono's X11 driver hangs later toasts when a tray's thread pumps no
    /// messages).
    /// </summary>
    internal static class Tray
    {
        private static readonly Lazy<bool> started = new Lazy<bool>(() =>
        {
            using (var trayReady = new ManualResetEventSlim())
            {
                var uiThread = new Thread(() =>
                {
                    Globals.TrayStatusAndMenu = new TrayStatusAndMenu();
                    // It reads config.ini once: a bare one stands in where the machine has none.
                    using (new ConfigBackup())
                        Globals.TrayStatusAndMenu.Initialize();
                    uiContext = SynchronizationContext.Current;
                    trayReady.Set();
                    Application.Run();
                }) { IsBackground = true };
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                trayReady.Wait();
            }
            return true;
        });

        private static SynchronizationContext uiContext;

        public static void Start() => _ = started.Value;

        /// <summary>
        /// Runs the action on the tray's UI thread, as the program runs its start-up.
        /// </summary>
        public static void Invoke(Action action)
        {
            Start();
            Exception? error = null;
            uiContext.Send(_ =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            }, null);
            if (error != null)
                throw error;
        }
    }
}
