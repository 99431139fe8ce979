using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;

namespace CalmeVex.Nucleo;

public static class Cifrado
{
    public const string Sufijo = ".cifrada.zip";

    /// <summary>
    /// La contraseña de cifrado y descifrado que tiene guardada este puesto. Vacía si no hay
    /// ninguna.
    /// </summary>
    public static string ContrasenaGuardada() => Secretos.Obtener(Secretos.ClaveCifrado);

    public static bool EstaCifrado(string fichero) => fichero.EndsWith(Sufijo, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// El nombre del contenido: el del fichero sin el sufijo de cifrar, si lo lleva.
    /// </summary>
    public static string SinSufijo(string fichero)
    {
        return EstaCifrado(fichero) ? fichero[..^Sufijo.Length] : fichero;
    }

    /// <summary>
    /// Cifra un fichero: un ZIP de UN fichero DENTRO, con contraseña y AES-256, de nivel
    /// mínimo (1): no comprime, solo cifra. El resultado queda en <c>nombre.cifrada.zip</c>
    /// y el original se borra. Antes de borrar el original lo COMPRUEBA leyéndolo de vuelta
    /// con su contraseña y comparando su SHA-256.
    /// </summary>
    public static Task<string> CifrarAsync(string fichero, string contrasena, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            string destino = fichero + Sufijo;
            string temporal = destino + ".tmp";
            if (File.Exists(destino))
                throw new Exception("ya existe una copia cifrada con ese nombre: " + destino);

            try
            {
                string sha;
                using (var entrada = File.OpenRead(fichero))
                using (var huella = SHA256.Create())
                using (var zos = new ZipOutputStream(File.Create(temporal)))
                {
                    zos.SetLevel(1); // minimo: solo cifra, no comprime
                    zos.Password = contrasena;
                    var elemento = new ZipEntry(ZipEntry.CleanName(Path.GetFileName(fichero)))
                    {
                        AESKeySize = 256,
                        DateTime = File.GetLastWriteTime(fichero),
                        Size = entrada.Length,
                    };
                    zos.PutNextEntry(elemento);
                    var buffer = new byte[1024 * 1024];
                    int leidos;
                    while ((leidos = entrada.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        huella.TransformBlock(buffer, 0, leidos, null, 0);
                        zos.Write(buffer, 0, leidos);
                    }
                    huella.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                    sha = Convert.ToHexString(huella.Hash!);
                    zos.CloseEntry();
                    zos.Finish();
                }

                // El contenido recien cifrado se lee de vuelta del disco con la contraseña y
                // se resume: si no coincide, el original se queda donde esta.
                if (HuellaDelContenido(temporal, contrasena, ct) != sha)
                    throw new Exception("el fichero cifrado no supera la comprobación (su contenido no coincide con el original).");

                File.Move(temporal, destino);
                File.Delete(fichero);
                return destino;
            }
            catch
            {
                try { if (File.Exists(temporal)) File.Delete(temporal); } catch { }
                throw;
            }
        }, ct);
    }

    /// <summary>
    /// La huella SHA-256 del (unico) contenido de un fichero cifrado, leyendolo entero de
    /// vuelta con la contraseña.
    /// </summary>
    private static string HuellaDelContenido(string cifrado, string contrasena, CancellationToken ct)
    {
        using var zip = new ZipFile(cifrado) { Password = contrasena };
        if (zip.Count != 1)
            throw new Exception("el fichero cifrado no tiene el contenido esperado.");
        using Stream datos = zip.GetInputStream(zip[0]);
        using var huella = SHA256.Create();
        var buffer = new byte[1024 * 1024];
        int leidos;
        while ((leidos = datos.Read(buffer, 0, buffer.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            huella.TransformBlock(buffer, 0, leidos, null, 0);
        }
        huella.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return Convert.ToHexString(huella.Hash!);
    }

    /// <summary>
    /// Descifra un ZIP de CalmeVex (el único fichero que lleva dentro).
    /// Con la contraseña mala lanza <see cref="ErrorContrasena"/> y quita el fichero roto
    /// del destino.
    /// </summary>
    public static Task DescifrarAsync(string cifrado, string destino, string contrasena, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            try
            {
                using var zip = new ZipFile(cifrado) { Password = contrasena };
                if (zip.Count != 1)
                    throw new ErrorClaro("El fichero no es una copia cifrada de CalmeVex.");
                var entrada = zip[0];
                using (Stream datos = zip.GetInputStream(entrada))
                using (var salida = File.Create(destino))
                {
                    var buffer = new byte[1024 * 1024];
                    int leidos;
                    while ((leidos = datos.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        salida.Write(buffer, 0, leidos);
                    }
                }
                // Una copia a la mitad de cifrar (proceso cortado, disco lleno) sale con menos
                // de lo que dice: se compara con lo que dice la entrada, para no dejar un
                // fichero cortado como si fuera una copia buena.
                if (entrada.Size >= 0 && new FileInfo(destino).Length != entrada.Size)
                    throw new ErrorClaro("La copia cifrada está dañada: el contenido no tiene el tamaño esperado.");
            }
            catch (OperationCanceledException)
            {
                try { if (File.Exists(destino)) File.Delete(destino); } catch { }
                throw;
            }
            catch (ErrorClaro)
            {
                try { if (File.Exists(destino)) File.Delete(destino); } catch { }
                throw;
            }
            catch (UnauthorizedAccessException)
            {
                // Problema de permisos de la carpeta de destino, NO es la contraseña: no se
                // tapa. El que llama reintenta en otra carpeta.
                throw;
            }
            catch (Exception e)
            {
                try { if (File.Exists(destino)) File.Delete(destino); } catch { }
                Registro.Escribir("Descifrar " + cifrado + ": " + e.GetType().Name + ": " + e.Message);
                throw new ErrorContrasena("La contraseña de cifrado no es correcta (o el fichero está dañado).", e);
            }
        }, ct);
    }
}

/// <summary>Descifrado sin éxito (suele ser la contraseña).</summary>
public sealed class ErrorContrasena : Exception
{
    public ErrorContrasena(string mensaje, Exception? interna = null) : base(mensaje, interna) { }
}
