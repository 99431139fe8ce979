/*
 * The few .NET 8 members the code calls that net48 and the Polyfill package lack, so the files
 * build for net48 as written: Regex matches as IEnumerable, «await using» on an NpgsqlCommand,
 * StringSplitOptions.TrimEntries, comparing a window handle with 0, and the newer Windows Forms
 * members (SetHighDpiMode, UseDescriptionForTitle, PlaceholderText, DeviceDpi) for the window program.
 * Also a named Semaphore that is machine-wide under Mono too, where named ones stay in each process.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Windows.Forms;

namespace CalmeVex.Nucleo;

internal static class Compat
{
    // Regex.Matches(...).Select(...): la MatchCollection de net48 no es IEnumerable<Match>.
    public static IEnumerable<T> Select<T>(this MatchCollection m, Func<Match, T> f) => m.Cast<Match>().Select(f);
}

/// <summary>The NpgsqlCommand of Npgsql's netstandard2.0 build, with the DisposeAsync that «await using» needs.</summary>
internal sealed class NpgsqlCommand : Npgsql.NpgsqlCommand, IAsyncDisposable
{
    public NpgsqlCommand(string sql, Npgsql.NpgsqlConnection cn) : base(sql, cn) { }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return default;
    }
}

/// <summary>
/// The named Semaphore of TrabajoAutomatico. On Windows it is the system's one; Mono keeps named
/// semaphores inside each process, so there one process at a time holds a lock (flock) on a file
/// named after it in the temporary folder. Only the count of one and the no-wait WaitOne(0) it uses.
/// </summary>
internal sealed class Semaphore : IDisposable
{
    [DllImport("libc", SetLastError = true)]
    private static extern int flock(int fd, int operacion);

    private readonly System.Threading.Semaphore? _windows;
    private readonly FileStream? _cerrojo;

    public Semaphore(int inicial, int maximo, string nombre)
    {
        if (Environment.OSVersion.Platform != PlatformID.Unix) _windows = new System.Threading.Semaphore(inicial, maximo, nombre);
        else _cerrojo = new FileStream(Path.Combine(Path.GetTempPath(), nombre.Replace('\\', '_') + ".lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
    }

    // Mono's file handle is the descriptor; 6 = LOCK_EX | LOCK_NB, 8 = LOCK_UN.
    private int Descriptor => (int)_cerrojo!.SafeFileHandle.DangerousGetHandle();

    public bool WaitOne(int milisegundos) => _windows?.WaitOne(milisegundos) ?? flock(Descriptor, 6) == 0;

    public void Release()
    {
        if (_windows != null) _windows.Release();
        else flock(Descriptor, 8);
    }

    public void Dispose()
    {
        _windows?.Dispose();
        _cerrojo?.Dispose();
    }
}

/// <summary>The newer framework members used by the window program.</summary>
public static class CompatVentanas
{
    private static readonly ConditionalWeakTable<TextBox, string> Indicaciones = new();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr h, int mensaje, IntPtr w, string l);

    extension(StringSplitOptions)
    {
        // Valor de .NET 5+; CompatTexto.Split, en la ventana, lo entiende.
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    extension(IntPtr)
    {
        public static bool operator ==(IntPtr a, int b) => a == (IntPtr)b;
        public static bool operator !=(IntPtr a, int b) => a != (IntPtr)b;
    }

    extension(Application)
    {
        // El ajuste de ppp va en el manifiesto en net48; aquí no hay nada más que hacer.
        public static bool SetHighDpiMode(HighDpiMode modo) => true;
    }

    /// <summary>Control.DeviceDpi where the framework has it (not in Mono); else the screen's dpi.</summary>
    public static int PppDelDispositivo(this Control c)
    {
        try { return DeviceDpi(c); }
        catch (MissingMethodException)
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            return (int)Math.Round(g.DpiX);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int DeviceDpi(Control c) => c.DeviceDpi;

    extension(FolderBrowserDialog d)
    {
        // net48 muestra siempre la descripción dentro del diálogo.
        public bool UseDescriptionForTitle { get => true; set { } }
    }

    extension(TextBox t)
    {
        // El texto gris de la caja vacía (EM_SETCUEBANNER), donde Windows lo tiene.
        public string PlaceholderText
        {
            get => Indicaciones.TryGetValue(t, out var texto) ? texto : "";
            set
            {
                Indicaciones.Remove(t);
                Indicaciones.Add(t, value);
                void Poner()
                {
                    try { SendMessage(t.Handle, 0x1501, (IntPtr)1, value); }
                    catch { /* sin user32 (Mono): la caja queda sin indicación */ }
                }
                if (t.IsHandleCreated) Poner();
                else t.HandleCreated += (_, _) => Poner();
            }
        }
    }
}

public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
