/// <summary>
/// Applies WinForms visual styles, GDI text rendering and DPI-unaware mode; call it before any form
/// is created.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.Unaware);
    }
}
