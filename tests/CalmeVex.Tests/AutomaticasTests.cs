/*
 * Tests for automatic copies: scheduling the task, the --trabajo job and retention. For each test
 * instance, the constructor exports the tareas folder under the shared Entorno folder through
 * SCHTASKS_STANDIN and puts stubs/ruta first on PATH. Programador's task then ends up as the XML
 * file that Tarea points to. Tests that run the job first save a Configuracion built by
 * Automatica, which the separate --trabajo process reads. In finally they save the Entorno
 * configuration again, so later tests in the "Datos" collection find it as before.
 */
namespace CalmeVex.Tests;

// Las copias automáticas: la tarea, en el sustituto del Programador de tareas (stubs/ruta en el PATH
// y sus tareas en una carpeta de la prueba); el trabajo --trabajo; las copias que se guardan.
[Collection("Datos")]
public class AutomaticasTests
{
    private readonly Entorno _entorno;
    private readonly string _tareas;

    public AutomaticasTests(Entorno entorno)
    {
        _entorno = entorno;
        _tareas = Path.Combine(entorno.Carpeta, "tareas");
        Environment.SetEnvironmentVariable("SCHTASKS_STANDIN", _tareas);
        string ruta = Path.Combine(Entorno.Raiz, "stubs", "ruta");
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // The StartsWith check keeps repeated constructions from adding stubs/ruta to the
        // process-wide PATH again and again.
        if (!path.StartsWith(ruta)) Environment.SetEnvironmentVariable("PATH", ruta + Path.PathSeparator + path);
    }

    private string Tarea => Path.Combine(_tareas, Programador.NombreTarea + ".xml");

    /// <summary>
    /// Builds a configuration that copies databases but not documents, with automatic copies active
    /// and a destination of their own per base name, so each test's files stay apart.
    /// </summary>
    private Configuracion Automatica(string nombre)
    {
        var config = new Configuracion { CopiarDocumentos = false };
        config.SqlServer.FijadoAMano = true;
        config.Automatica.Activa = true;
        config.Automatica.Destino = Path.Combine(_entorno.Carpeta, "automaticas_" + nombre);
        return config;
    }

    [Fact]
    public async Task Activar_semanal_guarda_la_tarea_con_su_xml_y_la_proxima_copia_cae_en_un_dia_marcado()
    {
        // The days are given out of order, 4 then 2, yet the XML below lists Tuesday before
        // Thursday, so they are written in week order.
        var a = new ConfigAutomatica { Activa = true, Frecuencia = "Semanal", DiasSemana = [4, 2], Hora = "21:15" };

        await Programador.ActivarAsync(a, Entorno.Exe, default);

        string xml = File.ReadAllText(Tarea);
        Assert.Contains("<DaysOfWeek><Tuesday /><Thursday /></DaysOfWeek>", xml);
        Assert.Contains($"<Command>{Entorno.Exe}</Command><Arguments>--trabajo</Arguments>", xml);
        // Del viernes 25 al martes 29; pasada esa, el jueves 31.
        Assert.Equal(new DateTime(2026, 12, 29, 21, 15, 0), Programador.ProximaEjecucion(a, new DateTime(2026, 12, 25, 10, 0, 0)));
        // From exactly 21:15 on the Tuesday, the answer is not that same run, because
        // ProximaEjecucion looks strictly after the given moment.
        Assert.Equal(new DateTime(2026, 12, 31, 21, 15, 0), Programador.ProximaEjecucion(a, new DateTime(2026, 12, 29, 21, 15, 0)));
    }

    [Fact]
    public async Task Desactivar_quita_la_tarea_y_lanzar_una_que_no_existe_da_un_error_claro()
    {
        // A ConfigAutomatica with only Activa set is enough to create the task.
        await Programador.ActivarAsync(new ConfigAutomatica { Activa = true }, Entorno.Exe, default);

        await Programador.DesactivarAsync(default);

        Assert.False(File.Exists(Tarea));
        // With the task removed, launching it fails with an ErrorClaro whose fixed prefix is
        // followed by text starting with "ERROR:".
        var e = await Assert.ThrowsAsync<ErrorClaro>(() => Programador.EjecutarAhoraAsync(default));
        Assert.StartsWith("No se pudo lanzar la copia automática: ERROR:", e.Message);
    }

    [Fact]
    public async Task Probar_ahora_lanza_el_trabajo_por_la_tarea_y_la_copia_queda_en_el_destino_automatico()
    {
        string nombre = await _entorno.NuevaBaseAsync();
        var config = Automatica(nombre);
        // Saved before activating, because the task runs the job in a separate process that reads
        // the saved configuration.
        config.Guardar();
        try
        {
            await Programador.ActivarAsync(config.Automatica, Entorno.Exe, default);
            // Taken before the launch, so that only history entries from this run are counted
            // below.
            DateTime desde = DateTime.Now;
            await Programador.EjecutarAhoraAsync(default);

            // La tarea corre aparte: se espera a que haya copiado todas las bases del servidor.
            var bases = (await ServidorPostgres.ConsultarAsync(config.Postgres, CredencialesPostgres.Contrasena(config.Postgres), default))
                .Bases.Select(b => b.Nombre).ToList();
            List<EntradaHistorial> hechas = new();
            // Polls every 200 ms for at most 600 rounds, about two minutes, until there is one
            // PostgreSQL entry per database on the server. On timeout it just falls through to the
            // assertions.
            for (int i = 0; i < 600 && hechas.Count < bases.Count; i++)
            {
                await Task.Delay(200);
                hechas = Historial.Leer().Where(e => e.Fecha >= desde && e.Motor == "PostgreSQL").ToList();
            }
            await Task.Delay(1000);

            // Exactly one entry must belong to the base created here. Its Detalle is shown if the
            // copy failed, and its file must lie under Automatica.Destino.
            var copia = Assert.Single(hechas, e => e.Base == nombre);
            Assert.Equal("Automatica", copia.Tipo);
            Assert.True(copia.Correcta, copia.Detalle);
            Assert.StartsWith(config.Automatica.Destino, copia.Fichero);
            Assert.True(File.Exists(copia.Fichero));
        }
        finally { _entorno.Config.Guardar(); }
    }

