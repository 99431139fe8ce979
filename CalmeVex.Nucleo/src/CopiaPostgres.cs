/*
 * Backs up PostgreSQL databases as part of one run. It checks the connection, finds pg_dump and
 * checks its version against the server, then tests that the destination is writable and has
 * enough room. Server-wide roles go first, then each database is dumped in turn. Each dump is
 * written to a .tmp file, listed with pg_restore, hashed with SHA-256 and only then renamed. A
 * failed database is recorded and the loop moves on; cancellation or a stopping error ends the
 * run. Every outcome is written to Registro and Historial, and the ResultadoCopia is returned.
 */
using System.Diagnostics;
using System.Globalization;

namespace CalmeVex.Nucleo;

// Copia las bases de un servidor PostgreSQL con pg_dump, una a una y por separado, cada una a su
// propia carpeta con un dump en formato custom que pg_restore sabe restaurar.
//
// pg_dump escribe en un fichero temporal dentro de la carpeta de la base y solo después de
// comprobarlo se le pone su nombre.
public static class CopiaPostgres
{
    public static async Task<ResultadoCopia> EjecutarAsync(
        Configuracion config,
        IReadOnlyList<string> bases,
        string destino,
        string tipo,
        IProgress<string>? progreso,
        CancellationToken ct)
    {
        var resultado = new ResultadoCopia();
        var reloj = Stopwatch.StartNew();
        var pg = config.Postgres;
        // The password is read once and used both for the server query and for the child
        // processes' environment.
        var contrasena = CredencialesPostgres.Contrasena(pg);

        Registro.Escribir($"--- Copia {tipo} de PostgreSQL: {bases.Count} base(s) a {destino}");

        try
        {
            progreso?.Report("Comprobando la conexión…");
            var servidor = await ServidorPostgres.ConsultarAsync(pg, contrasena, ct).ConfigureAwait(false);

            var herramientas = await HerramientasPostgres.LocalizarAsync(pg, ct).ConfigureAwait(false)
                ?? throw new ErrorClaro(
                    "No se han encontrado las herramientas de PostgreSQL (pg_dump) en este equipo. " +
                    "Indique su carpeta en «Conexión y avisos».");

            // Regla de oro de PostgreSQL: nunca unas herramientas más viejas que el servidor.
            if (herramientas.VersionMayor < servidor.VersionMayor)
                throw new ErrorClaro(
                    $"Las herramientas de copia son de PostgreSQL {herramientas.VersionMayor} y el servidor es " +
                    $"PostgreSQL {servidor.VersionMayor}. Hacen falta unas herramientas iguales o más nuevas que el servidor.");

            Registro.Escribir($"Servidor PostgreSQL {servidor.VersionTexto}; herramientas: {herramientas.VersionTexto} ({herramientas.Carpeta})");

            progreso?.Report("Comprobando la carpeta de destino…");
            ComprobarDestino(destino, bases, servidor);

            // The password goes in the environment rather than on the command line. Together with
            // --no-password, the tools never stop to prompt for it.
            var entorno = new Dictionary<string, string>
            {
                ["PGPASSWORD"] = contrasena,
                // Que pg_dump no se quede esperando para siempre a conectar.
                ["PGCONNECT_TIMEOUT"] = "15",
            };

            // The same connection arguments serve pg_dumpall and pg_dump. pg_restore --list gets
            // none because it only reads a local file.
            var conexion = new[]
            {
                "--host", pg.Servidor,
                "--port", pg.Puerto.ToString(CultureInfo.InvariantCulture),
                "--username", pg.Usuario,
                "--no-password",
            };

            // Computed once, so all files from this run share the same stamp. It has minute
            // resolution, so a second run in the same minute reuses it.
            var sello = DateTime.Now.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture);

            // Primero lo que no pertenece a ninguna base: usuarios, roles y permisos.
            progreso?.Report("Guardando los usuarios y permisos del servidor…");
            // Runs before any database. A failure here only adds a warning; a cancellation
            // propagates to the catch below.
            await CopiarGlobalesAsync(herramientas, conexion, entorno, destino, sello, resultado, ct).ConfigureAwait(false);

            for (var i = 0; i < bases.Count; i++)
            {
                // Checked before each database: a cancel takes effect between dumps as well as
                // inside them. Bases already finished stay in resultado.Bases.
                ct.ThrowIfCancellationRequested();
                progreso?.Report($"Copiando {bases[i]} ({i + 1} de {bases.Count})…");

                var r = await CopiarBaseAsync(herramientas, conexion, entorno, bases[i], destino, sello, progreso, ct)
                    .ConfigureAwait(false);

                resultado.Bases.Add(r);
                // Every database gets a history entry, failed ones included. Seconds are rounded,
                // so 12.6 s is stored as 13.
                Historial.Anotar(new EntradaHistorial
                {
                    Fecha = DateTime.Now,
                    Tipo = tipo,
                    Motor = "PostgreSQL",
                    Base = r.Base,
                    Fichero = r.Fichero,
                    Bytes = r.Bytes,
                    Segundos = (int)Math.Round(r.Duracion.TotalSeconds),
                    Sha256 = r.Sha256,
                    Correcta = r.Correcta,
                    Detalle = r.Detalle,
                });
            }
        }
        catch (OperationCanceledException)
        {
            resultado.Cancelada = true;
            Registro.Escribir("Copia cancelada por el usuario.");
            Historial.Anotar(new EntradaHistorial
            {
                Fecha = DateTime.Now, Tipo = tipo, Motor = "PostgreSQL", Base = "(todas)",
                Correcta = false, Detalle = "Copia cancelada por el usuario.",
            });
        }
        catch (Exception ex)
        {
            // An ErrorClaro message is shown as written; anything else is prefixed. The log
            // receives the full exception text.
            resultado.ErrorGeneral = ex is ErrorClaro ? ex.Message : $"Error inesperado: {ex.Message}";
            Registro.Escribir($"FALLO GENERAL: {ex}");
            Historial.Anotar(new EntradaHistorial
            {
                Fecha = DateTime.Now, Tipo = tipo, Motor = "PostgreSQL", Base = "(todas)",
                Correcta = false, Detalle = resultado.ErrorGeneral,
            });
        }

