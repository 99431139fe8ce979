/*
 * Formats byte counts, dates, times and durations as user-facing text, and replaces characters
 * that are invalid in file names.
 */
using System.Globalization;

namespace CalmeVex.Nucleo;

public static class Texto
{
    // El español de España: coma decimal en los tamaños.
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

    /// <summary>
    /// 5000 bytes give "5 KB", 1572864 give "1,5 MB" with the Spanish comma, and 3221225472 give "3
    /// GB". Anything under 1024, negatives included, prints as bytes.
    /// </summary>
    public static string Tamano(long bytes)
    {
        // Con «KB», «MB», «GB»; un KB son 1024 bytes.
        if (bytes < 1024)
            return bytes.ToString() + " bytes";
        var kb = bytes / 1024.0;
        if (kb < 1024)
            return kb.ToString("0", Es) + " KB";
        var mb = kb / 1024.0;
        if (mb < 1024)
            return mb.ToString("0.#", Es) + " MB";
        return (mb / 1024.0).ToString("0.##", Es) + " GB";
    }

    // Fecha y hora con un formato fijo, sea cual sea la cultura del equipo.
    public static string FechaHora(DateTime f) => f.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
    public static string Fecha(DateTime f) => f.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
    public static string Hora(DateTime f) => f.ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Seconds are rounded with a floor of 1, so 0.2 s gives "1 segundos". Minutes round to even,
    /// so 150 s (2.5 min) gives "2 minutos".
    /// </summary>
    public static string Duracion(TimeSpan t)
    {
        if (t.TotalSeconds < 60)
            return Math.Max(1, (int)Math.Round(t.TotalSeconds)).ToString() + " segundos";
        var m = (int)Math.Round(t.TotalMinutes);
        return m == 1 ? "1 minuto" : m.ToString() + " minutos";
    }

    // Cambia los caracteres inválidos de un nombre de fichero por '_'.
    public static string NombreFichero(string nombre)
    {
        char[] malos = Path.GetInvalidFileNameChars();
        var limpio = new string(nombre.Select(c => malos.Contains(c) ? '_' : c).ToArray()).Trim();
        // Trimming happens after the replacement, and an empty result becomes "base".
        return limpio.Length == 0 ? "base" : limpio;
    }
}
