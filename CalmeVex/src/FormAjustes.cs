/*
 * Builds a fixed-layout settings window that loads the saved configuration once, fills the
 * encryption and mail-alert fields from it, and writes everything back only when the user
 * confirms. The two checkboxes drive Activar, which enables or disables the fields that depend on
 * them. The test-mail button and the save button both go through LeerAvisos first, which rebuilds
 * the alert settings from the fields and stops with a message in the result label when they are
 * incomplete. Password boxes always start empty, and a blank box keeps whatever secret is already
 * stored, so only passwords the user types are passed on or saved.
 */
using CalmeVex.Nucleo;

namespace CalmeVex;

/// <summary>Cifrado de las copias y aviso por correo si alguna no se realiza.</summary>
internal sealed class FormAjustes : Form
{
    /// <summary>
    /// Guardar changes this same instance and saves it, so the form works on the values as they
    /// were when it opened.
    /// </summary>
    private readonly Configuracion _config = Configuracion.Cargar();

    private readonly CheckBox _cifrar;
    private readonly TextBox _clave1;
    private readonly TextBox _clave2;
    /// <summary>
    /// Read once when the window opens; it picks the hint under the password boxes and lets Guardar
    /// accept an empty encryption password.
    /// </summary>
    private readonly bool _habiaClave = Secretos.Tiene(Secretos.ClaveCifrado);

    private readonly CheckBox _avisar;
    private readonly TextBox _servidor;
    private readonly TextBox _puerto;
    private readonly CheckBox _ssl;
    private readonly TextBox _usuario;
    private readonly TextBox _claveCorreo;
    private readonly TextBox _remitente;
    private readonly TextBox _destinatarios;

    private readonly Label _resultado;
    private readonly Button _probar;
    private readonly Button _guardar;

