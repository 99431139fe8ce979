/*
 * Coordinates the program's main operations across PostgreSQL, SQL Server and documents: it finds
 * local servers and saves them in the configuration, lists the databases each configured server
 * reports, runs a copy engine by engine, and restores a chosen copy. ListarAsync turns each
 * server's answer into ElementoCopia items, and the caller passes those items back to CopiarAsync.
 * A failing server adds a message to the result without stopping the others. CopiarAsync runs
 * PostgreSQL, then SQL Server, then documents, then encryption; one ResultadoCopia and one
 * timestamp are shared by all four stages, and once a cancellation is recorded the later stages
 * are skipped. RestaurarAsync unpacks and decrypts to temporary files as needed before it picks a
 * restore path by engine.
 */
namespace CalmeVex.Nucleo;

/// <summary>
/// One database offered for copying. Motor picks the copy and restore path, Servidor is the server
/// the item came from, and Bytes is the size reported when listing.
/// </summary>
public sealed record ElementoCopia(string Motor, string Servidor, string Nombre, long Bytes)
{
    /// <summary>
    /// An exact, case-sensitive match. Every other engine name counts as not SQL, so CopiarAsync
    /// sends such items to the PostgreSQL stage.
    /// </summary>
    public bool EsSql => Motor == "SQL Server";
}

/// <summary>
/// Filled by ListarAsync. A failing server only adds to Errores, so a result can hold both
/// databases and errors.
/// </summary>
public sealed class ResultadoCatalogo
{
    public List<ElementoCopia> Bases { get; } = new();
    public List<string> Errores { get; } = new();
}

public static class Catalogo
{
    /// <summary>
    /// Descubre los datos de conexion que dependen de la maquina: el servidor local de
    /// PostgreSQL si existe, y las instancias de SQL Server instaladas aqui en las que se
    /// puede entrar con el usuario de Windows. Devuelve true si ha encontrado alguno; si no
    /// ha encontrado ninguno, deja la configuracion sin guardar.
    /// </summary>
    public static async Task<bool> AutoconfigurarAsync(CancellationToken ct)
    {
        // Stays false if detection throws anything other than cancellation; that failure is only
        // logged.
        bool postgres = false;
        try
        {
            postgres = await CredencialesPostgres.AutoconfigurarAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            Registro.Escribir("Autoconfiguracion PostgreSQL: " + e.Message);
        }

        // The configuration is loaded after the PostgreSQL probe, and Activo is overwritten with
        // this run's result even if it was true before.
        var config = Configuracion.Cargar();
        config.Postgres.Activo = postgres;

        // The probe uses a fresh ConfigSqlServer, not the saved one, so a saved user plays no
        // part. The query result is only used to decide whether to keep the server name.
        var sqlServer = new ConfigSqlServer();
        foreach (string servidor in ServidorSql.InstanciasLocales())
        {
            try
            {
                await ServidorSql.ConsultarAsync(sqlServer, servidor, ct).ConfigureAwait(false);
                // The comparison ignores case, so a name already saved in different letter case is
                // not added twice.
                if (!config.SqlServer.Servidores.Contains(servidor, StringComparer.OrdinalIgnoreCase))
                    config.SqlServer.Servidores.Add(servidor);
                Registro.Escribir("SQL Server encontrado: " + servidor);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                Registro.Escribir($"SQL Server {servidor}: no se puede entrar con el usuario de Windows: {e.Message}");
            }
        }

        // The count includes servers saved before this run. The method therefore saves and returns
        // true when no instance answered now, provided the configuration already had one.
        bool encontrado = postgres || config.SqlServer.Servidores.Count > 0;
        // Unlike CompletarSqlAsync, a failure to save reaches the caller here.
        if (encontrado) config.Guardar();
        return encontrado;
    }

    /// <summary>
    /// Prueba a descubrir SQL Server. No hace nada si los servidores se fijaron a mano, si ya
    /// hay servidores o si hay un usuario escrito.
    /// </summary>
    public static async Task CompletarSqlAsync(Configuracion config, CancellationToken ct)
    {
        if (config.SqlServer.FijadoAMano || config.SqlServer.Servidores.Count > 0
            || !string.IsNullOrWhiteSpace(config.SqlServer.Usuario))
            return;

        bool cambio = false;
        foreach (string servidor in ServidorSql.InstanciasLocales())
        {
            try
            {
                // The probe uses the configuration's own SQL Server settings, whose user is blank
                // at this point because of the guard above.
                await ServidorSql.ConsultarAsync(config.SqlServer, servidor, ct).ConfigureAwait(false);
                // The list was empty on entry, so instances are appended in the order
                // InstanciasLocales yields them, with no duplicate check.
                config.SqlServer.Servidores.Add(servidor);
                cambio = true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                Registro.Escribir($"SQL Server {servidor}: {e.Message}");
            }
        }

        if (cambio)
        {
            // A failure to save is ignored; the servers added in memory still apply to the
            // caller's configuration for this session.
            try { config.Guardar(); } catch { }
        }
    }

