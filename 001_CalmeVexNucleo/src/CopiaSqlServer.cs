/*
 * Builds the message shown when a SQL Server backup lacks permission. The remedy it suggests
 * depends on whether the process runs as the system account and whether a SQL Server user is set.
 */
using System.Security.Principal;

namespace CalmeVex.Nucleo;

// Copia las bases de SQL Server con BACKUP DATABASE.
public static class CopiaSqlServer
{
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
