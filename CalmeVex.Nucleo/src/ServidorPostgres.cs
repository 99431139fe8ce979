/*
 * Connects to a PostgreSQL server with user and password, lists its databases with their sizes,
 * and runs SQL given as text, turning connection failures into ErrorClaro messages for the user.
 * Each public method builds its own unpooled connection through Cadena, opens it, runs one command
 * and disposes it, so calls share no state. Identificador and Literal quote names and text for
 * callers that assemble the SQL strings passed to EjecutarAsync or PrimeraFilaAsync.
 */
using System.Data.Common;
using Npgsql;

namespace CalmeVex.Nucleo;

public static class ServidorPostgres
{
    /// <summary>
    /// Uses the "postgres" database unless another is named. Timeout allows 10 seconds to open the
    /// connection, and CommandTimeout sets a 60-second default that EjecutarAsync and
    /// PrimeraFilaAsync override per command.
    /// </summary>
    private static string Cadena(ConfigPostgres c, string contrasena, string baseDatos = "postgres")
    {
        var b = new NpgsqlConnectionStringBuilder
        {
            Host = c.Servidor,
            Port = c.Puerto,
            Username = c.Usuario,
            Password = contrasena,
            Database = baseDatos,
            Timeout = 10,
            CommandTimeout = 60,
            ApplicationName = "CalmeVex",
            Pooling = false,
        };
        return b.ConnectionString;
    }

    // Conecta (usuario y contraseña, también remotos), lee la versión y las bases de datos.

    public static async Task<InfoServidor> ConsultarAsync(ConfigPostgres config, string contrasena, CancellationToken ct)
    {
        // PostgresException derives from NpgsqlException, so its two handlers must stay above the
        // NpgsqlException filter or they would never be reached. Cancellation is rethrown
        // untouched before any of them.
        try
        {
            await using var cn = new NpgsqlConnection(Cadena(config, contrasena));
            await cn.OpenAsync(ct).ConfigureAwait(false);
            var version = cn.PostgreSqlVersion;
            var bases = new List<BaseDatos>();
            // Leaves out template databases, databases that refuse connections, and "postgres"
            // itself; pg_database_size gives each size in bytes.
            await using (var cmd = new NpgsqlCommand(
                "SELECT datname, pg_database_size(datname) FROM pg_database "
                + "WHERE NOT datistemplate AND datallowconn AND datname <> 'postgres' ORDER BY datname", cn))
            await using (var lector = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
            {
                while (await lector.ReadAsync(ct).ConfigureAwait(false))
                    bases.Add(new BaseDatos(lector.GetString(0), lector.GetInt64(1)));
            }
            // For example, server version 16.2 gives major 16 and text "16.2".
            return new InfoServidor(version.Major, $"{version.Major}.{version.Minor}", bases);
        }
        catch (OperationCanceledException) { throw; }
        catch (PostgresException ex) when (ex.SqlState is "28P01" or "28000")
        {
            // SqlStates 28P01 and 28000 are reported as a wrong user or password. Any other server
            // error keeps the server's own MessageText.
            throw new ErrorClaro("No se pudo conectar: usuario o contraseña incorrectos.", ex);
        }
        catch (PostgresException ex)
        {
            throw new ErrorClaro("El servidor PostgreSQL ha rechazado la conexión: " + ex.MessageText, ex);
        }
        catch (Exception ex) when (ex is NpgsqlException
            or System.Net.Sockets.SocketException
            or TimeoutException)
        {
            throw new ErrorClaro(
                $"No se pudo conectar con PostgreSQL en {config.Servidor}:{config.Puerto}. "
                + "Compruebe que el servidor está encendido y que el nombre y el puerto son correctos.", ex);
        }
    }

    // Un nombre como identificador SQL, entre comillas dobles.
    public static string Identificador(string nombre) => "\"" + nombre.Replace("\"", "\"\"") + "\"";

    // Un texto como literal SQL ('…' escapado).
    public static string Literal(string texto) => "'" + texto.Replace("'", "''") + "'";

    // Ejecuta un comando SQL sin más (CREATE DATABASE, …) en la base de datos indicada.
    public static async Task EjecutarAsync(ConfigPostgres config, string contrasena, string baseDatos, string sql,
        CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(Cadena(config, contrasena, baseDatos));
        await cn.OpenAsync(ct).ConfigureAwait(false);
        // 600 seconds replaces the 60-second default for this command only. Errors here reach the
        // caller without translation to ErrorClaro.
        await using var cmd = new NpgsqlCommand(sql, cn) { CommandTimeout = 600 };
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    // La primera fila de una consulta, como texto, o null si no hay filas.
    public static async Task<string[]?> PrimeraFilaAsync(ConfigPostgres config, string contrasena, string baseDatos,
        string sql, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(Cadena(config, contrasena, baseDatos));
        await cn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = new NpgsqlCommand(sql, cn) { CommandTimeout = 120 };
        await using var lector = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await lector.ReadAsync(ct).ConfigureAwait(false))
            return null;
        // Values become invariant-culture text, so a numeric 1.5 gives "1.5", not "1,5", and NULLs
        // stay null. Rows after the first are never read.
        var fila = new string?[lector.FieldCount];
        for (var i = 0; i < fila.Length; i++)
            fila[i] = lector.IsDBNull(i)
                ? null
                : Convert.ToString(lector.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
        return fila!;
    }
}
