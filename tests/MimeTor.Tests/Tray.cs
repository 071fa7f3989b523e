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
                    Globals.TrayStatusAndMenu.Initialize();
                    trayReady.Set();
                    Application.Run();
                }) { IsBackground = true };
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                trayReady.Wait();
            }
            return true;
        });

        public static void Start() => _ = started.Value;
    }
}
