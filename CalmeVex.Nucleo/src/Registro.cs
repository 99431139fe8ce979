/*
 * Appends timestamped lines to one log file per day, named Log_ plus the date as yyyyMMdd; any
 * failure while writing is swallowed so logging never interrupts the caller.
 */
using System.Globalization;

namespace CalmeVex.Nucleo;

/// <summary>
/// Lo que pasa por dentro. Da igual que se use de consola o de ventana: escribe los
/// mismos ficheros en la carpeta de registros.
/// </summary>
public static class Registro
{
    static readonly object Cerrojo = new();

    public static void Escribir(string linea)
    {
        try
        {
            Rutas.Asegurar();
            DateTime ahora = DateTime.Now;
            // Un fichero por día: solo pesa lo del día que toca, y el de ayer se queda como estaba por si hay que mirarlo.
            string ruta = Path.Combine(Rutas.Logs, "Log_" + ahora.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".txt");
            // The lock serializes appends from threads of this process so lines are not
            // interleaved; each line starts with HH:mm:ss and two spaces.
            lock (Cerrojo)
                File.AppendAllText(ruta, ahora.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + linea + Environment.NewLine);
        }
        catch { /* si no se puede escribir el registro, la copia sigue igual */ }
    }
}
