/*
 * Plain stand-in for a SQL Server instance, used by the SqlClient stand-in. Each instance is a
 * folder under SQLSERVER_STANDIN (default ~/.local/share/sqlserver-standin): MSSQLSERVER for
 * "localhost", NAME for "localhost\NAME". In it, logins.txt ("W;windows-user;;role" or
 * "S;sql-user;password;role", role "sysadmin", "copias" = may back up, or empty), bases/<name>.base
 * (one "logical;type;path" line per file of the database), DATA/ for the files (the lines of the
 * data file are the database's tables) and sesiones/<name> (one line per open session). It answers
 * only the statements the program sends; anything else is a syntax error.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Data.SqlClient;

internal static class Instancia
{
    public const string Version = "16.00.1000";

    public static string Raiz =>
        Environment.GetEnvironmentVariable("SQLSERVER_STANDIN") is { Length: > 0 } r ? r
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "sqlserver-standin");

    public static Sesion Entrar(SqlConnectionStringBuilder datos)
    {
        string host = datos.DataSource.Split(',', '\\')[0].Trim();
        string nombre = datos.DataSource.Contains('\\') ? datos.DataSource[(datos.DataSource.IndexOf('\\') + 1)..].Split(',')[0].Trim() : "MSSQLSERVER";
        bool local = host is "" or "." or "(local)" or "127.0.0.1"
            || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        if (!local)
            throw new SqlException(53, "A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible.");
        string carpeta = Path.Combine(Raiz, nombre);
        if (!Directory.Exists(carpeta))
            throw new SqlException(26, "A network-related or instance-specific error occurred while establishing a connection to SQL Server. (provider: SQL Network Interfaces, error: 26 - Error Locating Server/Instance Specified)");
        string tipo = datos.IntegratedSecurity ? "W" : "S";
        string usuario = datos.IntegratedSecurity ? Environment.UserName : datos.UserID;
        var sesion = new Sesion(carpeta, nombre, usuario);
        var login = sesion.Logins().FirstOrDefault(l => l[0] == tipo && l[1].Equals(usuario, StringComparison.OrdinalIgnoreCase)
            && (datos.IntegratedSecurity || l[2] == datos.Password));
        if (login is null) throw new SqlException(18456, $"Login failed for user '{usuario}'.");
        sesion.Rol = login[3];
        return sesion;
    }
}

/// <summary>One open connection: the instance folder, the login and its role.</summary>
internal sealed class Sesion
{
    private const string Ident = @"\[((?:[^\]]|\]\])+)\]";
    private const string Lit = @"(N'(?:[^']|'')*'|@\w+)";
    private const string CuentaSistema = @"NT AUTHORITY\SYSTEM";
    private static readonly string[] DelSistema = { "master", "tempdb", "model", "msdb" };

    private readonly string _carpeta, _instancia, _usuario;
    private Dictionary<string, object?> _parametros = new();

    public Sesion(string carpeta, string instancia, string usuario)
    {
        _carpeta = carpeta;
        _instancia = instancia;
        _usuario = usuario;
    }

    public string Rol { get; set; } = "";
    private bool Admin => Rol == "sysadmin";
    private string Logins_ => Path.Combine(_carpeta, "logins.txt");
    private string Catalogo => Path.Combine(_carpeta, "bases");
    private string Datos => Path.Combine(_carpeta, "DATA");

    public List<string[]> Logins() => File.Exists(Logins_)
        ? File.ReadAllLines(Logins_).Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => (l + ";;;").Split(';')).ToList()
        : new();

    public Tabla Ejecutar(string sql, Dictionary<string, object?> parametros)
    {
        _parametros = parametros;
        Match m;
        if (sql.Contains("sp_addsrvrolemember")) return DarSysadmin(sql);
        if (sql.Contains("xp_instance_regread") && sql.Contains("BackupDirectory"))
            return Uno("carpeta", Path.Combine(_carpeta, "Backup"));
        if (sql.Contains("HAS_PERMS_BY_NAME"))
            return Lista("nombre", Admin || Rol == "copias" ? Enumerable.Empty<string>() : Bases());
        if (sql.StartsWith("SELECT d.name, ISNULL((SELECT CAST(SUM"))
        {
            var t = new Tabla("name", "size");
            foreach (var b in Bases()) t.Filas.Add(new object?[] { b, Ficheros(b).Sum(f => Tamano(f[2])) });
            return t;
        }
        if ((m = Regex.Match(sql, @"IS_SRVROLEMEMBER\('sysadmin', SUSER_SNAME\(0x([0-9A-Fa-f]*)\)\)")).Success)
            return Uno("", NombreDelSid(m.Groups[1].Value) is not { } cuenta ? null
                : Logins().Any(l => l[0] == "W" && l[1] == cuenta && l[3] == "sysadmin") ? 1 : 0);
        if (sql.Contains("IS_SRVROLEMEMBER('sysadmin')")) return Uno("", Admin ? 1 : 0);
        if (sql.Contains("master.sys.master_files WHERE database_id = 1 AND file_id = 1"))
            return Uno("physical_name", Path.Combine(Datos, "master.mdf"));
        if ((m = Regex.Match(sql, @"^SELECT COUNT\(\*\) FROM sys\.databases WHERE name = " + Lit)).Success)
            return Uno("", Todas().Count(b => b.Equals(Valor(m.Groups[1].Value), StringComparison.OrdinalIgnoreCase)));
        if (sql.StartsWith("SELECT name FROM sys.databases")) return Lista("name", Todas());
        if ((m = Regex.Match(sql, @"^SELECT COUNT\(\*\) FROM " + Ident + @"\.sys\.tables")).Success)
            return Uno("", Tablas(Existente(Nombre(m.Groups[1].Value))));
        if ((m = Regex.Match(sql, @"sysprocesses WHERE dbid = DB_ID\(" + Lit + @"\)")).Success)
        {
            string f = Path.Combine(_carpeta, "sesiones", Valor(m.Groups[1].Value));
            return Uno("", File.Exists(f) ? File.ReadAllLines(f).Count(l => l.Trim().Length > 0) : 0);
        }
        if ((m = Regex.Match(sql, @"^RESTORE (HEADERONLY|FILELISTONLY|VERIFYONLY) FROM DISK = " + Lit)).Success)
            return LeerCopia(m.Groups[1].Value, Valor(m.Groups[2].Value));
        if ((m = Regex.Match(sql, @"^RESTORE DATABASE " + Ident + " FROM DISK = " + Lit + @"(?: WITH (.*))?$", RegexOptions.Singleline)).Success)
            return Restaurar(Nombre(m.Groups[1].Value), Valor(m.Groups[2].Value), m.Groups[3].Value);
        if ((m = Regex.Match(sql, @"^BACKUP DATABASE (" + Ident + @"|@\w+) TO DISK = " + Lit)).Success)
            return Copiar(m.Groups[2].Success ? Nombre(m.Groups[2].Value) : Valor(m.Groups[1].Value), Valor(m.Groups[3].Value));
        if ((m = Regex.Match(sql, @"^ALTER DATABASE " + Ident + " MODIFY NAME = " + Ident + "$")).Success)
            return Renombrar(Nombre(m.Groups[1].Value), Nombre(m.Groups[2].Value));
        if ((m = Regex.Match(sql, @"^DROP DATABASE " + Ident + "$")).Success) return Borrar(Nombre(m.Groups[1].Value));
        throw new SqlException(102, "Incorrect syntax near '" + sql.Split(' ')[0] + "'. (The SQL Server stand-in does not know this statement.)");
    }

    private static string Nombre(string ident) => ident.Replace("]]", "]");

    // A literal N'…' or the value of a parameter @name.
    private string Valor(string texto) => texto.StartsWith("@")
        ? Convert.ToString(_parametros.TryGetValue(texto, out var v) ? v : null, CultureInfo.InvariantCulture) ?? ""
        : texto[2..^1].Replace("''", "'");

    // SUSER_SNAME of a binary SID: revision 1, the count of subauthorities, a 6-byte authority and
    // one 4-byte little-endian subauthority each. Only the Windows system account (S-1-5-18) is
    // known here; any other SID, or bytes that are not a whole SID, give NULL.
    private static string? NombreDelSid(string hex)
    {
        if (hex.Length < 16 || hex.Length != 16 + 8 * Convert.ToInt32(hex.Substring(2, 2), 16)) return null;
        var partes = new List<string> { "S-1", Convert.ToInt64(hex.Substring(4, 12), 16).ToString(CultureInfo.InvariantCulture) };
        for (int i = 16; i < hex.Length; i += 8)
            partes.Add(BitConverter.ToUInt32(Enumerable.Range(0, 4).Select(j => Convert.ToByte(hex.Substring(i + 2 * j, 2), 16)).ToArray(), 0)
                .ToString(CultureInfo.InvariantCulture));
        return string.Join("-", partes) == "S-1-5-18" ? CuentaSistema : null;
    }

    private static Tabla Uno(string columna, object? valor)
    {
        var t = new Tabla(columna);
        t.Filas.Add(new[] { valor });
        return t;
    }

    private static Tabla Lista(string columna, IEnumerable<string> valores)
    {
        var t = new Tabla(columna);
        foreach (var v in valores) t.Filas.Add(new object?[] { v });
        return t;
    }

    private IEnumerable<string> Bases() => Directory.Exists(Catalogo)
        ? Directory.GetFiles(Catalogo, "*.base").Select(f => Path.GetFileNameWithoutExtension(f)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
        : Enumerable.Empty<string>();

    private IEnumerable<string> Todas() => DelSistema.Concat(Bases());

    private string Existente(string nombre) =>
        Bases().FirstOrDefault(b => b.Equals(nombre, StringComparison.OrdinalIgnoreCase))
        ?? throw new SqlException(911, $"Database '{nombre}' does not exist. Make sure that the name is entered correctly.");

    // Logical name, type (D data, L log) and path of each file of a database.
    private List<string[]> Ficheros(string nombre) =>
        File.ReadAllLines(Path.Combine(Catalogo, nombre + ".base")).Where(l => l.Length > 0).Select(l => l.Split(';')).ToList();

    private static long Tamano(string ruta) => File.Exists(ruta) ? (new FileInfo(ruta).Length + 8191) / 8192 * 8192 : 0;

    private int Tablas(string nombre) =>
        Ficheros(nombre).Where(f => f[1] == "D" && File.Exists(f[2])).Take(1)
            .Sum(f => File.ReadAllLines(f[2]).Count(l => l.Trim().Length > 0));

    private void SoloAdministrador(int numero, string mensaje)
    {
        if (!Admin) throw new SqlException(numero, mensaje);
    }

    // The batch of DarPermisoAlSistemaAsync: its RAISERROR when the SID resolves to no account.
    private Tabla DarSysadmin(string sql)
    {
        var sid = Regex.Match(sql, @"SUSER_SNAME\(0x([0-9A-Fa-f]*)\)");
        if (sid.Success && NombreDelSid(sid.Groups[1].Value) is null)
            throw new SqlException(50000, Regex.Match(sql, @"RAISERROR\('((?:[^']|'')*)'").Groups[1].Value.Replace("''", "'"));
        SoloAdministrador(15247, "User does not have permission to perform this action.");
        var lineas = Logins().Where(l => !(l[0] == "W" && l[1] == CuentaSistema)).Select(l => string.Join(";", l.Take(4))).ToList();
        lineas.Add($"W;{CuentaSistema};;sysadmin");
        File.WriteAllLines(Logins_, lineas);
        return Tabla.Vacia;
    }

    private Tabla Copiar(string nombre, string ruta)
    {
        nombre = Existente(nombre);
        if (!Admin && Rol != "copias")
            throw new SqlException(262, $"BACKUP DATABASE permission denied in database '{nombre}'.\nBACKUP DATABASE is terminating abnormally.");
        if (!Directory.Exists(Path.GetDirectoryName(ruta)))
            throw new SqlException(3201, $"Cannot open backup device '{ruta}'. Operating system error 3(The system cannot find the path specified.).");
        var ficheros = Ficheros(nombre);
        var cabecera = new StringBuilder()
            .AppendLine("ServerName=" + Environment.MachineName + (_instancia == "MSSQLSERVER" ? "" : "\\" + _instancia))
            .AppendLine("DatabaseName=" + nombre)
            .AppendLine("UserName=" + _usuario);
        if (File.Exists(ruta)) File.Delete(ruta);
        using (var zip = ZipFile.Open(ruta, ZipArchiveMode.Create))
        {
            for (int i = 0; i < ficheros.Count; i++)
            {
                cabecera.AppendLine($"Fichero{i}=" + string.Join(";", ficheros[i]));
                var entrada = zip.CreateEntry("fichero" + i);
                using var salida = entrada.Open();
                if (File.Exists(ficheros[i][2])) using (var origen = File.OpenRead(ficheros[i][2])) origen.CopyTo(salida);
            }
            using var texto = new StreamWriter(zip.CreateEntry("cabecera.txt").Open());
            texto.Write(cabecera.ToString());
        }
        return Tabla.Vacia;
    }

    // Reads a backup made by Copiar: the header values and the database's files.
    private static (Dictionary<string, string> Cabecera, List<string[]> Ficheros) Abrir(string ruta, string orden)
    {
        if (!File.Exists(ruta))
            throw new SqlException(3201, $"Cannot open backup device '{ruta}'. Operating system error 2(The system cannot find the file specified.).\nRESTORE {orden} is terminating abnormally.");
        try
        {
            using var zip = ZipFile.OpenRead(ruta);
            using var lector = new StreamReader(zip.GetEntry("cabecera.txt")!.Open());
            var cabecera = lector.ReadToEnd().Split('\n').Where(l => l.Contains('='))
                .ToDictionary(l => l[..l.IndexOf('=')], l => l[(l.IndexOf('=') + 1)..].TrimEnd('\r'));
            var ficheros = cabecera.Where(c => c.Key.StartsWith("Fichero")).OrderBy(c => c.Key).Select(c => c.Value.Split(';')).ToList();
            foreach (var entrada in zip.Entries)
                using (var s = entrada.Open()) s.CopyTo(Stream.Null);
            return (cabecera, ficheros);
        }
        catch (Exception e) when (e is not SqlException)
        {
            throw new SqlException(3241, $"The media family on device '{ruta}' is incorrectly formed. SQL Server cannot process this media family.\nRESTORE {orden} is terminating abnormally.");
        }
    }

    private static Tabla LeerCopia(string orden, string ruta)
    {
        var (cabecera, ficheros) = Abrir(ruta, orden);
        if (orden == "VERIFYONLY") return Tabla.Vacia;
        if (orden == "HEADERONLY")
        {
            var t = new Tabla("ServerName", "DatabaseName", "UserName");
            t.Filas.Add(new object?[] { cabecera["ServerName"], cabecera["DatabaseName"], cabecera.TryGetValue("UserName", out var u) ? u : null });
            return t;
        }
        var lista = new Tabla("LogicalName", "PhysicalName", "Type");
        foreach (var f in ficheros) lista.Filas.Add(new object?[] { f[0], f[2], f[1] });
        return lista;
    }

    private Tabla Restaurar(string nombre, string ruta, string opciones)
    {
        SoloAdministrador(3110, $"User does not have permission to RESTORE database '{nombre}'.\nRESTORE DATABASE is terminating abnormally.");
        var (_, ficheros) = Abrir(ruta, "DATABASE");
        if (Todas().Any(b => b.Equals(nombre, StringComparison.OrdinalIgnoreCase)))
            throw new SqlException(3154, $"The backup set holds a backup of a database other than the existing '{nombre}' database.\nRESTORE DATABASE is terminating abnormally.");
        var mover = Regex.Matches(opciones, "MOVE " + Lit + " TO " + Lit).Cast<Match>()
            .ToDictionary(m => Valor(m.Groups[1].Value), m => Valor(m.Groups[2].Value), StringComparer.OrdinalIgnoreCase);
        var lineas = new List<string>();
        foreach (var f in ficheros)
        {
            string destino = mover.TryGetValue(f[0], out var d) ? d : f[2];
            if (File.Exists(destino))
                throw new SqlException(1834, $"The file '{destino}' cannot be overwritten. It is being used by another database.\nRESTORE DATABASE is terminating abnormally.");
            lineas.Add($"{f[0]};{f[1]};{destino}");
        }
        Directory.CreateDirectory(Catalogo);
        using (var zip = ZipFile.OpenRead(ruta))
            for (int i = 0; i < lineas.Count; i++)
            {
                string destino = lineas[i].Split(';')[2];
                Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                using var origen = zip.GetEntry("fichero" + i)!.Open();
                using var salida = File.Create(destino);
                origen.CopyTo(salida);
            }
        File.WriteAllLines(Path.Combine(Catalogo, nombre + ".base"), lineas);
        return Tabla.Vacia;
    }

    private Tabla Renombrar(string antes, string despues)
    {
        SoloAdministrador(5011, $"User does not have permission to alter database '{antes}', the database does not exist, or the database is not in a state that allows access checks.");
        antes = Existente(antes);
        if (Todas().Any(b => b.Equals(despues, StringComparison.OrdinalIgnoreCase)))
            throw new SqlException(1801, $"Database '{despues}' already exists. Choose a different database name.");
        File.Move(Path.Combine(Catalogo, antes + ".base"), Path.Combine(Catalogo, despues + ".base"));
        return Tabla.Vacia;
    }

    private Tabla Borrar(string nombre)
    {
        if (!Admin || !Bases().Any(b => b.Equals(nombre, StringComparison.OrdinalIgnoreCase)))
            throw new SqlException(3701, $"Cannot drop the database '{nombre}', because it does not exist or you do not have permission.");
        nombre = Existente(nombre);
        foreach (var f in Ficheros(nombre)) if (File.Exists(f[2])) File.Delete(f[2]);
        File.Delete(Path.Combine(Catalogo, nombre + ".base"));
        return Tabla.Vacia;
    }
}
