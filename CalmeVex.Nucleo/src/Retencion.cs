/*
 * Deletes surplus automatic copies. Copies found in the destination are grouped by database name,
 * case-insensitively. Only copies recorded in the history as correct automatic copies are ranked,
 * newest first by date, and those after the first N are deleted. Server dump files in the
 * _servidor subfolder are pruned separately. Errors are logged, not thrown, and the list of
 * deleted paths is returned.
 */
namespace CalmeVex.Nucleo;

/// <summary>Qué se guarda y cuántas copias.</summary>
public static class Retencion
{
    /// <summary>
    /// Borra las copias automáticas que sobren, conservando las N últimas de cada
    /// base.
    /// </summary>
    public static List<string> Aplicar(string destino, int copiasAGuardar)
    {
        List<string> borradas = new();
        // Values below 1 are raised to 1, so the newest automatic copy of each database always
        // survives.
        if (copiasAGuardar < 1) copiasAGuardar = 1;
        try
        {
            HashSet<string> automaticas = new(
                Historial.Leer().Where(e => e.Tipo == "Automatica" && e.Correcta && e.Fichero.Length > 0).Select(e => e.Fichero),
                StringComparer.OrdinalIgnoreCase);

            foreach (var grupo in RestauracionPostgres.Buscar(destino).GroupBy(c => c.Base, StringComparer.OrdinalIgnoreCase))
            {
                // A copy counts as automatic if the history holds its path or the path returned by
                // Cifrado.SinSufijo; all other copies are never deleted and do not count toward N.
                var sobrantes = grupo
                    .Where(c => automaticas.Contains(c.Ruta) || automaticas.Contains(Cifrado.SinSufijo(c.Ruta)))
                    .OrderByDescending(c => c.Fecha)
                    .Skip(copiasAGuardar);
                foreach (CopiaEncontrada c in sobrantes)
                {
                    try { File.Delete(c.Ruta); borradas.Add(c.Ruta); Registro.Escribir("Copia antigua borrada: " + c.Ruta); }
                    catch (Exception ex) { Registro.Escribir("No se pudo borrar la copia antigua " + c.Ruta + ": " + ex.Message); }
                }
            }

            // Los ficheros del servidor: se guardan al menos diez.
            string carpetaServidor = Path.Combine(destino, "_servidor");
            if (Directory.Exists(carpetaServidor))
            {
                // Server files are ranked by name, descending, not by date, and at least ten are
                // kept: N = 3 keeps 10, N = 15 keeps 15.
                foreach (string f in Directory.GetFiles(carpetaServidor, "servidor_*.sql*").OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase).Skip(Math.Max(copiasAGuardar, 10)))
                {
                    try { File.Delete(f); borradas.Add(f); }
                    catch (Exception ex) { Registro.Escribir("No se pudo borrar " + f + ": " + ex.Message); }
                }
            }
        }
        catch (Exception ex) { Registro.Escribir("Borrado de copias antiguas: " + ex.Message); }
        return borradas;
    }
}
