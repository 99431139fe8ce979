/*
 * Backs up one SQL Server database with BACKUP DATABASE into nombre_<sello>.bak in the destination,
 * then verifies it with RESTORE VERIFYONLY and hashes it; a failed copy deletes the file. Also
 * builds the message shown when a SQL Server backup lacks permission. The remedy it suggests
 * depends on whether the process runs as the system account and whether a SQL Server user is set.
 */
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Data.SqlClient;

namespace CalmeVex.Nucleo;

// Copia las bases de SQL Server con BACKUP DATABASE.
public static class CopiaSqlServer
{
    public static async Task<ResultadoBase> CopiarBaseAsync(ConfigSqlServer config, string servidor, string nombre,
        string destino, string sello, IProgress<string>? progreso, CancellationToken ct)
    {
        var reloj = Stopwatch.StartNew();
        var r = new ResultadoBase { Motor = "SQL Server", Base = nombre };
        string fichero = Path.Combine(destino, $"{Texto.NombreFichero(nombre)}_{sello}.bak");
        try
        {
            Directory.CreateDirectory(destino);
            Borrar(fichero);
            // El servidor escribe y lee el fichero; el nombre de la base y la ruta van como parámetros.
            using (var cn = new SqlConnection(ServidorSql.Cadena(config, servidor)))
            {
                await cn.OpenAsync(ct).ConfigureAwait(false);
                using (var cmd = new SqlCommand("BACKUP DATABASE @base TO DISK = @fichero WITH INIT, CHECKSUM", cn) { CommandTimeout = 0 })
                {
                    cmd.Parameters.AddWithValue("@base", nombre);
                    cmd.Parameters.AddWithValue("@fichero", fichero);
                    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
                progreso?.Report($"Comprobando la copia de {nombre}…");
                using (var cmd = new SqlCommand("RESTORE VERIFYONLY FROM DISK = @fichero", cn) { CommandTimeout = 0 })
                {
                    cmd.Parameters.AddWithValue("@fichero", fichero);
                    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
            }
            using (var fs = File.OpenRead(fichero))
                r.Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.Create().ComputeHash(fs));
            r.Fichero = fichero;
            r.Bytes = new FileInfo(fichero).Length;
            r.Correcta = true;
            r.Detalle = "Copia comprobada.";
            Registro.Escribir($"OK {nombre} (SQL Server {servidor}): {fichero}, {r.Bytes} bytes, SHA-256 {r.Sha256}");
        }
        catch (OperationCanceledException)
        {
            Borrar(fichero);
            throw;
        }
        catch (Exception ex)
        {
            Borrar(fichero);
            // 262: sin permiso de BACKUP DATABASE en la base.
            r.SinPermiso = ex is SqlException { Number: 262 };
            r.Detalle = r.SinPermiso ? MotivoSinPermiso(config, servidor) : $"SQL Server ({servidor}): " + ex.Message.Split('\n')[0].Trim();
            Registro.Escribir($"FALLO {nombre} (SQL Server {servidor}): {ex}");
        }
        r.Duracion = reloj.Elapsed;
        return r;
    }

    // Con la cuenta del sistema y sin usuario de SQL Server, el remedio es «Guardar» en
    // «Copias automáticas»; en otro caso hace falta un usuario de SQL Server con permiso de copia.
    public static string MotivoSinPermiso(ConfigSqlServer config, string servidor)
    {
        bool esSistema;
        // If the identity cannot be read, the account is treated as not the system one, so the
        // second, more general message is used.
        try { esSistema = WindowsIdentity.GetCurrent().IsSystem; }
        catch { esSistema = false; }

        // Only the system account with no SQL Server user gets the hint to save the automatic copy
        // settings.
        if (esSistema && string.IsNullOrWhiteSpace(config.Usuario))
            return $"La copia automática no tiene permiso en SQL Server ({servidor}) para copiar la base. " +
                   "Abra «Copias automáticas» y pulse «Guardar»: el programa da el permiso o le pide " +
                   "un usuario de SQL Server.";

        // With no user set, the message names the Windows account. For example, with Usuario empty
        // and the account "backup", the message begins "Su usuario de Windows (backup)".
        var quien = string.IsNullOrWhiteSpace(config.Usuario)
            ? $"Su usuario de Windows ({Environment.UserName})"
            : $"El usuario de SQL Server «{config.Usuario}»";
        return $"{quien} no tiene permiso para copiar esta base en SQL Server ({servidor}). " +
               "Pulse «Conexión» e indique un usuario de SQL Server con permiso de copia (por ejemplo, sa).";
    }

    private static void Borrar(string fichero)
    {
        try { if (fichero.Length > 0 && File.Exists(fichero)) File.Delete(fichero); } catch { }
    }
}
