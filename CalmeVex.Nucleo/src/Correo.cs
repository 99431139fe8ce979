/*
 * E-mail notices through System.Net.Mail with the server, port, SSL and user of ConfigAvisos; the
 * password is the one given or the "smtp" secret. EnviarAsync turns failures the user can fix into
 * ErrorClaro. The automatic copy's notices go only when notices are on and never stop the copy: a
 * failure mail after a failed run, and a recovered mail after a good run that follows a failed one.
 * The earlier run is read from the history: its automatic entries written before this process
 * started, within the five and a half hours a run may last.
 */
using System.Net;
using System.Net.Mail;
using System.Text;

namespace CalmeVex.Nucleo;

public static class Correo
{
    /// <summary>Las direcciones de un texto separadas por punto y coma, comas o espacios.</summary>
    public static List<string> Destinatarios(string texto)
        => (texto ?? "").Split(new[] { ';', ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public static async Task EnviarAsync(ConfigAvisos avisos, string asunto, string cuerpo, string? clave, CancellationToken ct)
    {
        var destinatarios = Destinatarios(avisos.Destinatarios);
        if (avisos.Servidor.Trim().Length == 0 || avisos.Remitente.Trim().Length == 0 || destinatarios.Count == 0)
            throw new ErrorClaro("Para los avisos hacen falta el servidor de correo, el remitente y al menos una dirección de destino.");
        try
        {
            using var mensaje = new MailMessage { From = new MailAddress(avisos.Remitente.Trim()), Subject = asunto, Body = cuerpo, BodyEncoding = Encoding.UTF8, SubjectEncoding = Encoding.UTF8 };
            foreach (string d in destinatarios) mensaje.To.Add(d);
            using var smtp = new SmtpClient(avisos.Servidor.Trim(), avisos.Puerto) { EnableSsl = avisos.Ssl, Timeout = 30000 };
            if (avisos.Usuario.Trim().Length > 0)
                smtp.Credentials = new NetworkCredential(avisos.Usuario.Trim(), clave ?? Secretos.Obtener(Secretos.ClaveSmtp) ?? "");
            using (ct.Register(smtp.SendAsyncCancel))
                await smtp.SendMailAsync(mensaje).ConfigureAwait(false);
        }
        catch (FormatException e)
        {
            throw new ErrorClaro("Alguna dirección de correo no es válida: " + e.Message, e);
        }
        catch (SmtpException e)
        {
            throw new ErrorClaro($"No se pudo enviar el correo por {avisos.Servidor}:{avisos.Puerto}: "
                + (e.InnerException?.Message ?? e.Message), e);
        }
    }

    public static Task AvisarFalloAsync(Configuracion config, List<string> problemas)
        => AvisarAsync(config, $"CalmeVex: ha fallado la copia automática en {Environment.MachineName}",
            "La copia automática de " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " ha tenido problemas:\r\n\r\n- "
            + string.Join("\r\n- ", problemas) + "\r\n\r\nAbra CalmeVex en ese equipo para ver el historial.\r\n");

    public static Task AvisarRecuperadaAsync(Configuracion config)
    {
        if (!config.Avisos.Activo || !AnteriorFallida()) return Task.CompletedTask;
        return AvisarAsync(config, $"CalmeVex: la copia automática vuelve a funcionar en {Environment.MachineName}",
            "La copia automática de " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " ha terminado bien, después de una que falló.\r\n");
    }

    private static async Task AvisarAsync(Configuracion config, string asunto, string cuerpo)
    {
        if (!config.Avisos.Activo) return;
        try
        {
            await EnviarAsync(config.Avisos, asunto, cuerpo, null, CancellationToken.None).ConfigureAwait(false);
            Registro.Escribir("Aviso enviado: " + asunto);
        }
        catch (Exception e)
        {
            Registro.Escribir("No se pudo enviar el aviso «" + asunto + "»: " + e.Message);
        }
    }

    // Si la ejecución automática anterior a esta dejó algún fallo en el historial.
    private static bool AnteriorFallida()
    {
        DateTime inicio;
        try { inicio = System.Diagnostics.Process.GetCurrentProcess().StartTime; }
        catch { inicio = DateTime.Now; }
        var anteriores = Historial.Leer().Where(e => e.Tipo == "Automatica" && e.Fecha < inicio).ToList();
        if (anteriores.Count == 0) return false;
        DateTime ultima = anteriores[0].Fecha;
        return anteriores.Any(e => e.Fecha >= ultima.AddHours(-5.5) && !e.Correcta);
    }
}
