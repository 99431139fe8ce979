/*
 * Starts the program in one of two modes. With --trabajo it runs the automatic backup without a
 * window and returns that result as the exit code. Otherwise a named mutex allows one interactive
 * assistant per session: a second launch brings the existing window forward and exits. The first
 * launch routes unexpected errors to the log and a message box, then runs the start window.
 */
using System.Diagnostics;
using CalmeVex.Nucleo;

namespace CalmeVex;

/// <summary>Punto de entrada del asistente.</summary>
internal static class Program
{
    /// <summary>
    /// Win32 window calls used only by TraerAlFrente.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint h);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(nint h, int orden);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsIconic(nint h);

    [STAThread]
    private static int Main(string[] args)
    {
        // Con --trabajo se ejecuta la copia automática, sin ventana.
        if (args.Any(a => string.Equals(a, "--trabajo", StringComparison.OrdinalIgnoreCase)))
            return TrabajoAutomatico.EjecutarAsync().GetAwaiter().GetResult();

        // Un único asistente: comprueba si ya está abierto y, si lo está, lo trae al frente.
        using var sesion = new Mutex(true, @"Local\CalmeVex.Asistente", out bool primera);
        // The Local\ prefix scopes the mutex to the session; the using keeps it held until Main
        // returns.
        if (!primera)
        {
            TraerAlFrente();
            return 0;
        }

        ApplicationConfiguration.Initialize();
        // Exceptions on the UI thread go to ThreadException instead of closing the application.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => ErrorInesperado(e.Exception);
        // For other threads this only logs and reports; it does not keep the process alive.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => ErrorInesperado(e.ExceptionObject as Exception);
        Application.Run(new FormInicio());
        return 0;
    }

    /// <summary>Pasa la ventana del asistente ya abierto al frente, en lugar de abrir otra.</summary>
    private static void TraerAlFrente()
    {
        try
        {
            using var propio = Process.GetCurrentProcess();
            foreach (var p in Process.GetProcessesByName(propio.ProcessName))
            {
                // Skips this process and any process without a main window.
                if (p.Id == propio.Id || p.MainWindowHandle == 0) continue;
                if (IsIconic(p.MainWindowHandle)) ShowWindow(p.MainWindowHandle, 9); // SW_RESTORE
                SetForegroundWindow(p.MainWindowHandle);
                // Only the first matching window is brought forward.
                return;
            }
        }
        catch { }
    }

    /// <summary>
    /// e is null when the thrown object is not an Exception; the string concatenations still work
    /// then.
    /// </summary>
    private static void ErrorInesperado(Exception? e)
    {
        Registro.Escribir("ERROR INESPERADO: " + e);
        MessageBox.Show("Ha ocurrido un error inesperado. El detalle queda guardado en el registro del programa.\n\n" + e?.Message,
            "CalmeVex", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