        // Reached on success, cancellation and general failure alike, so the summary line is
        // always logged.
        resultado.Duracion = reloj.Elapsed;
        Registro.Escribir($"--- Fin de la copia: {(resultado.TodoCorrecto ? "correcta" : "con fallos")}, "
                          + $"{Texto.Tamano(resultado.BytesTotales)}, {Texto.Duracion(resultado.Duracion)}");
        return resultado;
    }

    /// <summary>
    /// Throws ErrorClaro when the destination is empty, not writable, or too small.
    /// </summary>
    private static void ComprobarDestino(string destino, IReadOnlyList<string> bases, InfoServidor servidor)
    {
        if (string.IsNullOrWhiteSpace(destino))
            throw new ErrorClaro("Elija la carpeta donde se guardarán las copias.");

        try
        {
            Directory.CreateDirectory(destino);
            // A GUID in the probe's name keeps it from clashing with a real file. The probe is
            // deleted right after writing.
            var prueba = Path.Combine(destino, "_prueba_escritura_" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(prueba, "CalmeVex");
            File.Delete(prueba);
        }
        catch (Exception ex)
        {
            throw new ErrorClaro(
                $"No se puede escribir en la carpeta de destino ({destino}): " +
                (ex is UnauthorizedAccessException ? "no tiene permiso para escribir en esa carpeta."
                 : ex is DirectoryNotFoundException ? "la carpeta o la unidad no existe."
                 : ex is PathTooLongException ? "el nombre de la carpeta es demasiado largo."
                 : ex.Message), ex);
        }

        // Espacio: lo que ocupan las bases comprimido es un orden de magnitud menos, pero se
        // comprueba contra el tamaño en disco con un colchón, para no quedarse a medias.
        var necesario = (long)(servidor.Bases.Where(b => bases.Contains(b.Nombre)).Sum(b => b.Bytes) * 1.2);
        var libre = EspacioLibre(destino);
        // If free space is unknown (null), the check is skipped.
        if (libre is { } l && l < necesario)
            throw new ErrorClaro(
                $"No hay espacio suficiente en el destino: quedan {Texto.Tamano(l)} libres y la copia puede " +
                $"ocupar hasta {Texto.Tamano(necesario)}.");
    }

    /// <summary>
    /// Returns null for network shares (\\ paths), for paths with no root and on any error, so
    /// callers treat it as unknown.
    /// </summary>
    public static long? EspacioLibre(string carpeta)
    {
        try
        {
            var raiz = Path.GetPathRoot(Path.GetFullPath(carpeta));
            if (string.IsNullOrEmpty(raiz) || raiz.StartsWith(@"\\"))
                return null;
            return new DriveInfo(raiz).AvailableFreeSpace;
        }
        catch { return null; }
    }

    // Los roles y permisos cuelgan del servidor, no de una base: hacen falta para recrear el
    // entorno entero.
    private static async Task CopiarGlobalesAsync(
        HerramientasPostgres h,
        string[] conexion,
        Dictionary<string, string> entorno,
        string destino,
        string sello,
        ResultadoCopia resultado,
        CancellationToken ct)
    {
        // Roles go in the _servidor subfolder. A second run in the same minute replaces the file
        // because of the move with overwrite.
        var carpeta = Path.Combine(destino, "_servidor");
        var final = Path.Combine(carpeta, $"servidor_{sello}.sql");
        var temporal = final + ".tmp";

        try
        {
            Directory.CreateDirectory(carpeta);
            var args = conexion.Concat(new[] { "--globals-only", "--file", temporal }).ToList();
            var r = await Proceso.EjecutarAsync(h.PgDumpAll, args, entorno, ct).ConfigureAwait(false);

            // Si falla, se reintenta sin las contraseñas de los roles antes de rendirse.
            if (r.Codigo != 0)
            {
                Registro.Escribir("pg_dumpall --globals-only fallo, se reintenta sin contrasenas de roles: " + r.Error.Trim());
                // The retry reuses the same argument list with one more option. If this attempt
                // also fails, the exception below is thrown.
                args.Add("--no-role-passwords");
                r = await Proceso.EjecutarAsync(h.PgDumpAll, args, entorno, ct).ConfigureAwait(false);
            }

            // An exit code of 0 is not enough: an absent or empty file also counts as failure.
            if (r.Codigo != 0 || !File.Exists(temporal) || new FileInfo(temporal).Length == 0)
                throw new Exception(r.Error.Trim().Length > 0 ? r.Error.Trim() : "pg_dumpall no generó el fichero.");

            File.Move(temporal, final, overwrite: true);
            Registro.Escribir("Usuarios y permisos guardados en " + final);
        }
        catch (OperationCanceledException)
        {
            // The temporary file is deleted, but the cancellation still goes up and stops the
            // whole run.
            Borrar(temporal);
            throw;
        }
        catch (Exception ex)
        {
            // Guardar usuarios y permisos es secundario: si falla no se para la copia.
            Borrar(temporal);
            // Any other failure is downgraded to a warning on the run, and the copy continues.
            resultado.Avisos.Add("No se pudieron guardar los usuarios y permisos del servidor. Las bases se copian igualmente.");
            Registro.Escribir("AVISO usuarios y permisos: " + ex.Message);
        }
    }

    private static async Task<ResultadoBase> CopiarBaseAsync(
        HerramientasPostgres h,
        string[] conexion,
        Dictionary<string, string> entorno,
        string nombreBase,
        string destino,
        string sello,
        IProgress<string>? progreso,
        CancellationToken ct)
    {
        var reloj = Stopwatch.StartNew();
        var r = new ResultadoBase { Base = nombreBase };
        // The folder name and the file name prefix both come from the database name, so each
        // database gets its own folder.
        var carpeta = Texto.NombreFichero(nombreBase);
        var dondeBase = Path.Combine(destino, carpeta);
        var final = Path.Combine(dondeBase, $"{carpeta}_{sello}.dump");
        // If the name is taken, the seconds are appended. For example, …_1530.dump becomes
        // …_153007.dump. The encrypted name is checked too.
        if (File.Exists(final) || File.Exists(final + Cifrado.Sufijo))
            final = Path.Combine(dondeBase, $"{carpeta}_{sello}{DateTime.Now.ToString("ss", CultureInfo.InvariantCulture)}.dump");
        var temporal = final + ".tmp";

        try
        {
            Directory.CreateDirectory(dondeBase);

            var r1 = await Proceso.EjecutarAsync(h.PgDump,
                conexion.Concat(new[] { "--format=custom", "--file", temporal, nombreBase }),
                entorno, ct).ConfigureAwait(false);

            if (r1.Codigo != 0)
                throw new Exception(Resumir(r1.Error, $"pg_dump terminó con el código {r1.Codigo}"));

            if (!File.Exists(temporal) || new FileInfo(temporal).Length == 0)
                throw new Exception("pg_dump no generó el fichero de copia.");

            // Un aviso no es un fallo: la copia se da por buena si el fichero está entero y se va a comprobar.
            if (r1.Error.Trim().Length > 0)
                Registro.Escribir($"pg_dump {nombreBase} (avisos): {r1.Error.Trim()}");

            // La comprobación: pg_restore tiene que leer el índice del fichero y encontrar objetos.
            progreso?.Report($"Comprobando la copia de {nombreBase}…");
            var r2 = await Proceso.EjecutarAsync(h.PgRestore, new[] { "--list", temporal }, null, ct).ConfigureAwait(false);
            // Non-empty lines that are not ';' comment lines are counted as objects. For example,
            // a listing with 6 comment lines and 40 entries gives 40.
            var objetos = r2.Salida.Split('\n').Count(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith(';'));

            if (r2.Codigo != 0)
                throw new Exception("La copia no supera la comprobación: " + Resumir(r2.Error, $"pg_restore --list terminó con el código {r2.Codigo}"));

            if (objetos == 0)
                throw new Exception("La copia no supera la comprobación: el fichero no contiene ningún objeto.");

            // The hash is taken from the .tmp file before the rename, so it describes the very
            // file that ends up under the final name.
            using (var fs = File.OpenRead(temporal))
            {
                r.Sha256 = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(fs, ct).ConfigureAwait(false));
            }

            // There is no overwrite here. If the name appeared in the meantime, the move throws
            // and the catch below marks this base as failed.
            File.Move(temporal, final);
            r.Fichero = final;
            r.Bytes = new FileInfo(final).Length;
            r.Correcta = true;
            r.Detalle = $"Copia comprobada ({objetos} objetos).";
            Registro.Escribir($"OK {nombreBase}: {final}, {r.Bytes} bytes, {objetos} objetos, SHA-256 {r.Sha256}");
        }
        catch (OperationCanceledException)
        {
            // Cancellation removes the partial dump and goes up to EjecutarAsync, which marks the
            // whole run as cancelled.
            Borrar(temporal);
            throw;
        }
        catch (Exception ex)
        {
            // Other errors stay inside this base: the result comes back with Correcta false, and
            // the loop goes on to the next database.
            Borrar(temporal);
            r.Correcta = false;
            r.Detalle = ex.Message;
            Registro.Escribir($"FALLO {nombreBase}: {ex.Message}");
        }

        // Set on success and failure alike, so the history always has a time.
        r.Duracion = reloj.Elapsed;
        return r;
    }

    // El mensaje entero puede ser una página: bastan las tres primeras líneas.
    private static string Resumir(string error, string porDefecto)
    {
        // Blank lines are dropped, the first three are joined with spaces, and the text is cut at
        // 400 characters with an ellipsis. An error with no text yields porDefecto.
        var lineas = error.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (lineas.Count == 0) return porDefecto;
        var uno = string.Join(" ", lineas.Take(3));
        return uno.Length > 400 ? uno[..400] + "…" : uno;
    }

    private static void Borrar(string fichero)
    {
        // Cleanup never throws: a file that cannot be deleted is left as it is.
        try { if (File.Exists(fichero)) File.Delete(fichero); } catch { }
    }
}
