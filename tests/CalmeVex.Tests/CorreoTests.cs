/*
 * Tests of the mail notices against a BuzonSmtp on this machine. They cover a test message, how
 * recipients are parsed, send failures, and the notices the --trabajo job sends when an automatic
 * copy fails and when it works again.
 */
namespace CalmeVex.Tests;

// Los avisos por correo, contra un buzón SMTP en este equipo.
[Collection("Datos")]
public class CorreoTests(Entorno entorno)
{
    /// <summary>
    /// SSL is off because BuzonSmtp speaks plain SMTP. The two recipients are separated by "; " to
    /// check how they get joined.
    /// </summary>
    private static ConfigAvisos Avisos(BuzonSmtp buzon) => new()
    {
        Activo = true, Servidor = "localhost", Puerto = buzon.Puerto, Ssl = false,
        Remitente = "copias@empresa.test", Destinatarios = "jefe@empresa.test; soporte@empresa.test",
    };

    [Fact]
    public async Task El_correo_de_prueba_llega_con_su_asunto_y_su_cuerpo()
    {
        using var buzon = new BuzonSmtp();

        await Correo.EnviarAsync(Avisos(buzon), "Prueba de CalmeVex", "Correo de prueba.\r\nLínea dos.", null, default);

        var m = buzon.Esperar();
        // The mailbox sees the recipients joined with ", ".
        Assert.Equal("jefe@empresa.test, soporte@empresa.test", m.Para);
        Assert.Equal("Prueba de CalmeVex", m.Asunto);
        // The CRLF in the text arrives as "\n" after the mailbox rejoins lines, and TrimEnd drops
        // the trailing newline.
        Assert.Equal("Correo de prueba.\nLínea dos.", m.Cuerpo.TrimEnd('\n'));
    }

    [Fact]
    public async Task Sin_destinatarios_ni_servidor_que_responda_el_error_es_claro()
    {
        // Either ";" or "," separates addresses; surrounding spaces are trimmed and empty items
        // dropped.
        Assert.Equal(new[] { "a@x.test", "b@x.test", "c@x.test" }, Correo.Destinatarios(" a@x.test; b@x.test,c@x.test ;"));
        Assert.Empty(Correo.Destinatarios(" ; , "));

        using var buzon = new BuzonSmtp();
        var avisos = Avisos(buzon);
        avisos.Destinatarios = " ; ";
        // A list with no address at all gives an ErrorClaro.
        await Assert.ThrowsAsync<ErrorClaro>(() => Correo.EnviarAsync(avisos, "a", "b", null, default));

        avisos = Avisos(buzon);
        // Disposing stops the listener, so the connection to that port fails.
        buzon.Dispose();
        var e = await Assert.ThrowsAsync<ErrorClaro>(() => Correo.EnviarAsync(avisos, "a", "b", null, default));
        Assert.StartsWith("No se pudo enviar el correo por localhost:", e.Message);
    }

    [Fact]
    public async Task La_copia_automatica_fallida_avisa_y_la_siguiente_buena_avisa_de_que_vuelve_a_funcionar()
    {
        await entorno.NuevaBaseAsync();
        using var buzon = new BuzonSmtp();
        var config = new Configuracion { CopiarDocumentos = false, Avisos = Avisos(buzon) };
        config.Automatica.Activa = true;
        config.Automatica.Destino = Path.Combine(entorno.Carpeta, "automaticas");
        config.SqlServer.FijadoAMano = true;
        try
        {
            // Port 1 makes the PostgreSQL connection fail, giving exit code 2 and one failure
            // mail.
            config.Postgres.Puerto = 1;
            config.Guardar();
            Assert.Equal(2, Entorno.Trabajo());
            var fallo = buzon.Esperar();
            Assert.StartsWith("CalmeVex: ha fallado la copia automática", fallo.Asunto);
            Assert.Contains("- No se pudo conectar con PostgreSQL en localhost:1.", fallo.Cuerpo);

            // Back on the working port, the job exits with 0 and sends a mail saying copies work
            // again.
            config.Postgres.Puerto = entorno.Config.Postgres.Puerto;
            config.Guardar();
            Assert.Equal(0, Entorno.Trabajo());
            Assert.StartsWith("CalmeVex: la copia automática vuelve a funcionar", buzon.Esperar().Asunto);
        }
        finally { entorno.Config.Guardar(); }
    }
}