    public FormAjustes()
    {
        // Every control goes on the returned panel at fixed pixel positions.
        Panel p = Estilo.Aplicar(this, "Cifrado y avisos", 560, 640, ayuda: false);

        // --- Cifrado ---
        p.Controls.Add(Estilo.Etiqueta("Cifrado de las copias", 24, 14, 500, 28,
            13f, FontStyle.Bold, Estilo.TextoNormal));

        _cifrar = Casilla("Guardar las copias cifradas con contraseña", 24, 44, 500,
            _config.Cifrar);
        // The handler is attached after the initial Checked value is set in Casilla, so it only
        // runs on user toggles; the constructor calls Activar itself at the end.
        _cifrar.CheckedChanged += (_, _) => Activar();
        p.Controls.Add(_cifrar);

        p.Controls.Add(Estilo.Etiqueta("Contraseña", 44, 78, 130, 22));
        // Starts empty: the stored encryption password is never loaded back into the box.
        _clave1 = Estilo.Caja(180, 76, 220);
        _clave1.UseSystemPasswordChar = true;
        p.Controls.Add(_clave1);

        p.Controls.Add(Estilo.Etiqueta("Repítala", 44, 110, 130, 22));
        _clave2 = Estilo.Caja(180, 108, 220);
        _clave2.UseSystemPasswordChar = true;
        p.Controls.Add(_clave2);

        // Chosen once from _habiaClave. The window closes after a successful save, so the hint
        // never has to change.
        p.Controls.Add(
            Estilo.Etiqueta(_habiaClave
                ? "Ya hay una contraseña guardada. Déjela en blanco para conservarla."
                : "Mínimo 8 caracteres.",
                180, 136, 356, 20, 9f));

        Panel aviso = new()
        {
            Location = new Point(24, 162),
            Size = new Size(512, 62),
            BackColor = Estilo.FondoRojo
        };
        aviso.Controls.Add(new Label
        {
            Location = new Point(10, 6),
            Size = new Size(492, 50),
            Font = Estilo.Fuente(9.5f, FontStyle.Bold),
            ForeColor = Estilo.Rojo,
            BackColor = Estilo.FondoRojo,
            Text = "Si pierde esta contraseña, NADIE podrá recuperar las copias cifradas, " +
                   "tampoco Alrorel. Anótela y guárdela fuera de este equipo."
        });
        p.Controls.Add(aviso);

        // --- Aviso por correo ---
        p.Controls.Add(Estilo.Etiqueta("Aviso por correo", 24, 240, 500, 28,
            13f, FontStyle.Bold, Estilo.TextoNormal));

        _avisar = Casilla("Enviar un correo si una copia automática falla", 24, 270, 500,
            _config.Avisos.Activo);
        _avisar.CheckedChanged += (_, _) => Activar();
        p.Controls.Add(_avisar);

        p.Controls.Add(Estilo.Etiqueta("Servidor de correo", 44, 304, 130, 22));
        _servidor = Estilo.Caja(180, 302, 220);
        _servidor.Text = _config.Avisos.Servidor;
        p.Controls.Add(_servidor);

        p.Controls.Add(Estilo.Etiqueta("Puerto", 416, 304, 50, 22));
        _puerto = Estilo.Caja(470, 302, 66);
        // Shown as text. LeerAvisos parses it back, and it keeps the stored port when alerts are
        // off.
        _puerto.Text = _config.Avisos.Puerto.ToString();
        p.Controls.Add(_puerto);

        _ssl = Casilla("Conexión segura (recomendado)", 180, 332, 356,
            _config.Avisos.Ssl);
        p.Controls.Add(_ssl);

        p.Controls.Add(Estilo.Etiqueta("Usuario", 44, 366, 130, 22));
        _usuario = Estilo.Caja(180, 364, 356);
        _usuario.Text = _config.Avisos.Usuario;
        p.Controls.Add(_usuario);

        p.Controls.Add(Estilo.Etiqueta("Contraseña", 44, 398, 130, 22));
        _claveCorreo = Estilo.Caja(180, 396, 220);
        _claveCorreo.UseSystemPasswordChar = true;
        p.Controls.Add(_claveCorreo);
        // Shows only whether an SMTP secret exists; the label is blank otherwise, and the secret
        // itself is not loaded.
        p.Controls.Add(Estilo.Etiqueta(Secretos.Tiene(Secretos.ClaveSmtp) ? "Guardada." : "",
            410, 398, 126, 20, 9f));

        p.Controls.Add(Estilo.Etiqueta("Remitente", 44, 430, 130, 22));
        _remitente = Estilo.Caja(180, 428, 356);
        _remitente.Text = _config.Avisos.Remitente;
        p.Controls.Add(_remitente);

        p.Controls.Add(Estilo.Etiqueta("Enviar el aviso a", 44, 462, 130, 22));
        _destinatarios = Estilo.Caja(180, 460, 356);
        _destinatarios.Text = _config.Avisos.Destinatarios;
        p.Controls.Add(_destinatarios);

        p.Controls.Add(Estilo.Etiqueta(
            "Varias direcciones, separadas por punto y coma. Las contraseñas se guardan cifradas en este equipo.",
            180, 488, 356, 34, 8.5f));

        _resultado = Estilo.Etiqueta("", 24, 526, 512, 44, 10f, FontStyle.Bold);
        _resultado.TextAlign = ContentAlignment.TopLeft;
        p.Controls.Add(_resultado);

        _probar = Estilo.Boton("Enviar correo de prueba", TipoBoton.Normal, 24, 584, 210, 38);
        // The handler awaits ProbarAsync, so the window stays responsive while the mail is sent.
        _probar.Click += async (_, _) => await ProbarAsync();
        p.Controls.Add(_probar);

        _guardar = Estilo.Boton("Guardar", TipoBoton.Principal, 286, 584, 120, 38);
        _guardar.Click += (_, _) => Guardar();
        p.Controls.Add(_guardar);

        Button cerrar = Estilo.Boton("Cerrar", TipoBoton.Cerrar, 416, 584, 120, 38);
        cerrar.Click += (_, _) => Close();
        p.Controls.Add(cerrar);

        Estilo.Terminar(this);
        // Sets the initial enabled state to match the checkboxes loaded from the configuration.
        Activar();
    }

