/*
 * Stand-in for the Windows Task Scheduler's schtasks.exe (there is no Windows here), with the forms
 * Programador uses: /Create /TN nombre /XML fichero [/F], /Delete /TN nombre [/F], /Run /TN nombre
 * and /Query /TN nombre. Each task is kept as its XML in the folder SCHTASKS_STANDIN (by default
 * ~/.local/share/schtasks-standin). /Run starts the task's Exec command with its arguments and
 * returns at once. The stand-in has no clock of its own: the triggers are stored, never fired.
 */
using System.Diagnostics;
using System.Xml.Linq;

internal static class Schtasks
{
    private static readonly XNamespace Tarea = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    private static int Main(string[] args)
    {
        string carpeta = Environment.GetEnvironmentVariable("SCHTASKS_STANDIN") is { Length: > 0 } c ? c
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "schtasks-standin");
        string? Opcion(string nombre)
        {
            int i = Array.FindIndex(args, a => a.Equals(nombre, StringComparison.OrdinalIgnoreCase));
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        string? nombre = Opcion("/TN");
        if (args.Length == 0 || nombre is null) return Error("ERROR: Argumento u opción no válidos. Escriba \"SCHTASKS /?\" para ver el uso.");
        string guardada = Path.Combine(carpeta, nombre + ".xml");
        string orden = args[0].ToUpperInvariant();
        if (orden != "/CREATE" && !File.Exists(guardada)) return Error("ERROR: El sistema no puede encontrar el archivo especificado.");

        switch (orden)
        {
            case "/CREATE":
                string? xml = Opcion("/XML");
                if (xml is null) return Error("ERROR: Falta la opción /XML.");
                if (File.Exists(guardada) && !args.Any(a => a.Equals("/F", StringComparison.OrdinalIgnoreCase)))
                    return Error($"ERROR: Ya existe la tarea \"{nombre}\".");
                try { Accion(XDocument.Load(xml)); }
                catch (Exception e) { return Error("ERROR: La tarea XML no es válida: " + e.Message); }
                Directory.CreateDirectory(carpeta);
                File.Copy(xml, guardada, true);
                Console.WriteLine($"CORRECTO: se creó correctamente la tarea programada \"{nombre}\".");
                return 0;

            case "/DELETE":
                File.Delete(guardada);
                Console.WriteLine($"CORRECTO: la tarea programada \"{nombre}\" se eliminó correctamente.");
                return 0;

            case "/RUN":
                (string programa, string argumentos) = Accion(XDocument.Load(guardada));
                // Its own streams, so whoever reads this program's output does not wait for the task.
                Process.Start(new ProcessStartInfo(programa, argumentos)
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                })!.Dispose();
                Console.WriteLine($"CORRECTO: se intentó ejecutar la tarea programada \"{nombre}\".");
                return 0;

            case "/QUERY":
                (programa, argumentos) = Accion(XDocument.Load(guardada));
                Console.WriteLine("Nombre de tarea:        \\" + nombre);
                Console.WriteLine("Estado:                 Listo");
                Console.WriteLine("Tarea que se ejecutará: " + programa + " " + argumentos);
                return 0;

            default:
                return Error("ERROR: Argumento u opción no válidos. Escriba \"SCHTASKS /?\" para ver el uso.");
        }
    }

    /// <summary>The program and arguments of the task's Exec action; a task without one is not valid.</summary>
    private static (string programa, string argumentos) Accion(XDocument tarea)
    {
        XElement exec = tarea.Descendants(Tarea + "Exec").FirstOrDefault() ?? throw new InvalidDataException("no tiene acción Exec.");
        string programa = (string?)exec.Element(Tarea + "Command") ?? "";
        if (programa.Length == 0) throw new InvalidDataException("la acción Exec no tiene Command.");
        return (programa, (string?)exec.Element(Tarea + "Arguments") ?? "");
    }

    private static int Error(string aviso)
    {
        Console.Error.WriteLine(aviso);
        return 1;
    }
}
