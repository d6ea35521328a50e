internal static class ApplicationConfiguration {
    /// <summary>
    /// Call before any window is created, because SetCompatibleTextRenderingDefault throws once one
    /// exists.
    /// </summary>
    public static void Initialize() {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
#if NET
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
#endif
    }
}
