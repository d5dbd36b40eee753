using KeyBindControlHelperWin;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // SystemAware DPI means DeviceDpi is fixed at the system value for the process, so S()
        // sizes do not change when the window moves between monitors.
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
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
}