    private static CheckBox Casilla(string texto, int x, int y, int ancho, bool marcada)
    {
        return new CheckBox
        {
            Text = texto,
            Location = new Point(x, y),
            Size = new Size(ancho, 24),
            Font = Estilo.Fuente(10f),
            ForeColor = Estilo.TextoNormal,
            Checked = marcada
        };
    }

    /// <summary>Activa o desactiva los campos según las casillas.</summary>
    private void Activar()
    {
        // Disabled boxes keep their text; Guardar reads _clave1 only when _cifrar is checked.
        _clave1.Enabled = _clave2.Enabled = _cifrar.Checked;

        bool avisos = _avisar.Checked;
        // _probar follows the alerts checkbox because LeerAvisos skips every check when alerts are
        // off, so a test would otherwise run unchecked. While a test is being sent (Guardar off) it
        // stays off.
        _servidor.Enabled = _puerto.Enabled = _ssl.Enabled = _usuario.Enabled =
            _claveCorreo.Enabled = _remitente.Enabled = _destinatarios.Enabled = avisos;
        _probar.Enabled = avisos && _guardar.Enabled;
    }

    private void Mostrar(bool bien, string texto)
    {
        _resultado.ForeColor = bien ? Estilo.Verde : Estilo.Rojo;
        _resultado.Text = texto;
    }

    /// <summary>Lee los campos del correo y comprueba que estén completos.</summary>
    private bool LeerAvisos(out ConfigAvisos avisos)
    {
        // Puerto starts from the stored value. With alerts off, the port box is not parsed: if 587
        // is stored and the box holds "abc", 587 is kept.
        avisos = new ConfigAvisos
        {
            Activo = _avisar.Checked,
            Servidor = _servidor.Text.Trim(),
            Usuario = _usuario.Text.Trim(),
            Remitente = _remitente.Text.Trim(),
            Destinatarios = _destinatarios.Text.Trim(),
            Ssl = _ssl.Checked,
            Puerto = _config.Avisos.Puerto
        };

        // With alerts off, the trimmed fields are still returned and later saved without any
        // validation.
        if (!avisos.Activo)
        {
            return true;
        }

        // Accepts only 1 to 65535. For example, "0", "70000" and "587a" all fail here before any
        // other field is checked.
        if (!int.TryParse(_puerto.Text.Trim(), out int puerto) || puerto is < 1 or > 65535)
        {
            Mostrar(false, "El puerto del correo debe ser un número (normalmente 587).");
            return false;
        }

        avisos.Puerto = puerto;

        // The destination text must yield at least one address through Correo.Destinatarios, not
        // merely be non-empty.
        if (avisos.Servidor.Length == 0 || avisos.Remitente.Length == 0
            || Correo.Destinatarios(avisos.Destinatarios).Count == 0)
        {
            Mostrar(false,
                "Para los avisos hacen falta el servidor de correo, el remitente y al menos una dirección de destino.");
            return false;
        }

        return true;
    }

