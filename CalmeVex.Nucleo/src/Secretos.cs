/*
 * Stores all secrets as one JSON dictionary in a single file, encrypted with DPAPI at machine
 * scope plus a fixed entropy, so it decrypts only on this machine. Every lookup decrypts the whole
 * file again. Saving reads the current set, replaces one key and rewrites the file. A missing or
 * unreadable file reads as an empty set, and a read failure is logged.
 */
namespace CalmeVex.Nucleo;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Los secretos, protegidos con DPAPI para el ámbito de la máquina, todos en un
/// solo fichero.
/// </summary>
public static class Secretos
{
    public const string ClavePostgres = "postgres";
    public const string ClaveSqlServer = "sqlserver";
    public const string ClaveCifrado = "cifrado";
    public const string ClaveSmtp = "smtp";
    static readonly byte[] Entropia = Encoding.UTF8.GetBytes("CalmeVex.v1");

    static Dictionary<string, string> Leer()
    {
        try
        {
            if (!File.Exists(Rutas.Secretos)) return new();
            var crudo = ProtectedData.Unprotect(File.ReadAllBytes(Rutas.Secretos), Entropia, DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(crudo)) ?? new();
        }
        catch (Exception ex)
        {
            Registro.Escribir("No se pudo leer secretos.dat: " + ex.Message);
            return new();
        }
    }

    public static string? Obtener(string clave) => Leer().TryGetValue(clave, out var v) ? v : null;
    /// <summary>
    /// An empty stored value counts the same as a missing key.
    /// </summary>
    public static bool Tiene(string clave) => !string.IsNullOrEmpty(Obtener(clave));

    public static void Guardar(string clave, string valor)
    {
        Rutas.Asegurar();
        var actuales = Leer();
        actuales[clave] = valor;
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(actuales)), Entropia, DataProtectionScope.LocalMachine);
        // Writing to a temporary file and then moving it over the old one means an interrupted
        // write never leaves a truncated secrets file.
        string tmp = Rutas.Secretos + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, Rutas.Secretos, overwrite: true);
    }
}
