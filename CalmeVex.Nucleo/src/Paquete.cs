/*
 * The single-file copy: Copia_<sello>.zip in the destination, holding the copies of one run under
 * their paths relative to the destination. JuntarAsync builds and checks it and then deletes the
 * loose files it holds; Listar reads the copies inside it, and ExtraerAsync takes one out to a
 * temporary folder that BorrarCarpeta removes after the restore.
 */
using System.Diagnostics;
using System.Globalization;
using ICSharpCode.SharpZipLib.Zip;

namespace CalmeVex.Nucleo;

/// <summary>
/// Bundles the loose copy files of one run into a single zip in the destination, and reads or
/// unpacks such bundles. JuntarAsync adds each file under its path relative to the destination. It
/// checks the archive and its entry count, hashes it, and only then deletes the loose files. Any
/// failure or cancellation deletes the bundle, keeps the loose files and comes back as a failed
/// result rather than an exception. Listar parses each file entry into a CopiaEncontrada tagged
/// with the bundle. ExtraerAsync copies one entry into a fresh temporary folder, which the caller
/// hands to BorrarCarpeta after the restore.
/// </summary>
public static class Paquete
{
    public static async Task<ResultadoBase> JuntarAsync(string destino, IReadOnlyList<string> ficheros,
        IProgress<string>? progreso, CancellationToken ct)
    {
        var reloj = Stopwatch.StartNew();
        var r = new ResultadoBase { Motor = "Un solo fichero", Base = "(todas)" };
        // The name is exact to the minute; if a bundle from the same minute exists, a
        // seconds-precise name is used instead.
        string paquete = Path.Combine(destino, $"Copia_{DateTime.Now.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture)}.zip");
        if (File.Exists(paquete))
            paquete = Path.Combine(destino, $"Copia_{DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)}.zip");
        try
        {
            // Thrown inside the try, so an empty list ends as a failed result and not as an
            // exception to the caller.
            if (ficheros.Count == 0) throw new ErrorClaro("No hay ninguna copia correcta que juntar en un solo fichero.");
            progreso?.Report("Juntando las copias en un solo fichero…");
            await Task.Run(() =>
            {
                // All entries are written in one BeginUpdate/CommitUpdate pass. As with any
                // Task.Run, the token only prevents the start.
                using var zip = ZipFile.Create(paquete);
                zip.BeginUpdate();
                foreach (string f in ficheros) zip.Add(f, Relativa(destino, f));
                zip.CommitUpdate();
            }, ct).ConfigureAwait(false);
            // Requiring one entry per input file, on top of the data test, makes sure no file is
            // missing before any of them is deleted.
            using (var zip = new ZipFile(paquete))
                if (!zip.TestArchive(true) || zip.Count != ficheros.Count)
                    throw new ErrorClaro("El fichero único no supera la comprobación.");
            using (var fs = File.OpenRead(paquete))
                r.Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.Create().ComputeHash(fs));
            // Ya están dentro del paquete: se quitan los sueltos y las carpetas que quedan vacías.
            foreach (string f in ficheros)
            {
                try
                {
                    // Each deletion is separate, and a failure is only logged, so the bundle still
                    // counts as good.
                    File.Delete(f);
                    string? carpeta = Path.GetDirectoryName(f);
                    // Only the file's own folder is removed, and only once it is empty; the
                    // folders above it are kept.
                    if (carpeta != null && !Directory.EnumerateFileSystemEntries(carpeta).Any()) Directory.Delete(carpeta);
                }
                catch (Exception ex) { Registro.Escribir("No se pudo quitar " + f + " tras juntarlo: " + ex.Message); }
            }
            r.Fichero = paquete;
            r.Bytes = new FileInfo(paquete).Length;
            r.Correcta = true;
            r.Detalle = $"{ficheros.Count} copias juntadas en un solo fichero.";
            Registro.Escribir($"OK fichero unico: {paquete}, {r.Bytes} bytes, SHA-256 {r.Sha256}");
        }
        catch (Exception e)
        {
            // This catch also takes OperationCanceledException, so a cancel is never rethrown from
            // here.
            try { if (File.Exists(paquete)) File.Delete(paquete); } catch { }
            r.Detalle = e is OperationCanceledException ? "Cancelado al juntar las copias; se quedan sueltas."
                : "No se pudieron juntar las copias en un solo fichero (se quedan sueltas): " + e.Message;
            Registro.Escribir("FALLO fichero unico: " + e);
        }
        r.Duracion = reloj.Elapsed;
        return r;
    }

    public static bool EsPaquete(string ruta)
    {
        try
        {
            using var zip = new ZipFile(ruta);
            // Any file that opens as a zip with at least one entry counts as a bundle; anything
            // that fails to open counts as not one.
            return zip.Count > 0;
        }
        catch { return false; }
    }

    /// <summary>Las copias que hay dentro del paquete, con <c>Ruta</c> su nombre dentro del zip.</summary>
    public static List<CopiaEncontrada> Listar(string paquete)
    {
        var copias = new List<CopiaEncontrada>();
        using var zip = new ZipFile(paquete);
        foreach (ZipEntry e in zip)
        {
            if (!e.IsFile) continue;
            // Interpretar gets the entry's bare file name, its uncompressed size and the full
            // entry name as Ruta; entries it returns null for are skipped.
            var c = RestauracionPostgres.Interpretar(Path.GetFileName(e.Name), e.Size, e.Name);
            if (c != null) copias.Add(c with { Paquete = paquete });
        }
        return copias;
    }

    public static Task<(string Fichero, string Carpeta)> ExtraerAsync(CopiaEncontrada copia, CancellationToken ct) => Task.Run(() =>
    {
        // A new GUID (32 hex digits, no dashes) gives each extraction its own folder.
        string carpeta = Path.Combine(Path.GetTempPath(), "CalmeVex_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(carpeta);
        string fichero = Path.Combine(carpeta, Path.GetFileName(copia.Ruta));
        using var zip = new ZipFile(copia.Paquete!);
        var entrada = zip.GetEntry(copia.Ruta) ?? throw new ErrorClaro("La copia ya no está dentro del fichero " + copia.Paquete + ".");
        using (var origen = zip.GetInputStream(entrada))
        using (var salida = File.Create(fichero))
            origen.CopyTo(salida);
        // CopyTo ignores the token, so cancellation is checked once the copy ends.
        ct.ThrowIfCancellationRequested();
        return (fichero, carpeta);
    }, ct);

    public static void BorrarCarpeta(string? carpeta)
    {
        // Recursive; a null or missing folder is a no-op, and a failure is only logged.
        try { if (carpeta != null && Directory.Exists(carpeta)) Directory.Delete(carpeta, true); }
        catch (Exception e) { Registro.Escribir("No se pudo borrar la carpeta temporal " + carpeta + ": " + e.Message); }
    }

    private static string Relativa(string destino, string fichero)
    {
        // Trimming and then appending the separator makes "D:\Copias" and "D:\Copias\" behave
        // alike, and stops "D:\Copias2\x" from matching. For example, "D:\Copias\pg\a.backup"
        // gives "pg/a.backup", while a file outside the destination keeps only its own name.
        string raiz = Path.GetFullPath(destino).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string completo = Path.GetFullPath(fichero);
        return (completo.StartsWith(raiz, StringComparison.OrdinalIgnoreCase) ? completo[raiz.Length..] : Path.GetFileName(completo)).Replace('\\', '/');
    }
}
