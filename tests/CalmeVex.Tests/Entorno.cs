using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

namespace CalmeVex.Tests;

// Las pruebas usan la carpeta de datos real del programa (Rutas.Base) y el PostgreSQL local: lo
// que había en la carpeta se guarda al empezar y se deja como estaba al terminar. La contraseña
// de "postgres" es la de CALMEVEX_PG_CLAVE (por omisión "postgres", como la deja .ci/run).
public sealed class Entorno : IDisposable
{
    private static readonly string[] Ficheros = { Rutas.Configuracion, Rutas.Secretos, Rutas.Historial };
    private readonly Dictionary<string, byte[]?> _antes = new();

    public string Carpeta { get; } = Path.Combine(Path.GetTempPath(), "calmevex_pruebas_" + Guid.NewGuid().ToString("N"));
    public Configuracion Config { get; } = new() { CopiarDocumentos = false };
    public List<string> Bases { get; } = new();

    /// <summary>La carpeta del proyecto, la que tiene CalmeVex.slnx.</summary>
    public static string Raiz { get; } = BuscarRaiz(AppContext.BaseDirectory);
    public static string Exe { get; } = Path.Combine(Raiz, "CalmeVex", "bin", "Debug", "net48", "CalmeVex.exe");

    private static string BuscarRaiz(string d) => File.Exists(Path.Combine(d, "CalmeVex.slnx")) ? d : BuscarRaiz(Path.GetDirectoryName(d)!);

    // La copia automática tal como la lanza la tarea programada: el programa con --trabajo.
    public static int Trabajo()
    {
        bool mono = Type.GetType("Mono.Runtime") != null;
        using var p = Process.Start(new ProcessStartInfo(mono ? "mono" : Exe, (mono ? $"\"{Exe}\" " : "") + "--trabajo") { UseShellExecute = false })!;
        p.WaitForExit();
        return p.ExitCode;
    }

    // Las ventanas de las pruebas, todas en un mismo hilo STA: el WindowsFormsSynchronizationContext
    // de Mono devuelve lo que sigue a cada await al primer hilo que lo usó.
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Ventanas = new();
    private static readonly Lazy<Thread> HiloVentanas = new(() =>
    {
        var hilo = new Thread(() => { foreach (var escena in Ventanas.GetConsumingEnumerable()) escena(); }) { IsBackground = true };
        hilo.SetApartmentState(ApartmentState.STA);
        hilo.Start();
        return hilo;
    });

    // Una ventana del programa, como la crea él, con su bucle de mensajes, que recoge lo que la
    // ventana espera. Hace falta una pantalla (DISPLAY; README: bajo xvfb-run).
    public static void EnVentana(string clase, Func<Form, Task> escena)
    {
        Exception? error = null;
        using var hecha = new ManualResetEventSlim();
        _ = HiloVentanas.Value;
        Ventanas.Add(() =>
        {
            try
            {
                using var f = (Form)Activator.CreateInstance(Assembly.LoadFrom(Exe).GetType("CalmeVex." + clase, true)!, true)!;
                var t = escena(f);
                while (!t.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); }
                error = t.Exception?.InnerException;
            }
            catch (Exception e) { error = e; }
            hecha.Set();
        });
        hecha.Wait();
        if (error != null) throw error;
    }

    /// <summary>Un campo o una propiedad privados de la ventana.</summary>
    public static T De<T>(object o, string nombre) => (T)(o.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(o)
        ?? o.GetType().GetProperty(nombre)!.GetValue(o)!);

    /// <summary>Lo que hace la ventana al pulsar o al abrirse: un método privado asíncrono.</summary>
    public static Task Llamar(object o, string metodo) => (Task)o.GetType().GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, null)!;

    public Entorno()
    {
        foreach (string f in Ficheros) _antes[f] = File.Exists(f) ? File.ReadAllBytes(f) : null;
        Secretos.Guardar(Secretos.ClavePostgres, Environment.GetEnvironmentVariable("CALMEVEX_PG_CLAVE") ?? "postgres");
        Config.Guardar();
        Directory.CreateDirectory(Carpeta);
    }

    /// <summary>Crea una base con una tabla "t" de n filas.</summary>
    public async Task<string> NuevaBaseAsync(int filas = 3)
    {
        string nombre = "cvx_prueba_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string clave = CredencialesPostgres.Contrasena(Config.Postgres);
        await ServidorPostgres.EjecutarAsync(Config.Postgres, clave, "postgres", "CREATE DATABASE " + nombre, default);
        Bases.Add(nombre);
        await ServidorPostgres.EjecutarAsync(Config.Postgres, clave, nombre,
            $"CREATE TABLE t (n int); INSERT INTO t SELECT generate_series(1, {filas})", default);
        return nombre;
    }

    public async Task<int> FilasAsync(string baseDatos)
        => int.Parse((await ServidorPostgres.PrimeraFilaAsync(Config.Postgres, CredencialesPostgres.Contrasena(Config.Postgres),
            baseDatos, "SELECT count(*) FROM t", default))![0]);

    public void Dispose()
    {
        string clave = CredencialesPostgres.Contrasena(Config.Postgres);
        var todas = ServidorPostgres.ConsultarAsync(Config.Postgres, clave, default).GetAwaiter().GetResult().Bases
            .Select(b => b.Nombre).Where(n => Bases.Any(n.StartsWith)).ToList();
        foreach (string b in todas)
            ServidorPostgres.EjecutarAsync(Config.Postgres, clave, "postgres", "DROP DATABASE IF EXISTS " + b, default).GetAwaiter().GetResult();
        foreach (var f in _antes)
        {
            if (f.Value != null) File.WriteAllBytes(f.Key, f.Value);
            else if (File.Exists(f.Key)) File.Delete(f.Key);
        }
        try { Directory.Delete(Carpeta, true); } catch { }
    }
}

[CollectionDefinition("Datos")]
public sealed class ColeccionDatos : ICollectionFixture<Entorno> { }
