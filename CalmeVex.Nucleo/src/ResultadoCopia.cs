/*
 * Holds the outcome of one backup run. There is one ResultadoBase per database, plus run-wide
 * warnings, a stopping error or cancellation, and the elapsed time. The overall verdict and total
 * size are computed from these values.
 */
namespace CalmeVex.Nucleo;

public sealed class ResultadoBase
{
    public string Motor { get; set; } = "PostgreSQL";
    public string Base { get; set; } = "";
    public string Fichero { get; set; } = "";
    public long Bytes { get; set; }
    public TimeSpan Duracion { get; set; }
    public string Sha256 { get; set; } = "";
    public bool Correcta { get; set; }
    public bool SinPermiso { get; set; }
    public string Detalle { get; set; } = "";
}

public sealed class ResultadoCopia
{
    public List<ResultadoBase> Bases { get; } = new();
    public List<string> Avisos { get; } = new();

    // Un fallo que ha parado la copia entera (no un fallo de una base: esas van en Bases).
    public string? ErrorGeneral { get; set; }

    // La copia se ha cancelado pulsando Cancelar.
    public bool Cancelada { get; set; }

    public TimeSpan Duracion { get; set; }

    // Una sola copia para varias bases: el fichero único (Bases lleva una entrada por
    // cada base dentro del paquete). null cuando cada base ha ido a su fichero.
    public ResultadoBase? Paquete { get; set; }

    // Todas las bases han salido bien.
    public bool TodoCorrecto =>
        ErrorGeneral is null && !Cancelada && Bases.Count > 0 && Bases.All(b => b.Correcta);

    /// <summary>
    /// Only successful bases count. For example, bases of 100 and 50 bytes where the second failed
    /// give 100.
    /// </summary>
    public long BytesTotales => Bases.Where(b => b.Correcta).Sum(b => b.Bytes);
}
