internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // Per-monitor DPI awareness keeps screen bounds in the same physical pixels as the
        // captured bitmaps; net48 sets it from App.config's DpiAwareness key.
    }
}
