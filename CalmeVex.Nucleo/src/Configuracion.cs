/*
 * Reads and writes the program's settings as JSON in the file at Rutas.Configuracion. Cargar
 * always returns a usable object: defaults stand in for a missing or unreadable file and for
 * sections stored as null. Guardar writes to a temporary file and then moves it over the real one.
 */
using System.Text.Json;

namespace CalmeVex.Nucleo;

// La configuración de la copia automática.
public sealed class ConfigAutomatica
{
    public bool Activa { get; set; }

    // "Diaria", "Semanal" o "Mensual".
    public string Frecuencia { get; set; } = "Diaria";

    // 0 = domingo … 6 = sábado.
    public List<int> DiasSemana { get; set; } = new() { 1, 2, 3, 4, 5 };

    public int DiaMes { get; set; } = 1;

    // "HH:mm".
    public string Hora { get; set; } = "22:00";

    public string Destino { get; set; } = "";

    public int CopiasAGuardar { get; set; } = 30;

    public DateTime? ActivadaEl { get; set; }
}

// El aviso al final de cada copia.
public sealed class ConfigAvisos
{
    public bool Activo { get; set; }

    public string Servidor { get; set; } = "";
    /// <summary>
    /// Port 587 with SSL on is the default for sending e-mail notices.
    /// </summary>
    public int Puerto { get; set; } = 587;
    public bool Ssl { get; set; } = true;
    public string Usuario { get; set; } = "";
    public string Remitente { get; set; } = "";
    public string Destinatarios { get; set; } = "";
}

// Lo que el programa recuerda de una ejecución a otra (config.json).
public sealed class Configuracion
{
    public ConfigPostgres Postgres { get; set; } = new();
    public ConfigSqlServer SqlServer { get; set; } = new();

    // Dónde se guardan las copias por defecto.
    public string DestinoPorDefecto { get; set; } = "";

    // Copiar también la carpeta de documentos.
    public bool CopiarDocumentos { get; set; } = true;

    // Copia las bases en un único fichero en lugar de un dump/.bak por cada una.
    public bool UnSoloFichero { get; set; }
    public bool Cifrar { get; set; }

    public ConfigAutomatica Automatica { get; set; } = new();
    public ConfigAvisos Avisos { get; set; } = new();

    /// <summary>
    /// Shared by every Guardar call; the indentation keeps config.json readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new() { WriteIndented = true };

    /// <summary>
    /// Only checks that the file is there, not that it can be read.
    /// </summary>
    public static bool Existe => File.Exists(Rutas.Configuracion);

    public static Configuracion Cargar()
    {
        try
        {
            // A missing file falls through to the defaults at the end without writing anything to
            // the log.
            if (File.Exists(Rutas.Configuracion))
            {
                var c = JsonSerializer.Deserialize<Configuracion>(File.ReadAllText(Rutas.Configuracion));
                if (c is not null)
                {
                    // A property left out of the JSON keeps its initializer, but an explicit null
                    // in the file overwrites it. These lines put a fresh section back so callers
                    // never see null.
                    c.Postgres ??= new ConfigPostgres();
                    c.SqlServer ??= new ConfigSqlServer();
                    c.SqlServer.Servidores ??= new List<string>();
                    c.Automatica ??= new ConfigAutomatica();
                    c.Avisos ??= new ConfigAvisos();
                    return c;
                }
            }
        }
        catch (Exception ex)
        {
            Registro.Escribir($"No se pudo leer config.json: {ex.Message}");
        }
        return new Configuracion();
    }

    public void Guardar()
    {
        Rutas.Asegurar();
        var tmp = Rutas.Configuracion + ".tmp";
        // If this write fails, config.json is untouched because only the .tmp file was being
        // written.
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Opciones));
        // The move with overwrite swaps the finished file in, so a half-written config.json is
        // never left behind.
        File.Move(tmp, Rutas.Configuracion, overwrite: true);
    }
}
