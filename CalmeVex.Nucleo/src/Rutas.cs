/*
 * Builds every data path under one folder in the common application data folder, recomputed on
 * each access; Asegurar creates that folder and the log folder and is called before writing, as in
 * Secretos.Guardar.
 */
namespace CalmeVex.Nucleo;

public static class Rutas
{
    /// <summary>C:\ProgramData\Alrorel\Backup.</summary>
    public static string Base => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Alrorel", "Backup");
    public static string Configuracion => Path.Combine(Base, "config.json");
    public static string Secretos => Path.Combine(Base, "secretos.dat");
    public static string Historial => Path.Combine(Base, "historial.csv");
    public static string Logs => Path.Combine(Base, "logs");

    public static void Asegurar()
    {
        Directory.CreateDirectory(Base);
        Directory.CreateDirectory(Logs);
    }
}
