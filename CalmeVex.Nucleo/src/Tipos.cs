/*
 * Holds shared result types and ErrorClaro, whose message callers show unchanged, while other
 * exceptions are cut to their first line before display.
 */
namespace CalmeVex.Nucleo;

/// <summary>Una base de datos y su peso.</summary>
public sealed record BaseDatos(string Nombre, long Bytes);

/// <summary>Datos sacados del servidor: versión y bases.</summary>
public sealed record InfoServidor(int VersionMayor, string VersionTexto, IReadOnlyList<BaseDatos> Bases);

/// <summary>
/// Un error con un mensaje pensado para el usuario, que se le muestra tal cual.
/// </summary>
public sealed class ErrorClaro : Exception
{
    public ErrorClaro(string mensaje, Exception? interna = null) : base(mensaje, interna) { }
}