    public static async Task<ResultadoCatalogo> ListarAsync(Configuracion config, CancellationToken ct)
    {
        var r = new ResultadoCatalogo();

        // The password is fetched on every call, so a changed credential is used on the next
        // listing.
        if (config.Postgres.Activo)
        {
            try
            {
                var info = await ServidorPostgres.ConsultarAsync(
                    config.Postgres, CredencialesPostgres.Contrasena(config.Postgres), ct).ConfigureAwait(false);
                r.Bases.AddRange(info.Bases.Select(
                    b => new ElementoCopia("PostgreSQL", config.Postgres.Servidor, b.Nombre, b.Bytes)));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                // ErrorClaro messages are shown as they are; any other error gets an engine
                // prefix.
                r.Errores.Add(e is ErrorClaro ? e.Message : "PostgreSQL: " + e.Message);
            }
        }

        // Servers are queried one after another, and one failure does not stop the rest.
        foreach (string servidor in config.SqlServer.Servidores)
        {
            try
            {
                var info = await ServidorSql.ConsultarAsync(config.SqlServer, servidor, ct).ConfigureAwait(false);
                r.Bases.AddRange(info.Bases.Select(
                    b => new ElementoCopia("SQL Server", servidor, b.Nombre, b.Bytes)));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                r.Errores.Add(e is ErrorClaro ? e.Message : $"SQL Server ({servidor}): " + e.Message);
            }
        }

        return r;
    }

