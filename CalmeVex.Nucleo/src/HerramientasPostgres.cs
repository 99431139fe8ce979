/*
 * Finds PostgreSQL's client tools (pg_dump, pg_dumpall, pg_restore). The configured folder is
 * tried first, then the usual install folders, newest version first, then the folders on PATH.
 * The first folder holding all three wins, and its pg_dump --version gives the version.
 */
using System.Text.RegularExpressions;

namespace CalmeVex.Nucleo;

/// <summary>Las herramientas de copia de PostgreSQL encontradas en este equipo.</summary>
public sealed class HerramientasPostgres
{
    private static readonly string Extension = Environment.OSVersion.Platform == PlatformID.Win32NT ? ".exe" : "";

    public string Carpeta { get; }
    public int VersionMayor { get; }
    public string VersionTexto { get; }
    public string PgDump => Path.Combine(Carpeta, "pg_dump" + Extension);
    public string PgDumpAll => Path.Combine(Carpeta, "pg_dumpall" + Extension);
    public string PgRestore => Path.Combine(Carpeta, "pg_restore" + Extension);

    private HerramientasPostgres(string carpeta, int versionMayor, string versionTexto)
    {
        Carpeta = carpeta;
        VersionMayor = versionMayor;
        VersionTexto = versionTexto;
    }

    /// <summary>null si no hay herramientas en ninguna de las carpetas conocidas.</summary>
    public static async Task<HerramientasPostgres?> LocalizarAsync(ConfigPostgres config, CancellationToken ct)
    {
        foreach (string carpeta in Candidatas(config))
        {
            ct.ThrowIfCancellationRequested();
            var h = new HerramientasPostgres(carpeta, 0, "");
            if (!File.Exists(h.PgDump) || !File.Exists(h.PgDumpAll) || !File.Exists(h.PgRestore)) continue;
            try
            {
                var r = await Proceso.EjecutarAsync(h.PgDump, new[] { "--version" }, null, ct).ConfigureAwait(false);
                var m = Regex.Match(r.Salida, @"(\d+)(\.\d+)*");
                if (r.Codigo != 0 || !m.Success) continue;
                return new HerramientasPostgres(carpeta, int.Parse(m.Groups[1].Value), r.Salida.Trim());
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Registro.Escribir("pg_dump --version en " + carpeta + ": " + ex.Message); }
        }
        return null;
    }

    private static IEnumerable<string> Candidatas(ConfigPostgres config)
    {
        if (!string.IsNullOrWhiteSpace(config.CarpetaHerramientas)) yield return config.CarpetaHerramientas.Trim();
        var instaladas = new List<string>();
        foreach (string raiz in new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PostgreSQL"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "PostgreSQL"),
            "/usr/lib/postgresql",
        })
        {
            try
            {
                if (raiz.Length > 0 && Directory.Exists(raiz))
                    instaladas.AddRange(Directory.GetDirectories(raiz).Select(d => Path.Combine(d, "bin")));
            }
            catch { }
        }
        // "16" va antes que "9.6": se ordena por el número de la carpeta de la versión.
        foreach (string c in instaladas.OrderByDescending(c => double.TryParse(Path.GetFileName(Path.GetDirectoryName(c)),
                     System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0))
            yield return c;
        foreach (string c in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            if (c.Trim().Length > 0) yield return c.Trim();
    }
}
