/*
 * Restores a SQL Server backup file either as a new database or over an existing one, by restoring
 * into a temporary database and then swapping names. Every configured server first reads the
 * backup header. Servers running the instance that made the backup are verified first, and the
 * first server that verifies the backup does all later work. The restore gets its own name and
 * file paths, and names are swapped only after a session check, with a rollback if the second
 * rename fails. A database left half-created is dropped at the end, and the outcome is written to
 * the history.
 */
namespace CalmeVex.Nucleo;

using System.Diagnostics;
using System.Globalization;

/// <summary>
/// Restauración de una copia de SQL Server, en una base nueva o encima de la existente.
/// </summary>
public static class RestauracionSqlServer
{
    /// <param name="copia">Copia elegida.</param>
    /// <param name="encima">
    /// true  = se sustituye la propia base que se restaura.
    /// false = se deja al lado con un nombre nuevo.
    /// </param>
    public static async Task<ResultadoRestauracion> EjecutarAsync(
        Configuracion config, CopiaEncontrada copia, bool encima,
        IProgress<string>? progreso, CancellationToken ct)
    {
        ResultadoRestauracion r = new();
        var reloj = Stopwatch.StartNew();
        ConfigSqlServer sql = config.SqlServer;

        // Fuera del bloque para poder limpiar después la base a medias.
        string servidor = "";
        // Holds the name of a database this run has created but not yet handed over, and is
        // cleared once that database is final, so the cleanup at the end drops only leftovers; the
        // cleanup also needs servidor to be set, so nothing is dropped before a server is chosen.
        string creada = "";

        Registro.Escribir($"--- Restauracion SQL Server de {copia.Ruta} ({(encima ? "encima de " + copia.Base : "en base nueva")})");

        try
        {
            if (!File.Exists(copia.Ruta)) throw new ErrorClaro($"El fichero de la copia ya no existe: {copia.Ruta}");
            if (sql.Servidores.Count == 0) throw new ErrorClaro("No hay ningún SQL Server configurado en este equipo.");

            progreso?.Report("Comprobando la copia…");

            // Primero el servidor en cuya instancia se hizo la copia, y los demás después.
            List<(string Servidor, bool Propio)> capaces = new();
            List<string> motivos = new();
            // Every configured server is asked for the header; a failure only adds a reason for
            // the final message, while cancellation still ends the whole restore.
            foreach (string candidato in sql.Servidores)
            {
                try
                {
                    var cabecera = await ServidorSql.FilasAsync(sql, candidato, "RESTORE HEADERONLY FROM DISK = " + ServidorSql.Literal(copia.Ruta), ct).ConfigureAwait(false);
                    if (cabecera.Count == 0)
                    {
                        motivos.Add(candidato + ": la cabecera no devuelve datos.");
                        continue;
                    }
                    string origen = cabecera[0].GetValueOrDefault("ServerName") ?? "";
                    // The instance is whatever follows the first backslash of ServerName:
                    // "PC1\SQLEXPRESS" gives "SQLEXPRESS", and "PC1" gives an empty string for a
                    // default instance.
                    string instancia = origen.Contains('\\') ? origen[(origen.IndexOf('\\') + 1)..] : "";
                    // Only the instance part is compared, case-insensitively, and not the machine
                    // name: a backup from "PC1\SQLEXPRESS" matches candidate
                    // "localhost\sqlexpress", a backup from "PC1" matches only candidates with no
                    // backslash, and an empty ServerName never matches.
                    bool propio = origen.Length > 0
                        && (instancia.Length == 0
                            ? !candidato.Contains('\\')
                            : candidato.EndsWith("\\" + instancia, StringComparison.OrdinalIgnoreCase));
                    capaces.Add((candidato, propio));
                    Registro.Escribir($"Cabecera leida en {candidato}: copia hecha en {origen}, base {cabecera[0].GetValueOrDefault("DatabaseName")}. Es su instancia: {propio}");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Only the first line of the server message is kept, so the joined reasons
                    // stay short.
                    motivos.Add(candidato + ": " + ex.Message.Split('\n')[0].Trim());
                    Registro.Escribir($"RESTORE HEADERONLY en {candidato} fallo: {ex}");
                }
            }
            // Ordering by the bool descending puts matching instances first, and the stable sort
            // keeps configuration order within each group; the loop stops at the first server
            // whose VERIFYONLY succeeds.
            foreach (var (candidato, _) in capaces.OrderByDescending(x => x.Propio))
            {
                try
                {
                    await ServidorSql.EjecutarAsync(sql, candidato, "RESTORE VERIFYONLY FROM DISK = " + ServidorSql.Literal(copia.Ruta), ct).ConfigureAwait(false);
                    servidor = candidato;
                    break;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    motivos.Add(candidato + ": " + ex.Message.Split('\n')[0].Trim());
                    Registro.Escribir($"RESTORE VERIFYONLY en {candidato} fallo: {ex}");
                }
            }
            if (servidor.Length == 0)
                throw new ErrorClaro("Ningún SQL Server de este equipo puede leer esa copia. " + string.Join(" | ", motivos));

            // In this method the server info is used only for the version text in the success log.
            var info = await ServidorSql.ConsultarAsync(sql, servidor, ct).ConfigureAwait(false);
            var basesServidor = (await ServidorSql.FilasAsync(sql, servidor, "SELECT name FROM sys.databases", ct).ConfigureAwait(false)).Select(f => f["name"] ?? "").ToList();
            bool basePresente = basesServidor.Contains(copia.Base, StringComparer.OrdinalIgnoreCase);
            // Restoring "over" a database the server does not have falls back to a plain restore,
            // which then keeps the backup's own database name.
            if (encima && !basePresente) encima = false;

            // 1. Nombre de destino.
            string sello = DateTime.Now.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture);
            // Three cases: over an existing database gives Base_tmp_restaura_ plus the
            // yyyyMMdd_HHmm stamp; a name already taken gets a new name chosen against the
            // server's list; otherwise the backup's own name is used.
            string destino = encima ? copia.Base + "_tmp_restaura_" + sello
                           : basePresente ? RestauracionPostgres.NombreNuevo(copia.Base, basesServidor)
                           : copia.Base;

            // 2. MOVE ... TO — destino único por fichero.
            var ficheros = await ServidorSql.FilasAsync(sql,
                servidor, "RESTORE FILELISTONLY FROM DISK = " + ServidorSql.Literal(copia.Ruta), ct).ConfigureAwait(false);
            string carpetaDatos = await ServidorSql.CarpetaDatosAsync(sql, servidor, ct).ConfigureAwait(false);
            List<string> moves = new();
            // Counters give every logical file a distinct physical name: the first data file
            // becomes destino.mdf and the second destino_2.ndf, because nDatos is already 2 when
            // it is formatted; the first log becomes destino_log.ldf and the second
            // destino_log2.ldf; other types become destino_otros1 and so on. A row with no Type
            // counts as data.
            int nDatos = 0, nLog = 0, nOtros = 0;
            foreach (var f in ficheros)
            {
                string logico = f.GetValueOrDefault("LogicalName") ?? "";
                string tipo = (f.GetValueOrDefault("Type") ?? "D").ToUpperInvariant();
                string fisico = tipo switch
                {
                    "L" => (nLog++ == 0 ? destino + "_log.ldf" : destino + $"_log{nLog}.ldf"),
                    "D" => (nDatos++ == 0 ? destino + ".mdf" : destino + $"_{nDatos}.ndf"),
                    _ => destino + $"_otros{++nOtros}"
                };
                moves.Add("MOVE " + ServidorSql.Literal(logico) + " TO " + ServidorSql.Literal(Path.Combine(carpetaDatos, Texto.NombreFichero(fisico))));
            }

            // 3. La restauración.
            progreso?.Report("Restaurando los datos en " + destino + "…");
            // Set before the RESTORE is sent, so a restore that fails or is cancelled part-way
            // still leaves a name for the cleanup to drop.
            creada = destino;
            await ServidorSql.EjecutarAsync(sql, servidor,
                $"RESTORE DATABASE {ServidorSql.Identificador(destino)} " +
                $"FROM DISK = {ServidorSql.Literal(copia.Ruta)} " +
                $"WITH {string.Join(", ", moves)}, RECOVERY", ct).ConfigureAwait(false);

            progreso?.Report("Comprobando los datos restaurados…");
            // The table count only goes into the result text; a null result prints as an empty
            // count.
            string? tablas = await ServidorSql.EscalarAsync(sql,
                servidor, "SELECT COUNT(*) FROM " + ServidorSql.Identificador(destino) + ".sys.tables", ct).ConfigureAwait(false);

            if (encima)
            {
                // 4. Ninguna sesión abierta sobre la base.
                progreso?.Report("Comprobando que nadie está usando la base…");
                // Counts sessions on the live database other than this connection, and a null
                // result is read as "0". This runs before any rename, so when it fails the live
                // database is untouched and the temporary copy is dropped by the cleanup.
                int sesiones = int.Parse(await ServidorSql.EscalarAsync(sql,
                    servidor,
                    "SELECT COUNT(*) FROM master.sys.sysprocesses WHERE dbid = DB_ID(" + ServidorSql.Literal(copia.Base) + ") AND spid <> @@SPID", ct).ConfigureAwait(false) ?? "0", CultureInfo.InvariantCulture);
                if (sesiones > 0)
                    throw new ErrorClaro($"Hay {sesiones} conexión(es) abiertas con la base {copia.Base}. Cierre el programa en todos los puestos y vuelva a intentarlo. Sus datos actuales no se han tocado.");

                // 5. Intercambiar los nombres.
                string anterior = copia.Base + "_anterior_" + sello;
                progreso?.Report("Guardando la base anterior y poniendo la restaurada en su lugar…");
                // The first rename still honours cancellation, but the second and the rollback run
                // with CancellationToken.None, so a cancel cannot strike between them and leave no
                // database under the original name.
                await ServidorSql.EjecutarAsync(sql, servidor,
                    "ALTER DATABASE " + ServidorSql.Identificador(copia.Base) + " MODIFY NAME = " + ServidorSql.Identificador(anterior), ct).ConfigureAwait(false);
                try
                {
                    await ServidorSql.EjecutarAsync(sql, servidor,
                        "ALTER DATABASE " + ServidorSql.Identificador(destino) + " MODIFY NAME = " + ServidorSql.Identificador(copia.Base),
                        CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                    // Puts the live database back under its own name; after the rethrow, creada
                    // still names the temporary database, so the cleanup drops it.
                    await ServidorSql.EjecutarAsync(sql, servidor,
                        "ALTER DATABASE " + ServidorSql.Identificador(anterior) + " MODIFY NAME = " + ServidorSql.Identificador(copia.Base),
                        CancellationToken.None).ConfigureAwait(false);
                    throw;
                }
                // The restored database is now live, so it must no longer be a target for the
                // cleanup.
                creada = "";
                r.BaseFinal = copia.Base;
                r.BaseAnterior = anterior;
                r.Detalle = $"Restaurada encima de {copia.Base} ({tablas} tablas) en SQL Server {servidor}. La base anterior se conserva como {anterior}.";
            }
            else
            {
                // The new database is kept as it is, so it must no longer be a target for the
                // cleanup.
                creada = "";
                r.BaseFinal = destino;
                r.Detalle = $"Restaurada en la base {destino} ({tablas} tablas) en SQL Server {servidor}.";
            }
            r.Correcta = true;
            Registro.Escribir("OK restauracion SQL Server: " + r.Detalle + " Version del servidor: " + info.VersionTexto);
        }
        catch (OperationCanceledException)
        {
            // Cancellation still reaches the cleanup below, so a partly restored database is
            // removed.
            r.Cancelada = true;
            r.Detalle = "Restauración cancelada. Sus datos actuales no se han tocado.";
        }
        catch (Exception ex)
        {
            // ErrorClaro messages are shown whole; any other exception is cut to its first line
            // for the user, while the log keeps the full exception.
            r.Detalle = ex is ErrorClaro ? ex.Message : ex.Message.Split('\n')[0].Trim();
            Registro.Escribir("FALLO restauracion SQL Server: " + ex);
        }

        // Base creada a medias y que no se ha usado nunca: se borra para que
        // nadie la tome por buena la próxima vez.
        if (creada.Length > 0 && servidor.Length > 0)
        {
            try
            {
                // The existence check is needed because the RESTORE may have failed before
                // creating anything; it uses CancellationToken.None so the cleanup also runs after
                // a cancel.
                if (await ServidorSql.EscalarAsync(sql, servidor,"SELECT COUNT(*) FROM sys.databases WHERE name = " + ServidorSql.Literal(creada), CancellationToken.None).ConfigureAwait(false) != "0")
                    await ServidorSql.EjecutarAsync(sql, servidor,"DROP DATABASE " + ServidorSql.Identificador(creada),CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed drop becomes a warning and does not change whether the restore counts
                // as correct.
                r.Avisos.Add("Ha quedado en el servidor la base a medias " + creada + ". Puede eliminarla un técnico.");
                Registro.Escribir("No se pudo eliminar la base a medias " + creada + ": " + ex.Message);
            }
        }

        r.Duracion = reloj.Elapsed;
        // The history names the final database on success and the backup's own database otherwise,
        // with the duration rounded to whole seconds.
        Historial.Anotar(new EntradaHistorial
        {
            Fecha = DateTime.Now, Tipo = "Restauracion", Motor = "SQL Server",
            Base = r.Correcta ? r.BaseFinal : copia.Base, Fichero = copia.Ruta,
            Bytes = copia.Bytes, Segundos = (int)Math.Round(r.Duracion.TotalSeconds),
            Correcta = r.Correcta, Detalle = r.Detalle
        });
        return r;
    }
}
