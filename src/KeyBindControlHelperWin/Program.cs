using KeyBindControlHelperWin;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
#if NET
        // SystemAware DPI means DeviceDpi is fixed at the system value for the process, so S()
        // sizes do not change when the window moves between monitors.
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
#endif
    }
}

namespace KeyBindControlHelperWin
{
    public enum KbcAuthError
    {
        MissingHeader,
        InvalidTimestamp,
        ReplayDetected,
        InvalidSignature,
        RateLimited
    }

    internal static class Program
    {
        private const int DefaultPort = 8765;

        [System.STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            var folder = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "KeyBindControlHelperWin");
            var pairing = new PairingManager(System.IO.Path.Combine(folder, "secret.txt"), DefaultPort);
            using var server = new HelperServer(DefaultPort, pairing.SecretBase64);
            server.Start();
            System.Windows.Forms.Application.Run(new HelperStatusForm(server, pairing));
        }
    }
}
