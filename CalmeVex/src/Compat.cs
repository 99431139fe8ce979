/*
 * string.Split with StringSplitOptions.TrimEntries, which the .NET 8 code uses: net48's Split
 * (and Polyfill's, which hands the options on to it) rejects that value. Being in this namespace,
 * it is chosen before Polyfill's. Also Program's named Mutex, which Mono keeps inside each process.
 */
using System.Runtime.InteropServices;

namespace CalmeVex;

internal static class CompatTexto
{
    public static string[] Split(this string texto, char separador, StringSplitOptions opciones)
    {
        IEnumerable<string> partes = texto.Split(new[] { separador });
        if ((opciones & StringSplitOptions.TrimEntries) != 0) partes = partes.Select(p => p.Trim());
        if ((opciones & StringSplitOptions.RemoveEmptyEntries) != 0) partes = partes.Where(p => p.Length > 0);
        return partes.ToArray();
    }
}

/// <summary>
/// The named Mutex that lets one assistant run at a time. On Windows it is the system's one; Mono
/// keeps named mutexes inside each process, so there the first assistant holds a lock (flock) on a
/// file named after it in the temporary folder, and a later start finds it taken.
/// </summary>
internal sealed class Mutex : IDisposable
{
    [DllImport("libc")]
    private static extern int flock(int fd, int operacion);

    private readonly System.Threading.Mutex? _windows;
    private readonly FileStream? _cerrojo;

    public Mutex(bool propio, string nombre, out bool creado)
    {
        if (Environment.OSVersion.Platform != PlatformID.Unix)
        {
            _windows = new System.Threading.Mutex(propio, nombre, out creado);
            return;
        }
        _cerrojo = new FileStream(Path.Combine(Path.GetTempPath(), nombre.Replace('\\', '_') + "_" + Environment.UserName + ".lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        // Mono's file handle is the descriptor; 6 = LOCK_EX | LOCK_NB. The lock goes with the process.
        creado = flock((int)_cerrojo.SafeFileHandle.DangerousGetHandle(), 6) == 0;
    }

    public void Dispose()
    {
        _windows?.Dispose();
        _cerrojo?.Dispose();
    }
}