    private async Task ProbarAsync()
    {
        if (!LeerAvisos(out ConfigAvisos avisos))
        {
            return;
        }

        // Both buttons stay disabled during the send, so a second test or a save cannot start
        // while the send is in flight.
        _probar.Enabled = _guardar.Enabled = false;
        _resultado.ForeColor = Estilo.TextoEtiqueta;
        _resultado.Text = "Enviando el correo de prueba…";

        try
        {
            // A blank box passes null instead of an empty string.
            string? clave = _claveCorreo.Text.Length > 0 ? _claveCorreo.Text : null;

            await Correo.EnviarAsync(
                avisos,
                "Prueba de CalmeVex en " + Environment.MachineName,
                "Este es un correo de prueba de CalmeVex.\r\n" +
                "Si lo ha recibido, los avisos de copias fallidas llegarán a esta dirección.\r\n",
                clave,
                CancellationToken.None);

            Mostrar(true, "Correo de prueba enviado. Compruebe que ha llegado (mire también en correo no deseado).");
        }
        catch (ErrorClaro error)
        {
            // Shown as is and not logged.
            Mostrar(false, error.Message);
        }
        catch (Exception error)
        {
            // Any other failure is logged with its full details, and only its message is shown.
            Registro.Escribir("Correo de prueba: " + error);
            Mostrar(false, "No se pudo enviar el correo: " + error.Message);
        }
        finally
        {
            // The window can be closed while the send is awaited, and its controls are then
            // disposed. Buttons are restored only if it is still open, with _probar following the
            // alerts checkbox as Activar would.
            if (!IsDisposed)
            {
                _guardar.Enabled = true;
                _probar.Enabled = _avisar.Checked;
            }
        }
    }

    private void Guardar()
    {
        if (!LeerAvisos(out ConfigAvisos avisos))
        {
            return;
        }

        // True only for a newly typed password. With encryption on, a blank box and an existing
        // secret, the current password is kept.
        bool ponerClave = _cifrar.Checked && _clave1.Text.Length > 0;

        if (_cifrar.Checked)
        {
            // Rejects a blank box only when there is nothing stored. For example, a blank box with
            // no saved secret fails here; the same blank box with a saved secret passes.
            if (_clave1.Text.Length == 0 && !_habiaClave)
            {
                Mostrar(false, "Escriba la contraseña de cifrado.");
                return;
            }

            // The length and match checks apply only to a newly typed password, so keeping the
            // stored one skips them.
            if (ponerClave && _clave1.Text.Length < 8)
            {
                Mostrar(false, "La contraseña de cifrado debe tener al menos 8 caracteres.");
                return;
            }

            if (ponerClave && _clave1.Text != _clave2.Text)
            {
                Mostrar(false, "Las dos contraseñas de cifrado no coinciden.");
                return;
            }

            // Aviso previo al activar el cifrado o al cambiar la contraseña.
            if (ponerClave || !_config.Cifrar)
            {
                string texto =
                    "A partir de ahora las copias se guardarán cifradas.\n\n" +
                    "Si pierde la contraseña, NADIE podrá recuperar esas copias, tampoco Alrorel.\n" +
                    (ponerClave && _habiaClave
                        ? "Las copias cifradas hechas hasta hoy seguirán abriéndose solo con la contraseña anterior.\n"
                        : "") +
                    "\n¿Ha anotado la contraseña en un lugar seguro, fuera de este equipo?";

                // Button2 makes No the default, so pressing Enter does not confirm.
                DialogResult respuesta = MessageBox.Show(this, texto, "CalmeVex",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

                if (respuesta != DialogResult.Yes)
                {
                    return;
                }
            }
        }

        try
        {
            // Secrets are written before the configuration. If Secretos.Guardar throws, nothing
            // else is saved. If _config.Guardar throws, the new secrets stay written while the
            // configuration keeps its earlier values on disk.
            if (ponerClave)
            {
                Secretos.Guardar(Secretos.ClaveCifrado, _clave1.Text);
            }

            // The SMTP password is stored only when alerts are on and a new one was typed;
            // otherwise the stored one stays untouched.
            if (avisos.Activo && _claveCorreo.Text.Length > 0)
            {
                Secretos.Guardar(Secretos.ClaveSmtp, _claveCorreo.Text);
            }

            // Turning encryption off only clears this flag; the stored encryption secret is not
            // removed here.
            _config.Cifrar = _cifrar.Checked;
            _config.Avisos = avisos;
            _config.Guardar();

            // OK tells the caller the settings were saved; closing through the Cerrar button
            // leaves the result unset.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception error)
        {
            Registro.Escribir("Guardar cifrado y avisos: " + error);
            Mostrar(false, "No se pudo guardar: " + error.Message);
        }
    }
}
