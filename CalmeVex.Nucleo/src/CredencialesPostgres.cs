/*
 * The PostgreSQL password and accounts. The password saved in «Conexión» (Secretos, "postgres")
 * comes first; without one, the one the installer left in PostgreSQL's own password file
 * (PGPASSFILE, or %APPDATA%\postgresql\pgpass.conf, or ~/.pgpass) for that server, port and user.
 * The installer's entry for the "postgres" account is the administrator one used to restore.
 * AutoconfigurarAsync looks for a server on this machine and saves its settings.
 */
namespace CalmeVex.Nucleo;

/// <summary>Un usuario de PostgreSQL con su contraseña.</summary>
public sealed record CuentaPostgres(string Usuario, string Clave);

public static class CredencialesPostgres
{
    public static string Contrasena(ConfigPostgres config)
        => Secretos.Obtener(Secretos.ClavePostgres) is { Length: > 0 } guardada ? guardada : DelInstalador(config) ?? "";

    // Si, sin contraseña guardada, se usa la que dejó el instalador.
    public static bool UsaLasDelInstalador(ConfigPostgres config) => DelInstalador(config) != null;

    /// <summary>La cuenta de administración que dejó el instalador, o null si no hay.</summary>
    public static CuentaPostgres? DelAdministrador()
        => Entradas().Where(e => e[3] == "postgres" && EsLocal(e[0])).Select(e => new CuentaPostgres(e[3], e[4])).FirstOrDefault();

    /// <summary>
    /// Busca el servidor de PostgreSQL de este equipo con el usuario configurado y, si entra,
    /// guarda el servidor, el puerto y la carpeta de las herramientas.
    /// </summary>
    public static async Task<bool> AutoconfigurarAsync(CancellationToken ct)
    {
        var config = Configuracion.Cargar();
        foreach (int puerto in new[] { config.Postgres.Puerto, 5432, 5433 }.Distinct())
        {
            var pg = new ConfigPostgres
            {
                Servidor = "localhost", Puerto = puerto, Usuario = config.Postgres.Usuario,
                CarpetaHerramientas = config.Postgres.CarpetaHerramientas,
            };
            try
            {
                await ServidorPostgres.ConsultarAsync(pg, Contrasena(pg), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Registro.Escribir($"Autoconfiguracion: PostgreSQL en localhost:{puerto}: {ex.Message}");
                continue;
            }
            var herramientas = await HerramientasPostgres.LocalizarAsync(pg, ct).ConfigureAwait(false);
            if (herramientas != null) pg.CarpetaHerramientas = herramientas.Carpeta;
            config.Postgres = pg;
            config.Guardar();
            return true;
        }
        return false;
    }

    private static string? DelInstalador(ConfigPostgres config)
        => Entradas().Where(e => (e[0] == "*" || e[0].Equals(config.Servidor, StringComparison.OrdinalIgnoreCase) || (EsLocal(e[0]) && EsLocal(config.Servidor)))
                && (e[1] == "*" || e[1] == config.Puerto.ToString(System.Globalization.CultureInfo.InvariantCulture))
                && (e[3] == "*" || e[3] == config.Usuario))
            .Select(e => e[4]).FirstOrDefault();

    private static bool EsLocal(string servidor) => servidor is "*" or "localhost" or "127.0.0.1" or "::1";

    // Las líneas servidor:puerto:base:usuario:contraseña del fichero de contraseñas de PostgreSQL.
    private static IEnumerable<string[]> Entradas()
    {
        string fichero = Environment.GetEnvironmentVariable("PGPASSFILE") is { Length: > 0 } f ? f
            : Environment.OSVersion.Platform == PlatformID.Win32NT
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "postgresql", "pgpass.conf")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pgpass");
        string[] lineas;
        try { lineas = File.Exists(fichero) ? File.ReadAllLines(fichero) : Array.Empty<string>(); }
        catch { yield break; }
        foreach (string l in lineas.Where(l => l.Length > 0 && !l.StartsWith("#")))
        {
            // Los ':' y '\' escritos con '\' delante son parte del valor.
            var campos = System.Text.RegularExpressions.Regex.Split(l, @"(?<!\\):")
                .Select(c => c.Replace("\\:", ":").Replace("\\\\", "\\")).ToArray();
            if (campos.Length >= 5) yield return campos;
        }
    }
}
