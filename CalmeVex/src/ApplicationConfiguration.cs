/// <summary>
/// Turns on visual styles, GDI text drawing and system-aware DPI for the whole process.
/// </summary>
internal static class ApplicationConfiguration
{
	public static void Initialize()
	{
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		Application.SetHighDpiMode(HighDpiMode.SystemAware);
	}
}
