using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace CalmeVex.Tests;

// Lo que sostiene a las ventanas, sin abrirlas: las contraseñas de «Conexión» y «Cifrado y avisos»,
// el manual de «Ayuda» y un solo asistente abierto a la vez.
[Collection("Datos")]
public class VentanasTests
{
    [Fact]
    public void Las_contrasenas_se_guardan_cifradas_y_cada_una_conserva_las_demas()
    {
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
        using var s = Assembly.LoadFrom(Entorno.Exe).GetManifestResourceStream("ayuda.html")!;
        string html = new StreamReader(s).ReadToEnd();

        foreach (string apartado in new[] { "inicio", "copiar", "restaurar", "automaticas", "historial", "cifrado", "conexion" })
            Assert.Contains($"id=\"{apartado}\"", html);
    }

    // Sin pantalla (DISPLAY vacío), un asistente que llega a abrir su ventana termina con error.
    private static int Arrancar()
    {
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
        object?[] argumentos = { true, @"Local\CalmeVex.Asistente", null };
        using (var primero = (IDisposable)constructor.Invoke(argumentos))
        {
            Assert.True((bool)argumentos[2]!);
            Assert.Equal(0, Arrancar());
        }

        Assert.NotEqual(0, Arrancar());
    }
}
