/*
 * Finds backup files by name in a folder and its direct subfolders and restores a PostgreSQL dump
 * through the pg_restore tool and SQL run on the server. Buscar collects candidates through
 * Interpretar and the packages, and the caller passes one of them to EjecutarAsync. EjecutarAsync
 * first validates the file with pg_restore, then creates an empty database with the dump's
 * encoding and, where it can, the original's collation. It restores into that database and
 * compares its table count with the dump's. Only after that, if asked, does it swap the restored
 * database in by renaming. Every outcome is written to Historial, and a database that was created
 * but not kept is dropped at the end.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CalmeVex.Nucleo;

/// <summary>
/// Restauración de una copia de PostgreSQL en un servidor local.
/// </summary>
/// <remarks>
/// Siempre a una base distinta primero: se crea <c>&lt;base&gt;_restaurada_&lt;fecha&gt;</c>, se restaura el
/// fichero con pg_restore, se comprueban las tablas y solo si todo ha ido bien se hace la substitución,
/// dejando la base de partida con otro nombre por si hay que deshacer. Nada más empezar se mira que el
/// fichero sea una copia válida de PostgreSQL.
/// </remarks>
public static class RestauracionPostgres
{
    /// <summary>
    /// The name has the form base_yyyyMMdd_HHmm with optional seconds, then dump, bak or zip,
    /// optionally followed by .cifrada.zip. The base group is greedy, so the date used is always
    /// the last one before the extension.
    /// </summary>
    private static readonly Regex NombreCopia = new(
        @"^(?<base>.+)_(?<dia>\d{8})_(?<hora>\d{4})(?<seg>\d{2})?\.(?<ext>dump|bak|zip)(?<cif>\.cifrada\.zip)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Interpreta el nombre de una copia para saber de qué base ha salido y cuándo.</summary>
    /// <remarks>Los documentos son un zip y solo cuentan si el nombre lleva "_documentos".</remarks>
    public static CopiaEncontrada? Interpretar(string nombreFichero, long bytes, string ruta)
    {
        Match m = NombreCopia.Match(nombreFichero);
        if (!m.Success) return null;

        // Missing seconds become "00". TryParseExact rejects impossible values such as month 13 or
        // hour 25, so such names are not treated as copies.
        if (!DateTime.TryParseExact(m.Groups["dia"].Value + m.Groups["hora"].Value + (m.Groups["seg"].Success ? m.Groups["seg"].Value : "00"), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fecha))
            return null;

        string ext = m.Groups["ext"].Value.ToLowerInvariant();
        // A plain zip counts only as a documents copy. An encrypted dump keeps ext "dump", because
        // the .cifrada.zip suffix is captured apart in the cif group.
        if (ext == "zip" && !m.Groups["base"].Value.Contains("_documentos", StringComparison.OrdinalIgnoreCase))
            return null;

        // The engine label comes from the extension alone: bak gives SQL Server, zip gives
        // Documentos, and dump gives PostgreSQL.
        return new CopiaEncontrada(
            m.Groups["base"].Value,
            fecha,
            bytes,
            ruta,
            ext == "bak" ? "SQL Server" : ext == "zip" ? "Documentos" : "PostgreSQL",
            m.Groups["cif"].Success,
            null);
    }

    /// <summary>
    /// Busca copias en la carpeta indicada y en sus subcarpetas directas, que es dónde caen con la organización
    /// por clase. En la raíz hay además paquetes Copia_*.zip con varios tipos.
    /// </summary>
    public static List<CopiaEncontrada> Buscar(string carpeta)
    {
        var encontradas = new List<CopiaEncontrada>();
        try
        {
            if (string.IsNullOrWhiteSpace(carpeta) || !Directory.Exists(carpeta)) return encontradas;

            // The list is the root plus its immediate subfolders only, with no deeper recursion.
            string[] dirs = [carpeta, .. Directory.GetDirectories(carpeta)];
            foreach (string fichero in dirs.SelectMany(d =>
            {
                // A folder that cannot be read yields no files instead of ending the whole search.
                try
                {
                    // De los zip ordinarios solo interesan los de documentos y los cifrados.
                    return Directory.GetFiles(d, "*.dump", SearchOption.TopDirectoryOnly)
                        .Concat(Directory.GetFiles(d, "*.bak", SearchOption.TopDirectoryOnly))
                        .Concat(Directory.GetFiles(d, "*_documentos*.zip", SearchOption.TopDirectoryOnly))
                        .Concat(Directory.GetFiles(d, "*.cifrada.zip", SearchOption.TopDirectoryOnly))
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                }
                catch { return Array.Empty<string>(); }
            }))
            {
                // Interpretar returns null for names that do not fit the pattern, so the wildcard
                // search only narrows the candidates.
                var c = Interpretar(Path.GetFileName(fichero), new FileInfo(fichero).Length, fichero);
                if (c != null) encontradas.Add(c);
            }

            // Lo mismo dentro de los paquetes Copia_*.zip.
            foreach (string paquete in Directory.GetFiles(carpeta, "Copia_*.zip", SearchOption.TopDirectoryOnly).Where(Paquete.EsPaquete))
                encontradas.AddRange(Paquete.Listar(paquete));
        }
        catch (Exception ex) { Registro.Escribir("Buscar copias en " + carpeta + ": " + ex.Message); }

        // Newest copies come first, and copies with the same time are ordered by base name. On an
        // outer exception, whatever was gathered before it is still returned.
        return encontradas.OrderByDescending(c => c.Fecha).ThenBy(c => c.Base).ToList();
    }

    /// <summary>Nombre para una base que no existe, añadiendo las veces que haga falta si ese también está cogido.</summary>
    public static string NombreNuevo(string nombreBase, IEnumerable<string> existentes)
    {
        // The comparison ignores case, so a name already taken with different casing also counts
        // as taken.
        var ocupados = existentes.ToHashSet(StringComparer.OrdinalIgnoreCase);
        string candidata = nombreBase + "_restaurada_" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        if (!ocupados.Contains(candidata)) return candidata;
        // The first free name among candidata_2, candidata_3 and so on is returned. The set is
        // finite, so the loop always ends.
        for (int n = 2; ; n++)
            if (!ocupados.Contains(candidata + "_" + n)) return candidata + "_" + n;
    }

    /// <summary>
    /// Never throws for a failed restore. Failures and cancellation come back through Correcta,
    /// Cancelada, Detalle and Avisos.
    /// </summary>
    public static async Task<ResultadoRestauracion> EjecutarAsync(
        Configuracion config, CopiaEncontrada copia, bool encima,
        IProgress<string>? progreso, CancellationToken ct)
    {
        var r = new ResultadoRestauracion();
        var reloj = Stopwatch.StartNew();
        var pg = config.Postgres;
        string clave = CredencialesPostgres.Contrasena(pg);
        var admin = CredencialesPostgres.DelAdministrador();
        // The admin account only replaces the user and password. Server, port and the tools folder
        // stay those of the configuration.
        if (admin != null)
        {
            // Restauración interactiva: se usa la cuenta de administración pedida al empezar.
            pg = new ConfigPostgres { Servidor = pg.Servidor, Puerto = pg.Puerto, Usuario = admin.Usuario, CarpetaHerramientas = pg.CarpetaHerramientas };
            clave = admin.Clave;
            Registro.Escribir("Restauracion con las credenciales de administrador del instalador.");
        }
        // Holds the name of a database this call has created and must drop if it is not kept. It
        // stays empty until CREATE DATABASE succeeds.
        string creada = "";
        Registro.Escribir($"--- Restauracion de {copia.Ruta} ({(encima ? "encima de " + copia.Base : "en base nueva")})");
        try
        {
            progreso?.Report("Comprobando la copia…");
            if (!File.Exists(copia.Ruta)) throw new ErrorClaro("El fichero de la copia ya no existe: " + copia.Ruta);

            var info = await ServidorPostgres.ConsultarAsync(pg, clave, ct).ConfigureAwait(false);
            var herramientas = await HerramientasPostgres.LocalizarAsync(pg, ct).ConfigureAwait(false)
                ?? throw new ErrorClaro("No se han encontrado las herramientas de PostgreSQL (pg_restore) en este equipo.");

            // Lo primero, y sin tocar nada, asegurarse de que el fichero es de PostgreSQL.
            var list = await Proceso.EjecutarAsync(herramientas.PgRestore, ["--list", copia.Ruta], ct: ct).ConfigureAwait(false);
            // A nonzero exit of pg_restore --list means the file is not a readable archive.
            // Nothing has been created on the server yet.
            if (list.Codigo != 0)
                throw new ErrorClaro("El fichero no es una copia válida: " + PrimerasLineas(list.Error));

            // Cuántas tablas son las que trae la propia copia, para luego comprobar contra ellas
            // y no contra una lista dibujada a mano.
            int tablasCopia = list.Salida.Split('\n').Count(l => Regex.IsMatch(l, @"^\d+; \d+ \d+ TABLE (?!DATA)"));

            // Codificación con la que se grabó la base original, para crear la nueva igual.
            var sql = await Proceso.EjecutarAsync(herramientas.PgRestore, ["--file=-", "--schema-only", "--table=__ninguna__", copia.Ruta], ct: ct).ConfigureAwait(false);
            // With --schema-only and a table name matched by nothing, the script holds only the
            // header SET lines, where the encoding is read. When no encoding is found, UTF8 is
            // used.
            var codificacion = Regex.Match(sql.Salida, @"SET client_encoding = '([A-Za-z0-9_]+)'");
            string codificacionCopia = codificacion.Success ? codificacion.Groups[1].Value : "UTF8";

            var existentes = info.Bases.Select(b => b.Nombre).ToList();
            bool hay = existentes.Contains(copia.Base, StringComparer.OrdinalIgnoreCase);

            // Si se quiere encima pero no existe la original, se restaura con su propio nombre.
            if (encima && !hay) encima = false;

            var sello = DateTime.Now.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture);
            // Over the original, the restore goes to a temporary name that is renamed later.
            // Otherwise it keeps the original name if that is free, or gets a new name from
            // NombreNuevo.
            string destino = encima
                ? copia.Base + "_tmp_restaura_" + sello
                : hay ? NombreNuevo(copia.Base, existentes) : copia.Base;

            // Misma ordenación que la base original.
            string locale = "";
            // Collation is copied only when the original database exists on this server. Otherwise
            // the server default is used.
            if (hay)
            {
                var loc = await ServidorPostgres.PrimeraFilaAsync(pg, clave, "postgres",
                    "SELECT datcollate, datctype FROM pg_database WHERE datname = " + ServidorPostgres.Literal(copia.Base), ct).ConfigureAwait(false);
                if (loc != null && loc[0] != null && loc[1] != null)
                    locale = " LC_COLLATE " + ServidorPostgres.Literal(loc[0]!) + " LC_CTYPE " + ServidorPostgres.Literal(loc[1]!);
            }

            progreso?.Report("Creando la base " + destino + "…");
            // template0 is required by PostgreSQL when the encoding or locale differ from
            // template1's.
            string crear = "CREATE DATABASE " + ServidorPostgres.Identificador(destino) +
                           " TEMPLATE template0 ENCODING " + ServidorPostgres.Literal(codificacionCopia);
            // The retry without locale happens only when a locale was added. A failure of the
            // plain command, or a cancellation, goes to the outer handlers.
            try
            {
                await ServidorPostgres.EjecutarAsync(pg, clave, "postgres", crear + locale, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException && locale.Length > 0)
            {
                // Si no se puede con esa ordenación se reintenta con la del servidor.
                Registro.Escribir("CREATE DATABASE con la ordenacion de la original fallo, se reintenta con la del servidor: " + ex.Message);
                await ServidorPostgres.EjecutarAsync(pg, clave, "postgres", crear, ct).ConfigureAwait(false);
            }
            // Set only now, so a failed CREATE never leads to a DROP of a database that was not
            // made here.
            creada = destino;

            progreso?.Report("Restaurando los datos en " + destino + "…");
            // The password goes through the environment, and --no-password stops pg_restore from
            // waiting for one to be typed. PGCONNECT_TIMEOUT limits each connection attempt to 15
            // seconds.
            var env = new Dictionary<string, string>
            {
                ["PGPASSWORD"] = clave,
                ["PGCONNECT_TIMEOUT"] = "15"
            };
            var args = new[]
            {
                "--host", pg.Servidor, "--port", pg.Puerto.ToString(CultureInfo.InvariantCulture),
                "--username", pg.Usuario, "--no-password", "--no-owner",
                "--dbname", destino, copia.Ruta
            };
            // A nonzero exit code does not stop the flow here. The table count below decides
            // whether the result is accepted.
            ResultadoProceso rest = await Proceso.EjecutarAsync(herramientas.PgRestore, args, env, ct).ConfigureAwait(false);
            if (rest.Error.Trim().Length > 0) Registro.Escribir("pg_restore: " + rest.Error.Trim());

            // Comprobar contra la propia copia. No hay una lista fija de tablas que tenga que estar:
            // si la copia trae 201, se espera que la restauración deje 201.
            progreso?.Report("Comprobando los datos restaurados…");
            // Ordinary and partitioned tables are counted, leaving out system and TOAST schemas,
            // to match the TABLE lines counted from the archive.
            var conteo = await ServidorPostgres.PrimeraFilaAsync(pg, clave, destino,
                "SELECT count(*) FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace " +
                "WHERE c.relkind IN ('r','p') AND n.nspname NOT IN ('pg_catalog','information_schema') AND n.nspname NOT LIKE 'pg_toast%'", ct).ConfigureAwait(false);
            int tablasBase = int.Parse(conteo?[0] ?? "0", CultureInfo.InvariantCulture);

            // Los errores que pg_restore lleva en su propia salida de error aun siendo exitosa la orden.
            var errores = rest.Error.Split('\n').Select(l => l.Trim())
                .Where(l => Regex.IsMatch(l, @"^pg_restore: (error|ERROR)", RegexOptions.CultureInvariant)).ToList();

            // Only fewer tables is fatal, and equal or more is accepted. The exception leaves
            // creada set, so the half-restored database is dropped at the end.
            if (tablasBase < tablasCopia)
                throw new ErrorClaro($"La base restaurada tiene {tablasBase} tablas y la copia {tablasCopia}. No se da por buena. " + PrimerasLineas(rest.Error));

            // Past the count check, errors only add a warning and the restored database is kept.
            if (rest.Codigo != 0 || errores.Count > 0)
            {
                // No se borra la base a medias por si alguien quiere mirarla; se dice claro.
                var ext = Regex.Matches(rest.Error, @"CREATE EXTENSION (?:IF NOT EXISTS )?""?([A-Za-z0-9_]+)""?")
                    .Select(x => x.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                string quien = ext.Count > 0
                    ? "Entre ellos, la extensión " + string.Join(", ", ext) + ", que solo puede instalar un administrador de PostgreSQL. Avise a Alrorel para completarla."
                    : "Suelen ser permisos de usuarios que no existen en este servidor.";
                // Math.Max reports at least one element when pg_restore exited with an error but
                // printed no line matching the pattern.
                r.Avisos.Add($"Las {tablasBase} tablas y sus datos están restaurados, pero {Math.Max(errores.Count, 1)} elemento(s) de la copia no se pudieron aplicar. {quien}");
            }

            if (encima)
            {
                progreso?.Report("Comprobando que nadie está usando la base…");
                // The query excludes this call's own session, so only other clients block the
                // swap.
                int conectados = int.Parse((await ServidorPostgres.PrimeraFilaAsync(pg, clave, "postgres",
                    "SELECT count(*) FROM pg_stat_activity WHERE datname = " + ServidorPostgres.Literal(copia.Base) + " AND pid <> pg_backend_pid()", ct).ConfigureAwait(false))?[0] ?? "0", CultureInfo.InvariantCulture);
                // The error leaves creada set to the temporary name, so the temporary database is
                // dropped and the original is untouched.
                if (conectados > 0)
                    throw new ErrorClaro($"Hay {conectados} conexión(es) abiertas con la base {copia.Base}. Cierre el programa en todos los puestos y vuelva a intentarlo. Sus datos actuales no se han tocado.");

                // Substitución: la actual se guarda con otro nombre y la restaurada ocupa su lugar.
                var anterior = copia.Base + "_anterior_" + sello;
                progreso?.Report("Guardando la base anterior y poniendo la restaurada en su lugar…");
                // The original is renamed first so that its name is free. This step still honours
                // cancellation, because nothing has changed yet if it is stopped.
                await ServidorPostgres.EjecutarAsync(pg, clave, "postgres",
                    "ALTER DATABASE " + ServidorPostgres.Identificador(copia.Base) + " RENAME TO " + ServidorPostgres.Identificador(anterior), ct).ConfigureAwait(false);
                try
                {
                    // CancellationToken.None stops a cancellation from leaving the swap half done.
                    await ServidorPostgres.EjecutarAsync(pg, clave, "postgres",
                        "ALTER DATABASE " + ServidorPostgres.Identificador(destino) + " RENAME TO " + ServidorPostgres.Identificador(copia.Base), CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                    // Se deja todo como estaba antes de tocar nada.
                    await ServidorPostgres.EjecutarAsync(pg, clave, "postgres",
                        "ALTER DATABASE " + ServidorPostgres.Identificador(anterior) + " RENAME TO " + ServidorPostgres.Identificador(copia.Base), CancellationToken.None).ConfigureAwait(false);
                    // creada still holds the temporary name after the rethrow, so that database is
                    // dropped by the cleanup below.
                    throw;
                }
                // Clearing creada keeps the cleanup below from dropping the database that now
                // holds the original name.
                creada = ""; // ya tiene su nombre bueno, no se borra.
                r.BaseFinal = copia.Base;
                r.BaseAnterior = anterior;
                r.Detalle = $"Restaurada encima de {copia.Base} ({tablasBase} tablas). La base anterior se conserva como {anterior}.";
            }
            else
            {
                // Cleared here too, because a restore into a new name is kept as the result.
                creada = ""; // la base restaurada se queda con su nombre nuevo.
                r.BaseFinal = destino;
                r.Detalle = $"Restaurada en la base {destino} ({tablasBase} tablas).";
            }

            r.Correcta = true;
            Registro.Escribir("OK restauracion: " + r.Detalle);
        }
        catch (OperationCanceledException)
        {
            // Reached when cancellation happens before the swap. Any database created so far is
            // dropped below.
            r.Cancelada = true;
            r.Detalle = "Restauración cancelada. Sus datos actuales no se han tocado.";
            Registro.Escribir("Restauracion cancelada.");
        }
        catch (Exception ex)
        {
            // ErrorClaro messages are shown as they are, and any other exception gets a generic
            // prefix. The full exception goes to the log.
            r.Detalle = ex is ErrorClaro ? ex.Message : "Error inesperado: " + ex.Message;
            Registro.Escribir("FALLO restauracion: " + ex);
        }

        // Si la base se creó y no se llegó a usar (error a medias, cancelación), se quita para no dejar basura.
        if (creada.Length > 0)
        {
            try
            {
                // CancellationToken.None lets the cleanup run even after a cancellation.
                await ServidorPostgres.EjecutarAsync(pg, clave, "postgres",
                    "DROP DATABASE IF EXISTS " + ServidorPostgres.Identificador(creada), CancellationToken.None).ConfigureAwait(false);
                Registro.Escribir("Base a medias eliminada: " + creada);
            }
            catch (Exception ex)
            {
                // A failed drop is reported but does not change Correcta.
                r.Avisos.Add("Ha quedado en el servidor la base a medias " + creada + ". Puede eliminarla un técnico.");
                Registro.Escribir("No se pudo eliminar la base a medias " + creada + ": " + ex.Message);
            }
        }

        r.Duracion = reloj.Elapsed;
        // Every run is recorded, including failures and cancellations. The base recorded is the
        // final name on success and the copy's base otherwise.
        Historial.Anotar(new EntradaHistorial
        {
            Fecha = DateTime.Now, Tipo = "Restauracion", Motor = "PostgreSQL",
            Base = r.Correcta ? r.BaseFinal : copia.Base, Fichero = copia.Ruta,
            Bytes = copia.Bytes, Segundos = (int)Math.Round(r.Duracion.TotalSeconds),
            Correcta = r.Correcta, Detalle = r.Detalle
        });
        return r;
    }

    /// <summary>Primeras líneas útiles del error, para no volcar el fichero de salida entero.</summary>
    private static string PrimerasLineas(string error)
    {
        // Keeps the first three non-empty trimmed lines and joins them with spaces.
        var lineas = error.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(3);
        var texto = string.Join(" ", lineas);
        if (texto.Length == 0) texto = "sin detalle.";
        // Text over 400 characters is cut to 400 and gets an ellipsis, and empty input gives "sin
        // detalle.".
        return texto.Length > 400 ? texto[..400] + "…" : texto;
    }
}