    /// <summary>
    /// Copia las bases indicadas: primero las de PostgreSQL, luego las de SQL Server, despues
    /// los documentos si asi esta configurado y, al final, el cifrado si esta activado.
    /// </summary>
    public static async Task<ResultadoCopia> CopiarAsync(Configuracion config, IReadOnlyList<ElementoCopia> bases,
        string destino, string tipo, IProgress<string>? progreso, CancellationToken ct,
        string? contrasenaCifrado = null)
    {
        // reloj times the whole run. inicio is the wall-clock start, which CifrarTodoAsync uses to
        // pick out the server files written by this run.
        var reloj = System.Diagnostics.Stopwatch.StartNew();
        var inicio = DateTime.Now;
        var total = new ResultadoCopia();
        // Computed once so that every SQL Server file and the documents share it. The invariant
        // culture keeps the format the same on any system.
        string selloComun = DateTime.Now.ToString("yyyyMMdd_HHmm",
            System.Globalization.CultureInfo.InvariantCulture);

        // The PostgreSQL stage receives names only, while SQL Server keeps whole items because
        // each can come from a different server.
        var postgres = bases.Where(b => !b.EsSql).Select(b => b.Nombre).ToList();
        var sqlServer = bases.Where(b => b.EsSql).ToList();
        // El motor cuyo fallo general queda en ErrorGeneral.
        string motorFallo = "PostgreSQL";

        // total is still empty here, so the PostgreSQL result's error and cancel flag are copied
        // over directly.
        if (postgres.Count > 0)
        {
            var r = await CopiaPostgres.EjecutarAsync(config, postgres, destino, tipo, progreso, ct).ConfigureAwait(false);
            total.Bases.AddRange(r.Bases);
            total.Avisos.AddRange(r.Avisos);
            total.ErrorGeneral = r.ErrorGeneral;
            total.Cancelada = r.Cancelada;
        }

        // A PostgreSQL cancellation skips SQL Server, but a general PostgreSQL error does not.
        if (sqlServer.Count > 0 && !total.Cancelada)
        {
            try
            {
                Directory.CreateDirectory(destino);
                Registro.Escribir($"--- Copia {tipo} de SQL Server: {sqlServer.Count} base(s) a {destino}");
                for (int i = 0; i < sqlServer.Count; i++)
                {
                    // Checked before each database, so a cancel stops before the next one starts;
                    // finished results stay in total.Bases.
                    ct.ThrowIfCancellationRequested();
                    progreso?.Report($"Copiando {sqlServer[i].Nombre} ({i + 1} de {sqlServer.Count}, SQL Server)…");
                    // El mismo sello que las de PostgreSQL de esta copia.
                    var r = await CopiaSqlServer.CopiarBaseAsync(config.SqlServer, sqlServer[i].Servidor,
                        sqlServer[i].Nombre, destino, selloComun, progreso, ct).ConfigureAwait(false);
                    total.Bases.Add(r);
                    // Each SQL Server result goes into the history as soon as it finishes, whether
                    // it is correct or not.
                    Historial.Anotar(new EntradaHistorial
                    {
                        Fecha = DateTime.Now, Tipo = tipo, Motor = "SQL Server", Base = r.Base,
                        Fichero = r.Fichero, Bytes = r.Bytes, Segundos = (int)Math.Round(r.Duracion.TotalSeconds),
                        Sha256 = r.Sha256, Correcta = r.Correcta, Detalle = r.Detalle,
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // One history entry marked "(todas)" records the cancellation; databases already
                // copied keep their own entries.
                total.Cancelada = true;
                Historial.Anotar(new EntradaHistorial
                {
                    Fecha = DateTime.Now, Tipo = tipo, Motor = "SQL Server", Base = "(todas)",
                    Correcta = false, Detalle = "Copia cancelada por el usuario.",
                });
            }
            catch (Exception e)
            {
                string msg = e is ErrorClaro ? e.Message : "Error inesperado: " + e.Message;
                // Only the first general error is kept. If PostgreSQL already set one, the SQL
                // Server message goes only to the log and the history, and motorFallo keeps naming
                // PostgreSQL so the summary row below matches the stored message.
                if (total.ErrorGeneral == null) motorFallo = "SQL Server";
                total.ErrorGeneral ??= msg;
                Registro.Escribir("FALLO GENERAL SQL Server: " + e);
                Historial.Anotar(new EntradaHistorial
                {
                    Fecha = DateTime.Now, Tipo = tipo, Motor = "SQL Server", Base = "(todas)",
                    Correcta = false, Detalle = msg,
                });
            }
        }

        // Documents are copied even after a general database error. They receive all the items and
        // the shared result so they can add rows of their own.
        if (config.CopiarDocumentos && !total.Cancelada)
        {
            try
            {
                Directory.CreateDirectory(destino);
                await Documentos.CopiarAsync(config, bases, destino, tipo, selloComun, total, progreso, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                total.Cancelada = true;
                Historial.Anotar(new EntradaHistorial
                {
                    Fecha = DateTime.Now, Tipo = tipo, Motor = "Documentos", Base = "(todas)",
                    Correcta = false, Detalle = "Copia cancelada por el usuario.",
                });
            }
            catch (Exception e)
            {
                // Se anota y se sigue (las copias de las bases ya estan hechas).
                Registro.Escribir("FALLO GENERAL documentos: " + e);
                string msg = "No se pudieron copiar los documentos: " + e.Message;
                // A documents failure becomes a failed row rather than ErrorGeneral, so it never
                // replaces a database error.
                total.Bases.Add(new ResultadoBase { Motor = "Documentos", Base = "(documentos)", Correcta = false, Detalle = msg });
                Historial.Anotar(new EntradaHistorial
                {
                    Fecha = DateTime.Now, Tipo = tipo, Motor = "Documentos", Base = "(todas)",
                    Correcta = false, Detalle = msg,
                });
            }
        }

        if (config.Cifrar && !total.Cancelada)
        {
            // Encryption runs after documents, so any successful row they added is encrypted too.
            // A password passed in wins over the saved one.
            await CifrarTodoAsync(total, destino, tipo, inicio,
                contrasenaCifrado ?? Cifrado.ContrasenaGuardada(), progreso, ct).ConfigureAwait(false);
        }

        // If anything was copied, a general error becomes a warning plus a failed row such as
        // "(SQL Server)", and ErrorGeneral is cleared. ErrorGeneral reaches the caller only when
        // no row exists at all.
        if (total.ErrorGeneral != null && total.Bases.Count > 0)
        {
            total.Avisos.Add(total.ErrorGeneral);
            total.Bases.Add(new ResultadoBase { Motor = motorFallo, Base = $"({motorFallo})", Correcta = false, Detalle = total.ErrorGeneral });
            total.ErrorGeneral = null;
        }

        // The duration includes encryption.
        total.Duracion = reloj.Elapsed;
        return total;
    }

    /// <summary>
    /// Cifra todo lo que la copia acaba de hacer —cada copia correcta y el fichero de usuarios y
    /// permisos del servidor (carpeta _servidor)—. Se llama al final de la copia para que cada
    /// ruta de copia no tenga que cifrar por su cuenta.
    /// </summary>
    private static async Task CifrarTodoAsync(ResultadoCopia total, string destino, string tipo,
        DateTime inicio, string contrasena, IProgress<string>? progreso, CancellationToken ct)
    {
        // Used both when no password exists and when one file fails. It turns a successful row
        // into a failure and records that in the history.
        void MarcarSinCifrar(ResultadoBase b, string motivo)
        {
            // La propia base se ha copiado bien: el fallo es solo el cifrado.
            b.Correcta = false;
            b.Detalle = motivo;
            Registro.Escribir($"FALLO cifrado {b.Base}: {motivo}");
            Historial.Anotar(new EntradaHistorial
            {
                Fecha = DateTime.Now, Tipo = tipo, Motor = b.Motor, Base = b.Base, Fichero = b.Fichero,
                Bytes = b.Bytes, Correcta = false, Detalle = motivo,
            });
        }

        // Only successful rows that name a file are encrypted, so failure rows with no file, such
        // as the "(documentos)" row, are skipped.
        var hechas = total.Bases.Where(b => b.Correcta && b.Fichero.Length > 0).ToList();
        // Without a password, every copy made is reported as failed even though its file is on
        // disk unencrypted.
        if (string.IsNullOrEmpty(contrasena))
        {
            foreach (var b in hechas)
                MarcarSinCifrar(b, "No se pudo cifrar la copia porque no hay contraseña de cifrado guardada en la configuración.");
            return;
        }

        try
        {
            foreach (var b in hechas)
            {
                ct.ThrowIfCancellationRequested();
                progreso?.Report($"Cifrando la copia de {b.Base}…");
                try
                {
                    // Fichero is replaced by the encrypted path and Bytes by the encrypted size.
                    // CifrarAsync deletes the plain file only after it has checked the encrypted
                    // one.
                    b.Fichero = await Cifrado.CifrarAsync(b.Fichero, contrasena, ct).ConfigureAwait(false);
                    b.Bytes = new FileInfo(b.Fichero).Length;
                    b.Detalle += " Cifrada.";
                    Registro.Escribir("Cifrada: " + b.Fichero);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e)
                {
                    // One failed file does not stop the others from being encrypted.
                    MarcarSinCifrar(b, "La copia se ha hecho pero NO se ha podido cifrar (queda sin cifrar en la carpeta): " + e.Message);
                }
            }

            // El fichero de usuarios y permisos del servidor, si esta copia lo ha rehecho.
            string carpetaServidor = Path.Combine(destino, "_servidor");
            if (Directory.Exists(carpetaServidor))
            {
                // Only files written no earlier than two seconds before the start are taken; with
                // a start at 10:00:05, a file stamped 10:00:03 qualifies. Older files from earlier
                // copies are left as they are.
                foreach (string f in Directory.GetFiles(carpetaServidor, "servidor_*.sql")
                    .Where(f => File.GetLastWriteTime(f) >= inicio.AddSeconds(-2)))
                {
                    try
                    {
                        // Si una copia anterior ya dejó su versión cifrada, se sustituye.
                        if (File.Exists(f + Cifrado.Sufijo)) File.Delete(f + Cifrado.Sufijo);
                        // CifrarAsync throws if the encrypted name already exists, which is why an
                        // older encrypted version is deleted first.
                        await Cifrado.CifrarAsync(f, contrasena, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception e)
                    {
                        // This failure only adds a warning; no database row changes.
                        total.Avisos.Add("El fichero de usuarios y permisos del servidor ha quedado sin cifrar.");
                        Registro.Escribir("No se pudo cifrar " + f + ": " + e.Message);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Parar a mitad del cifrado: las copias ya están hechas; lo que no dio tiempo a
            // cifrar queda sin cifrar.
            total.Cancelada = true;
            // Files not yet encrypted when the cancel arrived keep their rows as correct and
            // unencrypted.
            Registro.Escribir("Copia cancelada mientras se cifraba: las copias ya hechas que no dio tiempo a cifrar quedan sin cifrar.");
        }
    }

    /// <summary>
    /// Restaura una copia. Si es un paquete único, la saca antes y trabaja con lo que saca.
    /// </summary>
    public static async Task<ResultadoRestauracion> RestaurarAsync(Configuracion config, CopiaEncontrada copia,
        bool encima, IProgress<string>? progreso, CancellationToken ct, string? contrasena = null)
    {
        // A package is extracted, then this method runs again with Paquete cleared, so the second
        // call takes the decrypt or plain path. The finally block removes the working folder after
        // that nested restore returns.
        if (copia.Paquete != null)
        {
            string? trabajo = null;
            try
            {
                progreso?.Report("Sacando la copia del fichero único…");
                var (fichero, carpeta) = await Paquete.ExtraerAsync(copia, ct).ConfigureAwait(false);
                trabajo = carpeta;
                // Bytes is recomputed from the extracted file, not taken from the package.
                copia = copia with { Ruta = fichero, Paquete = null, Bytes = new FileInfo(fichero).Length };
                return await RestaurarAsync(config, copia, encima, progreso, ct, contrasena).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Also catches a cancellation thrown by the nested restore, including the plain
                // path, which has no catch of its own.
                return new ResultadoRestauracion { Cancelada = true, Detalle = "Restauración cancelada. Sus datos actuales no se han tocado." };
            }
            catch (Exception e)
            {
                Registro.Escribir("FALLO al sacar la copia del fichero único: " + e);
                return new ResultadoRestauracion { Detalle = e is ErrorClaro ? e.Message : "No se pudo sacar la copia del fichero único: " + e.Message };
            }
            finally { Paquete.BorrarCarpeta(trabajo); }
        }

        if (!copia.Cifrada)
            return await RestaurarClaraAsync(config, copia, encima, progreso, ct).ConfigureAwait(false);

        // An empty password returns FaltaContrasena so the caller can ask for one instead of
        // trying to decrypt.
        string clave = contrasena ?? Cifrado.ContrasenaGuardada();
        if (string.IsNullOrEmpty(clave))
            return new ResultadoRestauracion
            {
                FaltaContrasena = true,
                Detalle = "Esta copia está cifrada. Escriba su contraseña de cifrado.",
            };

        // The encryption suffix is removed and a temporary ending is added, so
        // "ventas.bak.cifrada.zip" becomes "ventas.bak.descifrada.tmp", placed next to the copy.
        string nombre = Path.GetFileName(Cifrado.SinSufijo(copia.Ruta)) + ".descifrada.tmp";
        // If the copy's path has no folder part, the temporary name ends up relative to the
        // current directory.
        string temporal = Path.Combine(Path.GetDirectoryName(copia.Ruta) ?? "", nombre);
        try
        {
            progreso?.Report("Descifrando la copia…");
            try
            {
                await Cifrado.DescifrarAsync(copia.Ruta, temporal, clave, ct).ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException)
            {
                // La carpeta de la copia puede ser solo de lectura: se descifra en la carpeta
                // temporal y se borra enseguida.
                temporal = Path.Combine(Path.GetTempPath(), nombre);
                await Cifrado.DescifrarAsync(copia.Ruta, temporal, clave, ct).ConfigureAwait(false);
            }
            // The restore then works on a plain copy record that points at the decrypted temporary
            // file.
            var clara = copia with { Ruta = temporal, Cifrada = false, Bytes = new FileInfo(temporal).Length };
            return await RestaurarClaraAsync(config, clara, encima, progreso, ct).ConfigureAwait(false);
        }
        catch (ErrorContrasena e)
        {
            // Treated as a missing password so the caller can ask again; nothing has been restored
            // yet.
            return new ResultadoRestauracion
            {
                FaltaContrasena = true,
                Detalle = e.Message + " Sus datos actuales no se han tocado.",
            };
        }
        catch (OperationCanceledException)
        {
            return new ResultadoRestauracion { Cancelada = true, Detalle = "Restauración cancelada. Sus datos actuales no se han tocado." };
        }
        catch (Exception e)
        {
            Registro.Escribir("FALLO al descifrar para restaurar: " + e);
            return new ResultadoRestauracion { Detalle = e is ErrorClaro ? e.Message : "No se pudo descifrar la copia: " + e.Message };
        }
        finally
        {
            // Runs after success as well as failure, removing whichever temporary path was used
            // last. A failure to delete is only logged.
            try { if (File.Exists(temporal)) File.Delete(temporal); }
            catch (Exception e)
            {
                Registro.Escribir("No se pudo borrar el fichero descifrado temporal " + temporal + ": " + e.Message);
            }
        }
    }

    private static Task<ResultadoRestauracion> RestaurarClaraAsync(Configuracion config, CopiaEncontrada copia,
        bool encima, IProgress<string>? progreso, CancellationToken ct)
    {
        // Exact string comparisons: any engine other than Documentos or SQL Server is restored as
        // PostgreSQL.
        if (copia.Motor == "Documentos")
            return Documentos.RestaurarAsync(copia, progreso, ct);
        if (copia.Motor == "SQL Server")
            return RestauracionSqlServer.EjecutarAsync(config, copia, encima, progreso, ct);
        return RestauracionPostgres.EjecutarAsync(config, copia, encima, progreso, ct);
    }
}