    [Fact]
    public async Task El_trabajo_da_0_desactivado_sin_hacer_nada_2_sin_bases_y_1_si_una_base_falla()
    {
        string nombre = await _entorno.NuevaBaseAsync();
        var config = Automatica(nombre);
        try
        {
            // With copies off, the exit code is 0 and no history entry is written.
            config.Automatica.Activa = false;
            config.Guardar();
            int antes = Historial.Leer().Count;
            Assert.Equal(0, Entorno.Trabajo());
            Assert.Equal(antes, Historial.Leer().Count);

            config.Automatica.Activa = true;
            // With PostgreSQL off there is nothing to copy, so the exit code is 2. The newest
            // history entry, index 0 because Leer returns newest first, explains why.
            config.Postgres.Activo = false;
            config.Guardar();
            Assert.Equal(2, Entorno.Trabajo());
            Assert.Equal("No hay ninguna base para copiar.", Historial.Leer()[0].Detalle);

            // Un fichero donde iría la carpeta de la base: esa no se puede copiar, las demás sí.
            config.Postgres.Activo = true;
            config.Guardar();
            Directory.CreateDirectory(config.Automatica.Destino);
            File.WriteAllText(Path.Combine(config.Automatica.Destino, nombre), "");
            // When some bases fail and others do not, the exit code is 1 and the entry for the
            // blocked base is marked incorrect.
            Assert.Equal(1, Entorno.Trabajo());
            Assert.False(Historial.Leer().First(e => e.Base == nombre).Correcta);
        }
        finally { _entorno.Config.Guardar(); }
    }

    [Fact]
    public void Con_dos_copias_a_guardar_se_borra_la_automatica_mas_antigua_y_nunca_una_manual()
    {
        string destino = Path.Combine(_entorno.Carpeta, "retencion");
        Directory.CreateDirectory(Path.Combine(destino, "empresa"));
        string Copia(string sello, string tipo)
        {
            string f = Path.Combine(destino, "empresa", $"empresa_{sello}.dump");
            File.WriteAllText(f, "copia");
            // The file names carry no copy type; only this history entry records whether a copy is
            // Manual or Automatica.
            Historial.Anotar(new EntradaHistorial { Fecha = DateTime.Now, Tipo = tipo, Motor = "PostgreSQL", Base = "empresa", Fichero = f, Correcta = true });
            return f;
        }
        string manual = Copia("20261201_2200", "Manual");
        string[] automaticas = { Copia("20261202_2200", "Automatica"), Copia("20261203_2200", "Automatica"), Copia("20261204_2200", "Automatica") };

        // With a limit of 2 and three automatic copies, Aplicar deletes one, the one with the
        // earliest stamp, and returns it. The manual copy, with an even earlier stamp, is not
        // counted and stays.
        Assert.Equal(new[] { automaticas[0] }, Retencion.Aplicar(destino, 2));
        Assert.True(File.Exists(manual) && File.Exists(automaticas[1]) && File.Exists(automaticas[2]));
    }

    [Fact]
    public void La_copia_prevista_sin_hacer_es_la_ultima_hora_pasada_sin_automatica_despues_de_activarlas()
    {
        // Daily at 22:00, activated at 09:00 five days before ahora.
        var a = new ConfigAutomatica { Activa = true, Hora = "22:00", ActivadaEl = new DateTime(2026, 12, 20, 9, 0, 0) };
        var ahora = new DateTime(2026, 12, 25, 10, 0, 0);
        var hecha = new EntradaHistorial { Tipo = "Automatica", Fecha = new DateTime(2026, 12, 24, 22, 3, 0) };

        // From 10:00, the last 22:00 that has passed is the previous evening's, twelve hours ago.
        // With an empty history it counts as missed.
        Assert.Equal(new DateTime(2026, 12, 24, 22, 0, 0), Programador.CopiaPrevistaSinHacer(a, [], ahora));
        // An automatic entry at 22:03, after that scheduled time, means the copy was done.
        Assert.Null(Programador.CopiaPrevistaSinHacer(a, [hecha], ahora));
        // Menos de tres horas después de la hora todavía no cuenta: la previa es la del día antes.
        Assert.Equal(new DateTime(2026, 12, 24, 22, 0, 0), Programador.CopiaPrevistaSinHacer(a, [], new DateTime(2026, 12, 26, 0, 30, 0)));
        // Activation at 23:00, after the last scheduled 22:00, means no copy was due yet.
        a.ActivadaEl = new DateTime(2026, 12, 24, 23, 0, 0);
        Assert.Null(Programador.CopiaPrevistaSinHacer(a, [], ahora));
    }
}
