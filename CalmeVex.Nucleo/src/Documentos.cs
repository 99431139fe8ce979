/*
 * Copies and restores the companies' documents. The documents folder is
 * CommonApplicationData\Alrorel\Documentos, beside the program's own data folder (Rutas.Base).
 * A copy is one zip, Alrorel_documentos_<sello>.zip, in the destination; a restore unzips into a
 * new folder beside the documents folder and never over it.
 */
using System.Diagnostics;
using System.Globalization;
using ICSharpCode.SharpZipLib.Zip;

namespace CalmeVex.Nucleo;

/// <summary>
/// Copies the documents folder into one zip and restores such a zip into a new folder beside it.
/// CopiarAsync zips the folder, tests the archive and hashes it. It then adds a ResultadoBase to
/// the run's total and writes a history entry, whether the copy worked or failed; a cancellation
/// instead deletes the partial zip and rethrows, leaving no result and no entry. RestaurarAsync
/// unzips into the folder that CarpetaNueva names, so the existing documents are never written
/// over. It always returns a result and writes a history entry, turning a cancellation into the
/// Cancelada flag.
/// </summary>
public static class Documentos
{
    /// <summary>C:\ProgramData\Alrorel\Documentos.</summary>
    public static string Carpeta => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Alrorel", "Documentos");

    /// <summary>
    /// A found copy counts as a documents copy only when its Motor is exactly "Documentos", the
    /// same Motor that CopiarAsync records.
    /// </summary>
    public static bool EsCopiaDeDocumentos(CopiaEncontrada copia) => copia.Motor == "Documentos";

    /// <summary>La carpeta nueva en la que quedaría restaurada la copia, junto a la de documentos.</summary>
    public static string CarpetaNueva(CopiaEncontrada copia)
    {
        // The parent is the folder that holds the documents folder, and the new folder goes there
        // too.
        string padre = Path.GetDirectoryName(Carpeta)!;
        // Every name already in the parent, files included, is passed on so that the new name
        // clashes with none of them; if the parent does not exist, that list is empty.
        var existentes = Directory.Exists(padre) ? Directory.GetFileSystemEntries(padre).Select(Path.GetFileName) : Enumerable.Empty<string>();
        return Path.Combine(padre, RestauracionPostgres.NombreNuevo(Path.GetFileName(Carpeta), existentes!));
    }

    public static async Task CopiarAsync(Configuracion config, IReadOnlyList<ElementoCopia> bases, string destino, string tipo,
        string sello, ResultadoCopia total, IProgress<string>? progreso, CancellationToken ct)
    {
        var reloj = Stopwatch.StartNew();
        var r = new ResultadoBase { Motor = "Documentos", Base = "Documentos" };
        string fichero = Path.Combine(destino, $"Alrorel_documentos_{sello}.zip");
        try
        {
            if (!Directory.Exists(Carpeta))
                throw new ErrorClaro("No existe la carpeta de documentos " + Carpeta + ".");
            progreso?.Report("Copiando los documentos…");
            // The zip is recursive, has no file filter and keeps empty folders. The token can only
            // stop the task before it starts, so the check on the next line catches a cancel made
            // while zipping.
            await Task.Run(() => new FastZip { CreateEmptyDirectories = true }.CreateZip(fichero, Carpeta, true, null), ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // TestArchive(true) reads and checks the data of every entry, not just the headers.
            using (var zip = new ZipFile(fichero))
                if (!zip.TestArchive(true)) throw new ErrorClaro("El zip de los documentos no supera la comprobación.");
            using (var fs = File.OpenRead(fichero))
                r.Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.Create().ComputeHash(fs));
            r.Fichero = fichero;
            r.Bytes = new FileInfo(fichero).Length;
            r.Correcta = true;
            // The file count is taken from the source folder after zipping, not from the zip.
            r.Detalle = $"Documentos copiados ({Directory.GetFiles(Carpeta, "*", SearchOption.AllDirectories).Length} ficheros).";
            Registro.Escribir($"OK documentos: {fichero}, {r.Bytes} bytes, SHA-256 {r.Sha256}");
        }
        catch (OperationCanceledException)
        {
            // A cancelled copy leaves no partial zip behind, and the rethrow skips the result and
            // history steps below.
            Borrar(fichero);
            throw;
        }
        catch (Exception e)
        {
            // Any other failure becomes a failed result: Correcta stays false and the deleted
            // zip's path is never stored.
            Borrar(fichero);
            r.Detalle = "No se pudieron copiar los documentos: " + e.Message;
            Registro.Escribir("FALLO documentos: " + e);
        }
        r.Duracion = reloj.Elapsed;
        total.Bases.Add(r);
        Historial.Anotar(new EntradaHistorial
        {
            Fecha = DateTime.Now, Tipo = tipo, Motor = "Documentos", Base = r.Base, Fichero = r.Fichero, Bytes = r.Bytes,
            Segundos = (int)Math.Round(r.Duracion.TotalSeconds), Sha256 = r.Sha256, Correcta = r.Correcta, Detalle = r.Detalle,
        });
    }

    public static async Task<ResultadoRestauracion> RestaurarAsync(CopiaEncontrada copia, IProgress<string>? progreso, CancellationToken ct)
    {
        var r = new ResultadoRestauracion();
        var reloj = Stopwatch.StartNew();
        // This runs outside the try, so an error while picking the folder escapes the method
        // without a history entry.
        string carpeta = CarpetaNueva(copia);
        try
        {
            if (!File.Exists(copia.Ruta)) throw new ErrorClaro("El fichero de la copia ya no existe: " + copia.Ruta);
            progreso?.Report("Restaurando los documentos en " + carpeta + "…");
            await Task.Run(() => new FastZip { CreateEmptyDirectories = true }.ExtractZip(copia.Ruta, carpeta, null), ct).ConfigureAwait(false);
            r.Correcta = true;
            r.BaseFinal = carpeta;
            r.Detalle = $"Documentos restaurados en {carpeta} ({Directory.GetFiles(carpeta, "*", SearchOption.AllDirectories).Length} ficheros).";
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported in the result instead of being rethrown.
            r.Cancelada = true;
            r.Detalle = "Restauración cancelada. Sus documentos actuales no se han tocado.";
        }
        catch (Exception e)
        {
            // An ErrorClaro message is shown as it is; other errors get a prefix.
            r.Detalle = e is ErrorClaro ? e.Message : "No se pudieron restaurar los documentos: " + e.Message;
            Registro.Escribir("FALLO restauracion documentos: " + e);
        }
        r.Duracion = reloj.Elapsed;
        Historial.Anotar(new EntradaHistorial
        {
            Fecha = DateTime.Now, Tipo = "Restauracion", Motor = "Documentos", Base = r.Correcta ? r.BaseFinal : copia.Base,
            Fichero = copia.Ruta, Bytes = copia.Bytes, Segundos = (int)Math.Round(r.Duracion.TotalSeconds),
            Correcta = r.Correcta, Detalle = r.Detalle,
        });
        return r;
    }

    private static void Borrar(string fichero)
    {
        // Deletion is best effort, and any error is swallowed so that cleanup never hides the
        // failure being handled.
        try { if (File.Exists(fichero)) File.Delete(fichero); } catch { }
    }
}
