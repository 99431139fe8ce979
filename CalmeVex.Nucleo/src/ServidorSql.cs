/*
 * Talks to SQL Server with Windows authentication or a SQL login. It finds local instances in the
 * registry, lists online user databases with their sizes, finds the ones the login cannot back up,
 * and checks or grants sysadmin for the account the code calls the Windows system account. Only
 * ConsultarAsync can pass a password explicitly; EjecutarAsync, FilasAsync and the helpers built
 * on FilasAsync call Cadena without one, so with a SQL login they take it from Secretos. Each call
 * opens and disposes its own unpooled connection to master.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace CalmeVex.Nucleo;

/// <summary>Qué hay en un servidor de SQL Server: las bases de datos.</summary>
public sealed record InfoServidorSql(
    string Servidor,
    int VersionMayor,
    string VersionTexto,
    IReadOnlyList<BaseDatos> Bases);

// SQL Server. Conecta con Microsoft.Data.SqlClient. Por defecto con la cuenta
// de Windows; con usuario y contraseña de SQL, cuando el SQL Server sólo admite
// cuentas propias.
public static class ServidorSql
{
    /// <summary>
    /// Server-side expression, pasted into SQL text, that resolves this SID literal to a login
    /// name; DarPermisoAlSistemaAsync repeats the same SID inline in its sys.server_principals check.
    /// </summary>
    private const string CuentaSistema = "SUSER_SNAME(0x010100000000000512000000)";

    /// <summary>
    /// Brackets a name and doubles any ']', so "a]b" becomes "[a]]b]". Literal doubles single
    /// quotes and adds the N prefix for Unicode text.
    /// </summary>
    public static string Identificador(string nombre) => "[" + nombre.Replace("]", "]]") + "]";
    public static string Literal(string texto) => "N'" + texto.Replace("'", "''") + "'";

    // La cadena de conexión contra un servidor concreto.  Sin usuario y
    // contraseña, con la cuenta de Windows; con ellos, con la cuenta de SQL.
    // La contraseña se pasa aparte porque es un secreto.
    public static string Cadena(ConfigSqlServer config, string servidor, string? contrasena = null)
    {
        var b = new SqlConnectionStringBuilder
        {
            DataSource = servidor,
            InitialCatalog = "master",
            ConnectTimeout = 10,
            Encrypt = SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = true,
            ApplicationName = "CalmeVex",
            Pooling = false,
        };
        // A blank or whitespace Usuario selects Windows authentication and ignores any password.
        // Otherwise the password comes from the argument, then from Secretos under "sqlserver",
        // then an empty string.
        if (string.IsNullOrWhiteSpace(config.Usuario))
        {
            b.IntegratedSecurity = true;
        }
        else
        {
            b.UserID = config.Usuario;
            b.Password = contrasena ?? Secretos.Obtener(Secretos.ClaveSqlServer) ?? "";
        }
        return b.ConnectionString;
    }

    // Los servidores locales que publica el propio SQL Server en el registro
    // ("MSSQLSERVER" es la instancia por defecto).
    public static List<string> InstanciasLocales()
    {
        var nombres = new List<string>();
        // Both the 64-bit and the 32-bit registry views are read. A name found in both is added
        // only once, compared without case.
        foreach (var vista in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
        {
            try
            {
                using var equipo = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, vista);
                using var instalaciones = equipo.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server\\Instance Names\\SQL");
                if (instalaciones is null) continue;
                foreach (var nombre in instalaciones.GetValueNames())
                {
                    // Each value name is an instance name. The default instance becomes
                    // "localhost" and a named one becomes "localhost\NAME"; when nothing is
                    // published, the result is an empty list.
                    var servidor = string.Equals(nombre, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                        ? "localhost"
                        : $"localhost\\{nombre}";
                    if (!nombres.Contains(servidor, StringComparer.OrdinalIgnoreCase))
                        nombres.Add(servidor);
                }
            }
            catch
            {
                // Sin permiso de lectura del registro: ninguna instancia publicada en esta vista.
            }
        }
        return nombres;
    }

    // Si la dirección del servidor apunta a este equipo.
    public static bool EsLocal(string servidor)
    {
        // Only the host part before any ',' port or '\' instance is compared. So ".\SQLEXPRESS"
        // and "localhost,1433" count as local, while another host name or any other IP address
        // does not.
        var donde = servidor.Split(',', '\\')[0].Trim();
        return donde is "" or "." or "(local)" or "127.0.0.1"
            || string.Equals(donde, "localhost", StringComparison.OrdinalIgnoreCase)
            || string.Equals(donde, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    // Un error de conexión del SQL Server, con el nombre del servidor dicho al
    // usuario; el resto se pasa con el mensaje tal cual.
    private static ErrorClaro Traducir(SqlException error, string servidor) => error.Number switch
    {
        -1 or 2 or 26 or 53 or 10060 or 10061 =>
            new ErrorClaro($"No se pudo conectar con SQL Server ({servidor}). Compruebe que el servicio está en marcha.", error),
        18456 =>
            new ErrorClaro($"SQL Server ({servidor}): usuario o contraseña incorrectos, o el usuario de Windows no tiene permiso para entrar.", error),
        _ => new ErrorClaro($"SQL Server ({servidor}): {error.Message}", error),
    };

    // Entra y lee la versión y las bases de datos de un servidor. Las bases del
    // sistema y las que no están en línea se dejan fuera.
    public static async Task<InfoServidorSql> ConsultarAsync(ConfigSqlServer config, string servidor,
        CancellationToken ct, string? contrasena = null)
    {
        // SqlExceptions become ErrorClaro through Traducir. The listed connection error numbers
        // give the "service not running" message, 18456 gives the login message, and any other
        // keeps SQL Server's own text.
        try
        {
            await using var cn = new SqlConnection(Cadena(config, servidor, contrasena));
            await cn.OpenAsync(ct).ConfigureAwait(false);
            // Takes the text before the first dot, so "16.00.1000" gives 16; text that does not
            // parse gives 0.
            var mayor = int.TryParse(cn.ServerVersion.Split('.')[0], out var n) ? n : 0;
            var bases = new List<BaseDatos>();
            // sys.master_files sizes are in 8 KB pages, so they are cast to bigint, summed and
            // multiplied by 8192 to get bytes without int overflow. database_id > 4 and state = 0
            // keep only the online user databases, and ISNULL gives 0 for a database with no files
            // listed.
            await using var cmd = new SqlCommand(
                "SELECT d.name, ISNULL((SELECT CAST(SUM(CAST(f.size AS bigint)) * 8192 AS bigint) "
                + "FROM sys.master_files f WHERE f.database_id = d.database_id), 0) "
                + "FROM sys.databases d WHERE d.database_id > 4 AND d.state = 0 ORDER BY d.name", cn);
            await using var lector = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await lector.ReadAsync(ct).ConfigureAwait(false))
                bases.Add(new BaseDatos(lector.GetString(0), lector.GetInt64(1)));
            return new InfoServidorSql(servidor, mayor, cn.ServerVersion, bases);
        }
        catch (SqlException ex)
        {
            throw Traducir(ex, servidor);
        }
    }

    // Las bases de datos del servidor a las que el usuario con que se entra no
    // puede hacer copias de seguridad, comprobado con HAS_PERMS_BY_NAME.  Sólo
    // cuentan las bases en línea que no son las del sistema.
    public static async Task<List<string>> BasesSinPermisoAsync(ConfigSqlServer config, string servidor,
        CancellationToken ct)
    {
        // A NULL from HAS_PERMS_BY_NAME counts as no permission, so such a database is listed as
        // well.
        var filas = await FilasAsync(config, servidor,
            "SELECT d.name AS nombre "
            + "FROM sys.databases d WHERE d.database_id > 4 AND d.state = 0 "
            + "AND ISNULL(HAS_PERMS_BY_NAME(d.name, 'DATABASE', 'BACKUP DATABASE'), 0) = 0 "
            + "ORDER BY d.name", ct).ConfigureAwait(false);
        return filas.Select(f => f["nombre"] ?? "").Where(n => n.Length > 0).ToList();
    }

    // Ejecuta un comando SQL sin más (CREATE DATABASE, BACKUP DATABASE, …), sin
    // límite de tiempo.
    public static async Task EjecutarAsync(ConfigSqlServer config, string servidor, string sql, CancellationToken ct)
    {
        await using var cn = new SqlConnection(Cadena(config, servidor));
        await cn.OpenAsync(ct).ConfigureAwait(false);
        // CommandTimeout 0 removes the time limit, so a long BACKUP ends only when it finishes,
        // fails or is cancelled through ct.
        await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 0 };
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    // Una consulta que devuelve filas; cada fila, con los nombres de columna y
    // cada valor como texto.
    public static async Task<List<Dictionary<string, string?>>> FilasAsync(ConfigSqlServer config, string servidor,
        string sql, CancellationToken ct)
    {
        var filas = new List<Dictionary<string, string?>>();
        await using var cn = new SqlConnection(Cadena(config, servidor));
        await cn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 0 };
        await using var lector = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await lector.ReadAsync(ct).ConfigureAwait(false))
        {
            // Column lookups ignore case, and a column whose name repeats an earlier one
            // overwrites that value. NULLs are stored as null and other values as
            // invariant-culture text.
            var fila = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < lector.FieldCount; i++)
                fila[lector.GetName(i)] = lector.IsDBNull(i) ? null
                    : Convert.ToString(lector.GetValue(i), CultureInfo.InvariantCulture);
            filas.Add(fila);
        }
        return filas;
    }

    // El primer valor de una consulta, como texto, o null si no hay filas.
    public static async Task<string?> EscalarAsync(ConfigSqlServer config, string servidor, string sql,
        CancellationToken ct)
    {
        var filas = await FilasAsync(config, servidor, sql, ct).ConfigureAwait(false);
        // Keeps the first value of the first row; no rows and a NULL both give null.
        // SistemaPuedeCopiarAsync and SoyAdministradorAsync compare this with "1", so a 0 or a
        // NULL counts as false.
        return filas.Count == 0 ? null : filas[0].Values.FirstOrDefault();
    }

    // Si la cuenta del sistema de Windows es administradora de este SQL Server.
    public static async Task<bool> SistemaPuedeCopiarAsync(ConfigSqlServer config, string servidor, CancellationToken ct)
        => await EscalarAsync(config, servidor,
            "SELECT IS_SRVROLEMEMBER('sysadmin', " + CuentaSistema + ")", ct).ConfigureAwait(false) == "1";

    // Si el usuario es administrador de este SQL Server.
    public static async Task<bool> SoyAdministradorAsync(ConfigSqlServer config, string servidor, CancellationToken ct)
        => await EscalarAsync(config, servidor, "SELECT IS_SRVROLEMEMBER('sysadmin')", ct).ConfigureAwait(false) == "1";

    // La cuenta del sistema se da de alta como administradora del SQL Server. Crea
    // su inicio de sesión solo si aún no lo tiene y le da el rol de administrador.
    public static async Task DarPermisoAlSistemaAsync(ConfigSqlServer config, string servidor, CancellationToken ct)
    {
        try
        {
            // The batch raises an error if the SID resolves to no name. It creates the login only
            // when no principal has that SID, using dynamic SQL with QUOTENAME because CREATE
            // LOGIN takes a literal name. Only then does it add the login to sysadmin, which needs
            // the login to exist; running it again just repeats the role grant.
            await EjecutarAsync(config, servidor,
                "DECLARE @n sysname = " + CuentaSistema + "; "
                + "DECLARE @s nvarchar(600); "
                + "IF @n IS NULL RAISERROR('No se encuentra la cuenta del sistema de Windows.', 16, 1); "
                + "IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE sid = 0x010100000000000512000000) "
                + "BEGIN SET @s = N'CREATE LOGIN ' + QUOTENAME(@n) + N' FROM WINDOWS'; EXEC (@s); END; "
                + "EXEC sp_addsrvrolemember @loginame = @n, @rolename = N'sysadmin';", ct).ConfigureAwait(false);
            // Logged only after the whole batch has succeeded.
            Registro.Escribir($"SQL Server {servidor}: se ha dado permiso de administrador"
                + " a la cuenta del sistema de Windows para las copias automaticas.");
        }
        catch (SqlException ex)
        {
            // Keeps only the first line of the server's message, for example the RAISERROR text
            // when the account is not found.
            throw new ErrorClaro($"No se pudo dar el permiso en SQL Server ({servidor}): "
                + ex.Message.Split('\n')[0].Trim(), ex);
        }
    }

    // La carpeta de copias por defecto del SQL Server; sólo para orientar al técnico.
    public static Task<string?> CarpetaCopiasAsync(ConfigSqlServer config, string servidor, CancellationToken ct)
        => EscalarAsync(config, servidor,
            "DECLARE @d nvarchar(4000); "
            + "EXEC master.dbo.xp_instance_regread N'HKEY_LOCAL_MACHINE', "
            + "N'Software\\Microsoft\\MSSQLServer\\MSSQLServer', N'BackupDirectory', @d OUTPUT; "
            + "SELECT @d AS carpeta;", ct);

    // La carpeta de los datos: la de donde está el master.
    public static async Task<string> CarpetaDatosAsync(ConfigSqlServer config, string servidor, CancellationToken ct)
    {
        // File 1 of database 1 is master's primary data file; its folder is taken as the data
        // folder.
        var master = await EscalarAsync(config, servidor,
            "SELECT physical_name FROM master.sys.master_files WHERE database_id = 1 AND file_id = 1", ct)
            .ConfigureAwait(false);
        // With no row or a NULL, GetDirectoryName("") gives null and ErrorClaro is thrown. A bare
        // file name gives an empty string instead.
        return Path.GetDirectoryName(master ?? "")
            ?? throw new ErrorClaro("No se pudo saber la carpeta de datos de SQL Server.", null);
    }
}
