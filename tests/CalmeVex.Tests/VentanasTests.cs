/*
 * Checks what the windows rely on: secret storage, the help page embedded in the executable, the
 * single-instance lock, and two forms driven through reflection with Entorno's helpers. The form
 * tests save a configuration for the form to load, and put the shared one back in finally because
 * other tests in the "Datos" collection load the same saved file.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace CalmeVex.Tests;

// Lo que sostiene a las ventanas: las contraseñas de «Conexión» y «Cifrado y avisos», el manual de
// «Ayuda» y un solo asistente abierto a la vez; y, abiertas, «Copiar ahora» y «Restaurar».
[Collection("Datos")]
public class VentanasTests(Entorno entorno)
{
    [Fact]
    public void Las_contrasenas_se_guardan_cifradas_y_cada_una_conserva_las_demas()
    {
        // An empty value counts as not having that secret, the PostgreSQL secret is still present,
        // and the secrets file must not contain the plain text.
        Secretos.Guardar(Secretos.ClaveCifrado, "clave-de-prueba-1");
        Secretos.Guardar(Secretos.ClaveSmtp, "");

        Assert.Equal("clave-de-prueba-1", Secretos.Obtener(Secretos.ClaveCifrado));
        Assert.False(Secretos.Tiene(Secretos.ClaveSmtp));
        Assert.True(Secretos.Tiene(Secretos.ClavePostgres));
        Assert.DoesNotContain("clave-de-prueba-1", Encoding.UTF8.GetString(File.ReadAllBytes(Rutas.Secretos)));
    }

    [Fact]
    public void La_ayuda_va_dentro_del_programa_con_un_apartado_para_cada_ventana()
    {
        // The help is read from the executable's manifest resource "ayuda.html", and each listed
        // section must carry an id attribute.
        using var s = Assembly.LoadFrom(Entorno.Exe).GetManifestResourceStream("ayuda.html")!;
        string html = new StreamReader(s).ReadToEnd();

        foreach (string apartado in new[] { "inicio", "copiar", "restaurar", "automaticas", "historial", "cifrado", "conexion" })
            Assert.Contains($"id=\"{apartado}\"", html);
    }

    // Sin pantalla (DISPLAY vacío), un asistente que llega a abrir su ventana termina con error.
    private static int Arrancar()
    {
        // Under Mono the executable is run through the mono command with its path quoted;
        // otherwise it is started directly. After 30 seconds the process is killed and -1 is
        // returned, so a hung window fails the test instead of blocking it.
        bool mono = Type.GetType("Mono.Runtime") != null;
        var psi = new ProcessStartInfo(mono ? "mono" : Entorno.Exe, mono ? $"\"{Entorno.Exe}\"" : "") { UseShellExecute = false };
        psi.EnvironmentVariables["DISPLAY"] = "";
        using var p = Process.Start(psi)!;
        if (!p.WaitForExit(30000)) { p.Kill(); return -1; }
        return p.ExitCode;
    }

    [Fact]
    public void Con_un_asistente_abierto_el_segundo_arranque_sale_sin_abrir_otra_ventana()
    {
        // El primero: el mismo cerrojo que toma Program al arrancar.
        var constructor = Assembly.LoadFrom(Entorno.Exe).GetType("CalmeVex.Mutex", true)!.GetConstructors()[0];
        // The third slot is filled by the constructor call and read back below as a bool, which
        // must be true, meaning this test now holds the lock.
        object?[] argumentos = { true, @"Local\CalmeVex.Asistente", null };
        using (var primero = (IDisposable)constructor.Invoke(argumentos))
        {
            Assert.True((bool)argumentos[2]!);
            // While the lock is held, a launch exits with 0 without reaching a window. Once it is
            // released, a launch opens its window and, with DISPLAY empty, ends with a non-zero
            // code.
            Assert.Equal(0, Arrancar());
        }

        Assert.NotEqual(0, Arrancar());
    }

    [Fact]
    public void Copiar_ahora_con_la_conexion_arreglada_ya_no_da_fallo_de_conexion()
    {
        // Port 1 makes loading the PostgreSQL databases fail so that FalloConexion is set; saving
        // makes this the configuration the form reads.
        var config = new Configuracion { CopiarDocumentos = false, SqlServer = { FijadoAMano = true }, Postgres = { Puerto = 1 } };
        config.Guardar();
        try
        {
            Entorno.EnVentana("FormCopiar", async f =>
            {
                await Entorno.Llamar(f, "CargarBasesAsync");
                Assert.True(Entorno.De<bool>(f, "FalloConexion"));

                // «Conexión» guarda el puerto bueno; la ventana relee la configuración y vuelve a cargar.
                entorno.Config.Guardar();
                f.GetType().GetField("_config", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(f, Configuracion.Cargar());
                await Entorno.Llamar(f, "CargarBasesAsync");
                Assert.False(Entorno.De<bool>(f, "FalloConexion"));
            });
        }
        finally { entorno.Config.Guardar(); }
    }

    [Fact]
    public async Task Restaurar_tras_una_restauracion_otra_copia_encima_pide_su_confirmacion()
    {
        string a = await entorno.NuevaBaseAsync(), b = await entorno.NuevaBaseAsync();
        string destino = Path.Combine(entorno.Carpeta, "ventana_restaurar");
        await Catalogo.CopiarAsync(entorno.Config, new[] { new ElementoCopia("PostgreSQL", "localhost", a, 0), new ElementoCopia("PostgreSQL", "localhost", b, 0) },
            destino, "Manual", null, default);
        new Configuracion { CopiarDocumentos = false, DestinoPorDefecto = destino, SqlServer = { FijadoAMano = true } }.Guardar();
        try
        {
            Entorno.EnVentana("FormRestaurar", async f =>
            {
                // Al abrirse busca las copias de la carpeta y lee las bases del servidor.
                f.Show();
                // The loop waits at most 600 × 50 ms, 30 seconds, for the server's databases to
                // load before touching the list.
                for (int i = 0; i < 600 && Entorno.De<List<string>>(f, "_basesPostgres").Count == 0; i++) await Task.Delay(50);
                var lista = Entorno.De<ListView>(f, "_lista");
                ListViewItem Fila(string nombre) => lista.Items.Cast<ListViewItem>().First(i => i.Text == nombre);

                // After a restores into a new database the result label shows. Selecting b then
                // switches to on-top, shows the warning, and the restore button is enabled once
                // b's name is typed.
                Fila(a).Selected = true;
                Entorno.De<RadioButton>(f, "_nueva").Checked = true;
                await Entorno.Llamar(f, "RestaurarAsync");
                Assert.True(Entorno.De<Label>(f, "_final").Visible);

                Fila(b).Selected = true;
                Assert.True(Entorno.De<RadioButton>(f, "_encima").Checked);
                Assert.True(Entorno.De<Panel>(f, "_aviso").Visible);
                Entorno.De<TextBox>(f, "_confirmar").Text = b;
                Assert.True(Entorno.De<Button>(f, "_restaurar").Enabled);
            });
        }
        finally { entorno.Config.Guardar(); }
    }
}
