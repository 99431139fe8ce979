/*
 * Keeps the history of copies and restores in Rutas.Historial as a CSV file with a header line.
 * Anotar appends one line per entry; fields with commas, quotes or line breaks are quoted, so Leer
 * reads them back as written. Leer returns the entries newest first; an unreadable file gives an
 * empty list, and a failed write is logged without stopping the copy that wrote it.
 */
using System.Globalization;
using System.Text;

namespace CalmeVex.Nucleo;

/// <summary>Una línea del historial: una copia o una restauración.</summary>
public sealed class EntradaHistorial
{
    public DateTime Fecha { get; set; }
    // "Manual", "Automatica", "Restauracion"…
    public string Tipo { get; set; } = "";
    public string Motor { get; set; } = "";
    public string Base { get; set; } = "";
    public string Fichero { get; set; } = "";
    public long Bytes { get; set; }
    public int Segundos { get; set; }
    public string Sha256 { get; set; } = "";
    public bool Correcta { get; set; }
    public string Detalle { get; set; } = "";
}

public static class Historial
{
    private const string Cabecera = "Fecha,Tipo,Motor,Base,Fichero,Bytes,Segundos,Sha256,Correcta,Detalle";
    private const string FormatoFecha = "yyyy-MM-dd HH:mm:ss.fff";
    private static readonly object Cerrojo = new();

    public static void Anotar(EntradaHistorial e)
    {
        var campos = new[]
        {
            e.Fecha.ToString(FormatoFecha, CultureInfo.InvariantCulture), e.Tipo, e.Motor, e.Base, e.Fichero,
            e.Bytes.ToString(CultureInfo.InvariantCulture), e.Segundos.ToString(CultureInfo.InvariantCulture),
            e.Sha256, e.Correcta ? "1" : "0", e.Detalle,
        };
        string linea = string.Join(",", campos.Select(Campo)) + "\r\n";
        try
        {
            lock (Cerrojo)
            {
                Rutas.Asegurar();
                if (!File.Exists(Rutas.Historial)) linea = Cabecera + "\r\n" + linea;
                File.AppendAllText(Rutas.Historial, linea, Encoding.UTF8);
            }
        }
        catch (Exception ex)
        {
            Registro.Escribir("No se pudo anotar en el historial: " + ex.Message);
        }
    }

    /// <summary>Todas las entradas, la más reciente primero.</summary>
    public static List<EntradaHistorial> Leer()
    {
        var entradas = new List<EntradaHistorial>();
        try
        {
            if (!File.Exists(Rutas.Historial)) return entradas;
            string texto;
            lock (Cerrojo) texto = File.ReadAllText(Rutas.Historial, Encoding.UTF8);
            foreach (var c in Filas(texto).Skip(1).Where(f => f.Count >= 10))
            {
                entradas.Add(new EntradaHistorial
                {
                    Fecha = DateTime.TryParseExact(c[0], FormatoFecha, CultureInfo.InvariantCulture, DateTimeStyles.None, out var f) ? f : DateTime.MinValue,
                    Tipo = c[1], Motor = c[2], Base = c[3], Fichero = c[4],
                    Bytes = long.TryParse(c[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out var b) ? b : 0,
                    Segundos = int.TryParse(c[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? s : 0,
                    Sha256 = c[7], Correcta = c[8] == "1", Detalle = c[9],
                });
            }
        }
        catch (Exception ex)
        {
            Registro.Escribir("No se pudo leer el historial: " + ex.Message);
        }
        entradas.Reverse();
        return entradas;
    }

    private static string Campo(string? valor)
    {
        valor ??= "";
        return valor.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? valor : "\"" + valor.Replace("\"", "\"\"") + "\"";
    }

    // Las filas del CSV; un salto de línea entre comillas es parte del campo.
    private static IEnumerable<List<string>> Filas(string texto)
    {
        var fila = new List<string>();
        var campo = new StringBuilder();
        bool comillas = false;
        for (int i = 0; i < texto.Length; i++)
        {
            char ch = texto[i];
            if (comillas)
            {
                if (ch != '"') campo.Append(ch);
                else if (i + 1 < texto.Length && texto[i + 1] == '"') { campo.Append('"'); i++; }
                else comillas = false;
            }
            else if (ch == '"') comillas = true;
            else if (ch == ',') { fila.Add(campo.ToString()); campo.Clear(); }
            else if (ch == '\n')
            {
                fila.Add(campo.ToString());
                campo.Clear();
                yield return fila;
                fila = new List<string>();
            }
            else if (ch != '\r') campo.Append(ch);
        }
        if (campo.Length > 0 || fila.Count > 0)
        {
            fila.Add(campo.ToString());
            yield return fila;
        }
    }
}
