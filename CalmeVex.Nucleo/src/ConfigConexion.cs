using System.Collections.Generic;

namespace CalmeVex.Nucleo;

public sealed class ConfigPostgres
{
    public bool Activo { get; set; } = true;
    public string Servidor { get; set; } = "localhost";
    public int Puerto { get; set; } = 5432;
    public string Usuario { get; set; } = "postgres";

    /// <summary>
    /// Carpeta del cliente de PostgreSQL (donde están pg_dump, psql...).
    /// </summary>
    public string CarpetaHerramientas { get; set; } = "";
}

public sealed class ConfigSqlServer
{
    /// <summary>
    /// Si las instancias de SQL Server se fijaron A MANO en vez de venir sacadas de Windows.
    /// </summary>
    public bool FijadoAMano { get; set; }

    /// <summary>
    /// Varios servidores de SQL Server: se copian las bases de todos ellos.
    /// </summary>
    public List<string> Servidores { get; set; } = new();
    public string Usuario { get; set; } = "";
}
