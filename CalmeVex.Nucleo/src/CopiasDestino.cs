/*
 * Holds data only: a record for a backup found at the destination, defaulting to PostgreSQL,
 * unencrypted and no package, and a mutable restore result filled in step by step.
 */
namespace CalmeVex.Nucleo;

/// <summary>
/// Una copia que hay en el destino.
/// </summary>
public sealed record CopiaEncontrada(string Base, DateTime Fecha, long Bytes, string Ruta,
    string Motor = "PostgreSQL", bool Cifrada = false, string? Paquete = null);

/// <summary>
/// Resultado de una restauración: la base final, avisos y duración real.
/// </summary>
public sealed class ResultadoRestauracion
{
    public bool Correcta { get; set; }
    public bool Cancelada { get; set; }
    public bool FaltaContrasena { get; set; }
    public string BaseFinal { get; set; } = "";
    public string BaseAnterior { get; set; } = "";
    /// <summary>
    /// Get-only and created empty, so callers add warnings to it and it is never null.
    /// </summary>
    public List<string> Avisos { get; } = [];
    public string Detalle { get; set; } = "";
    public TimeSpan Duracion { get; set; }
}
