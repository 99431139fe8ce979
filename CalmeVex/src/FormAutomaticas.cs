/*
 * Builds a settings window from the automatic-backup section of a configuration loaded once into
 * _config, and keeps its fields in step with the enable checkbox and the chosen frequency through
 * Actualizar. Saving builds a fresh ConfigAutomatica from the controls and checks the folder and
 * weekdays. For an active schedule it then runs PrepararSqlServerAsync so every SQL Server can be
 * copied with nobody present. The new section is stored only after Programador has scheduled or
 * removed the system task, so any failure or cancellation leaves the stored schedule as it was.
 * ProbarAsync asks Programador to start the scheduled task immediately.
 */
using System.Globalization;
using CalmeVex.Nucleo;

namespace CalmeVex;

/// <summary>
/// Configura las copias automáticas: activarlas, con qué frecuencia, a qué hora y
/// dónde irán las copias. Al guardar, la propia tarea de Windows queda programada.
/// </summary>
internal sealed class FormAutomaticas : Form
{
    private readonly CheckBox _activa;
    private readonly ComboBox _frecuencia;
    /// <summary>
    /// Index 0 holds Monday ("L") and index 6 holds Sunday ("D"). The stored weekday numbers are
    /// the index plus one, 1 to 7, both when loading and in GuardarAsync.
    /// </summary>
    private readonly CheckBox[] _dias = new CheckBox[7];
    private readonly NumericUpDown _diaMes;
    private readonly NumericUpDown _copiasAGuardar;
    private readonly DateTimePicker _hora;
    private readonly TextBox _destino;
    private readonly Label _etDias;
    private readonly Label _etDiaMes;
    private readonly Label _resultado;
    private readonly Button _examinar;
    private readonly Button _guardar;
    private readonly Button _probar;

    /// <summary>
    /// Loaded once. It supplies the initial values, it decides whether the test button is enabled,
    /// and GuardarAsync writes into it. PrepararSqlServerAsync replaces its Postgres and SqlServer
    /// parts after the connection window closes.
    /// </summary>
    private readonly Configuracion _config = Configuracion.Cargar();

    public FormAutomaticas()
    {
        Panel cuerpo = Estilo.Aplicar(this, "Copias automáticas", 600, 470, false);
        ConfigAutomatica a = _config.Automatica;

        cuerpo.Controls.Add(Estilo.Etiqueta("Copias automáticas", 24, 16, 550, 30, 14f, FontStyle.Bold, Estilo.TextoNormal));
        cuerpo.Controls.Add(Estilo.Etiqueta("El equipo hace la copia solo, aunque no haya nadie delante.", 24, 46, 550, 22, 10f));

        _activa = new CheckBox
        {
            Text = "Hacer copias automáticas",
            Location = new Point(24, 80),
            Size = new Size(400, 26),
            Font = Estilo.Fuente(11f, FontStyle.Bold),
            Checked = a.Activa
        };
        _activa.CheckedChanged += (_, _) => Actualizar();
        cuerpo.Controls.Add(_activa);

        cuerpo.Controls.Add(Estilo.Etiqueta("Frecuencia", 24, 122, 150, 22, 10f));
        _frecuencia = new ComboBox
        {
            Location = new Point(180, 120),
            Size = new Size(240, 28),
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = Estilo.Fuente(10f),
            BackColor = Estilo.Campo
        };
        _frecuencia.Items.AddRange(new object[] { "Todos los días", "Ciertos días de la semana", "Un día del mes" });
        // Only the exact texts "Semanal" and "Mensual" pick indexes 1 and 2. Any other value falls
        // back to daily, which GuardarAsync writes back as "Diaria".
        _frecuencia.SelectedIndex = a.Frecuencia == "Semanal" ? 1 : a.Frecuencia == "Mensual" ? 2 : 0;
        _frecuencia.SelectedIndexChanged += (_, _) => Actualizar();
        cuerpo.Controls.Add(_frecuencia);

        // Los días de la semana
        _etDias = Estilo.Etiqueta("Días", 24, 160, 150, 22, 10f);
        cuerpo.Controls.Add(_etDias);
        string[] letras = { "L", "M", "X", "J", "V", "S", "D" };
        for (int d = 0; d < 7; d++)
        {
            _dias[d] = new CheckBox
            {
                Text = letras[d],
                Location = new Point(180 + d * 52, 158),
                Size = new Size(48, 26),
                Font = Estilo.Fuente(10f),
                Checked = a.DiasSemana.Contains(d + 1)
            };
            cuerpo.Controls.Add(_dias[d]);
        }

        // El día del mes
        _etDiaMes = Estilo.Etiqueta("Día del mes", 24, 160, 150, 22, 10f);
        cuerpo.Controls.Add(_etDiaMes);
        _diaMes = new NumericUpDown
        {
            Location = new Point(180, 158),
            Size = new Size(70, 27),
            Minimum = 1,
            Maximum = 28,
            Value = Math.Clamp(a.DiaMes, 1, 28),
            Font = Estilo.Fuente(10f),
            BackColor = Estilo.Campo
        };
        cuerpo.Controls.Add(_diaMes);

        cuerpo.Controls.Add(Estilo.Etiqueta("Hora", 24, 198, 150, 22, 10f));
        _hora = new DateTimePicker
        {
            Location = new Point(180, 196),
            Size = new Size(90, 27),
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "HH:mm",
            ShowUpDown = true,
            Font = Estilo.Fuente(10f)
        };
        // Se parte de la hora guardada; si no la hay, de las 22:00.
        string[] partes = a.Hora.Split(':');
        // The default applies only when the text does not split into exactly two parts. A part
        // that fails to parse becomes 0, because TryParse writes 0 on failure, so "xx:30" opens as
        // 00:30.
        int hh = 22, mm = 0;
        if (partes.Length == 2)
        {
            int.TryParse(partes[0], out hh);
            int.TryParse(partes[1], out mm);
        }
        // Out-of-range numbers are clamped rather than rejected. For example, "25:70" opens as
        // 23:59.
        _hora.Value = DateTime.Today.AddHours(Math.Clamp(hh, 0, 23)).AddMinutes(Math.Clamp(mm, 0, 59));
        cuerpo.Controls.Add(_hora);

        cuerpo.Controls.Add(Estilo.Etiqueta("Carpeta de destino", 24, 236, 150, 22, 10f));
        _destino = Estilo.Caja(180, 234, 290);
        // A blank saved folder falls back to the configuration's default destination.
        _destino.Text = !string.IsNullOrWhiteSpace(a.Destino) ? a.Destino : _config.DestinoPorDefecto;
        cuerpo.Controls.Add(_destino);
        _examinar = Estilo.Boton("Examinar", TipoBoton.Normal, 480, 232, 96, 30);
        _examinar.Click += (_, _) => Examinar();
        cuerpo.Controls.Add(_examinar);

        cuerpo.Controls.Add(Estilo.Etiqueta("Copias que se guardan", 24, 274, 150, 22, 10f));
        _copiasAGuardar = new NumericUpDown
        {
            Location = new Point(180, 272),
            Size = new Size(70, 27),
            Minimum = 1,
            Maximum = 365,
            Value = Math.Clamp(a.CopiasAGuardar, 1, 365),
            Font = Estilo.Fuente(10f),
            BackColor = Estilo.Campo
        };
        cuerpo.Controls.Add(_copiasAGuardar);
        cuerpo.Controls.Add(Estilo.Etiqueta("de cada base. Las más antiguas se borran solas.", 260, 274, 320, 22, 9f));

        // A single status line shared by every step. Each message replaces the previous one.
        _resultado = Estilo.Etiqueta("", 24, 312, 552, 84, 10f, FontStyle.Bold);
        _resultado.TextAlign = ContentAlignment.TopLeft;
        cuerpo.Controls.Add(_resultado);

        _probar = Estilo.Boton("Probar ahora", TipoBoton.Normal, 24, 414, 150, 38);
        _probar.Click += async (_, _) => await ProbarAsync();
        cuerpo.Controls.Add(_probar);

        _guardar = Estilo.Boton("Guardar", TipoBoton.Principal, 326, 414, 120, 38);
        _guardar.Click += async (_, _) => await GuardarAsync();
        cuerpo.Controls.Add(_guardar);

        Button cerrar = Estilo.Boton("Cerrar", TipoBoton.Cerrar, 456, 414, 120, 38);
        cerrar.Click += (_, _) => Close();
        cuerpo.Controls.Add(cerrar);

        // On opening, the next run is shown only when the saved schedule is active, and it is
        // computed from the saved settings, not from the controls.
        if (a.Activa)
            Mostrar(Estilo.Verde, "Copias automáticas activadas. Próxima copia: "
                + Cuando(Programador.ProximaEjecucion(a, DateTime.Now)) + ".");

        Actualizar();
        Estilo.Terminar(this);
    }

    /// <summary>
    /// Compares only the date part. A run later today reads "hoy a las …", tomorrow reads "mañana a
    /// las …", and anything later gets the full date.
    /// </summary>
    private static string Cuando(DateTime f)
    {
        if (f.Date == DateTime.Today) return "hoy a las " + Texto.Hora(f);
        if (f.Date == DateTime.Today.AddDays(1)) return "mañana a las " + Texto.Hora(f);
        return "el " + Texto.Fecha(f) + " a las " + Texto.Hora(f);
    }

    private void Mostrar(Color color, string texto)
    {
        _resultado.ForeColor = color;
        _resultado.Text = texto;
    }

    /// <summary>
    /// Muestra solo lo que la frecuencia elegida necesita.
    /// </summary>
    private void Actualizar()
    {
        // Visibility depends only on the frequency, and enabled state depends only on the
        // checkbox. Weekday boxes and the day of the month keep their values while hidden.
        bool activa = _activa.Checked;
        bool semanal = _frecuencia.SelectedIndex == 1;
        bool mensual = _frecuencia.SelectedIndex == 2;

        _frecuencia.Enabled = _hora.Enabled = _destino.Enabled = activa;
        _examinar.Enabled = _copiasAGuardar.Enabled = activa;

        _etDias.Visible = semanal;
        foreach (CheckBox d in _dias) { d.Visible = semanal; d.Enabled = activa; }

        _etDiaMes.Visible = _diaMes.Visible = mensual;
        _diaMes.Enabled = activa;

        // Follows the saved schedule, not the checkbox. The test button stays off until an active
        // schedule has been saved, and unchecking the box does not disable it until the change is
        // saved.
        _probar.Enabled = _config.Automatica.Activa;
    }

    private void Examinar()
    {
        using FolderBrowserDialog carpeta = new()
        {
            Description = "Elija la carpeta donde se guardarán las copias automáticas",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };
        // The dialog opens at the current folder only if that folder exists. Otherwise the
        // dialog's own starting folder is used.
        if (Directory.Exists(_destino.Text.Trim()))
            carpeta.SelectedPath = _destino.Text.Trim();

        if (carpeta.ShowDialog(this) == DialogResult.OK)
            _destino.Text = carpeta.SelectedPath;
    }

    /// <summary>
    /// Las copias automáticas las hace Windows por su cuenta, sin nadie delante.
    /// Antes de guardar se comprueba en cada SQL Server que la cuenta del sistema puede
    /// copiar las bases y, si no puede, se ofrece una salida: dar el permiso o escribir
    /// un usuario de SQL Server en «Conexión».
    /// Devuelve false si no se cambia nada y se prefiere dejarlo como está.
    /// </summary>
    private async Task<bool> PrepararSqlServerAsync()
    {
        // Every pass rechecks all servers from scratch after a corrective step, such as the
        // connection window or granting permission. It returns true once no servers remain, a SQL
        // user is set, or all checks pass.
        while (true)
        {
            ConfigSqlServer sql = _config.SqlServer;
            if (sql.Servidores.Count == 0) return true;

            // Con un usuario de SQL Server escrito, las copias no dependen de la cuenta de Windows.
            if (!string.IsNullOrWhiteSpace(sql.Usuario)) return true;

            Mostrar(Estilo.TextoEtiqueta, "Comprobando los permisos en SQL Server…");

            List<string> sinPermiso = new();
            List<string> puedoDarlo = new();
            foreach (string servidor in sql.Servidores)
            {
                try
                {
                    using CancellationTokenSource limite = new(TimeSpan.FromSeconds(30));
                    // A server that is not local never gets the system-account check and always
                    // counts as lacking permission. One 30-second limit per server covers both
                    // queries.
                    if (ServidorSql.EsLocal(servidor)
                        && await ServidorSql.SistemaPuedeCopiarAsync(sql, servidor, limite.Token)) continue;

                    sinPermiso.Add(servidor);
                    // Dar el permiso es tocar el servidor: solo en las instancias que están
                    // en este equipo y si el usuario actual es administrador de ellas.
                    if (ServidorSql.EsLocal(servidor)
                        && await ServidorSql.SoyAdministradorAsync(sql, servidor, limite.Token))
                        puedoDarlo.Add(servidor);
                }
                catch (Exception e)
                {
                    Registro.Escribir("Comprobar permisos de copia automatica en SQL Server "
                        + servidor + ": " + e.Message);
                    // Si no se ha podido comprobar, se da por perdido: las copias automáticas
                    // no van a poder hacer esta copia y es mejor avisarlo.
                    if (!sinPermiso.Contains(servidor)) sinPermiso.Add(servidor);
                }
            }
            Mostrar(Estilo.TextoEtiqueta, "");

            if (sinPermiso.Count == 0) return true;

            // Hay instancias en las que el permiso no se puede dar desde aquí: hace falta
            // un usuario de SQL Server.
            if (puedoDarlo.Count != sinPermiso.Count)
            {
                string falta = "Las copias automáticas las hace Windows por su cuenta, y en\n\n    SQL Server: "
                    + string.Join(", ", sinPermiso) + "\n\nla cuenta de Windows de este equipo no tiene permiso para copiar las bases, ni su "
                    + "usuario puede dárselo.\n\nHace falta escribir en «Conexión» un usuario y una contraseña "
                    + "de SQL Server con permiso para copiar (por ejemplo, sa).\n\n¿Abrir «Conexión» ahora?";
                if (MessageBox.Show(this, falta, "CalmeVex", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    Mostrar(Estilo.Rojo, "No se ha cambiado nada. Falta un usuario de SQL Server con permiso para copiar.");
                    return false;
                }

                // Reloaded from disk to pick up whatever the connection window stored. Only the
                // connection parts are replaced, so the unsaved schedule shown in this window
                // stays as it is.
                using (FormConexion conexion = new()) conexion.ShowDialog(this);
                Configuracion releida = Configuracion.Cargar();
                _config.Postgres = releida.Postgres;
                _config.SqlServer = releida.SqlServer;
                if (string.IsNullOrWhiteSpace(_config.SqlServer.Usuario) && _config.SqlServer.Servidores.Count > 0)
                {
                    Mostrar(Estilo.Rojo, "No se ha cambiado nada. Falta un usuario de SQL Server con permiso para copiar.");
                    return false;
                }
                // Retries with the new settings. If a user is now set, the next pass returns true
                // at the user check.
                continue;
            }

            string pregunta = "Las copias automáticas las hace Windows por su cuenta, sin nadie "
                + "delante. Para que pueda copiar las bases de\n\n    SQL Server: " + string.Join(", ", sinPermiso)
                + "\n\nhay que dar permiso de administrador de ese SQL Server (sysadmin) a la "
                + "cuenta del sistema de Windows de este equipo. Es el permiso que SQL Server "
                + "2008 traía de fábrica.\n\n¿Dar el permiso ahora?";
            if (MessageBox.Show(this, pregunta, "CalmeVex", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
            {
                Mostrar(Estilo.Rojo, "No se ha cambiado nada. Sin ese permiso, las copias automáticas "
                    + "no pueden copiar las bases de SQL Server.");
                return false;
            }

            try
            {
                // Servers are granted one at a time, each with its own 30-second limit. The first
                // failure skips the rest and goes to the catch, and success goes back to recheck.
                foreach (string servidor in sinPermiso)
                {
                    using CancellationTokenSource limite = new(TimeSpan.FromSeconds(30));
                    await ServidorSql.DarPermisoAlSistemaAsync(sql, servidor, limite.Token);
                }
                continue;
            }
            catch (Exception e)
            {
                Registro.Escribir("Dar permiso al sistema: " + e);
                // ErrorClaro messages are shown unchanged. Any other exception is prefixed.
                Mostrar(Estilo.Rojo, e is ErrorClaro ? e.Message : "No se pudo dar el permiso: " + e.Message);
                return false;
            }
        }
    }

    private async Task GuardarAsync()
    {
        // ActivadaEl is stamped on every save, including a deactivation. Hora uses invariant
        // "HH:mm" so the constructor's split on ':' can read it back.
        ConfigAutomatica nueva = new()
        {
            Activa = _activa.Checked,
            Frecuencia = _frecuencia.SelectedIndex == 1 ? "Semanal"
                : _frecuencia.SelectedIndex == 2 ? "Mensual" : "Diaria",
            DiasSemana = Enumerable.Range(1, 7).Where(i => _dias[i - 1].Checked).ToList(),
            DiaMes = (int)_diaMes.Value,
            Hora = _hora.Value.ToString("HH:mm", CultureInfo.InvariantCulture),
            Destino = _destino.Text.Trim(),
            CopiasAGuardar = (int)_copiasAGuardar.Value,
            ActivadaEl = DateTime.Now
        };

        // Both checks apply only when enabling, so a schedule can be switched off with an empty
        // folder or no weekdays.
        if (nueva.Activa && nueva.Destino.Length == 0)
        {
            Mostrar(Estilo.Rojo, "Elija la carpeta donde se guardarán las copias.");
            return;
        }

        if (nueva.Activa && nueva.Frecuencia == "Semanal" && nueva.DiasSemana.Count == 0)
        {
            Mostrar(Estilo.Rojo, "Marque al menos un día de la semana.");
            return;
        }

        // Both buttons stay disabled during the permission checks and the elevated step so a second
        // save or test cannot run alongside them.
        _guardar.Enabled = _probar.Enabled = false;
        if (nueva.Activa && !await PrepararSqlServerAsync())
        {
            if (!IsDisposed) { _guardar.Enabled = true; Actualizar(); }
            return;
        }

        Mostrar(Estilo.TextoEtiqueta, "Windows le pedirá permiso de administrador para programar las copias. Acéptelo.");
        try
        {
            using CancellationTokenSource limite = new(TimeSpan.FromMinutes(3));
            if (nueva.Activa)
                await Programador.ActivarAsync(nueva, Application.ExecutablePath, limite.Token);
            else if (_config.Automatica.Activa)
                await Programador.DesactivarAsync(limite.Token);

            // Reached only after Programador succeeds. Every catch skips it, so the stored
            // schedule and the system task stay consistent.
            _config.Automatica = nueva;
            _config.Guardar();
            Mostrar(nueva.Activa ? Estilo.Verde : Estilo.Ambar, nueva.Activa
                ? "Copias automáticas activadas. Próxima copia: " + Cuando(Programador.ProximaEjecucion(nueva, DateTime.Now)) + "."
                : "Copias automáticas desactivadas. A partir de ahora las copias solo se hacen con «Copiar ahora».");
        }
        catch (ErrorClaro e) { Mostrar(Estilo.Rojo, e.Message); }
        catch (OperationCanceledException) { Mostrar(Estilo.Rojo, "No se ha recibido el permiso de administrador a tiempo. No se ha cambiado nada."); }
        catch (Exception e)
        {
            Registro.Escribir("Guardar copias automaticas: " + e);
            Mostrar(Estilo.Rojo, "No se pudo guardar: " + e.Message);
        }
        finally
        {
            // The window may have closed while the await ran. Otherwise Guardar is re-enabled, and
            // Actualizar sets the test button from the schedule now stored.
            if (!IsDisposed) { _guardar.Enabled = true; Actualizar(); }
        }
    }

    /// <summary>
    /// Does not validate or save the controls. It starts whatever task is already scheduled, which
    /// is why the button is tied to the saved state.
    /// </summary>
    private async Task ProbarAsync()
    {
        _guardar.Enabled = _probar.Enabled = false;
        Mostrar(Estilo.TextoEtiqueta, "Windows le pedirá permiso de administrador para lanzar la copia. Acéptelo.");
        try
        {
            using CancellationTokenSource limite = new(TimeSpan.FromMinutes(3));
            // A timeout here has no separate handler. It ends up in the general catch below and is
            // written to the log.
            await Programador.EjecutarAhoraAsync(limite.Token);
            Mostrar(Estilo.Verde, "La copia automática se ha lanzado. En unos minutos verá el resultado en «Historial».");
        }
        catch (ErrorClaro e) { Mostrar(Estilo.Rojo, e.Message); }
        catch (Exception e)
        {
            Registro.Escribir("Probar copia automatica: " + e);
            Mostrar(Estilo.Rojo, "No se pudo lanzar la copia: " + e.Message);
        }
        finally
        {
            if (!IsDisposed) { _guardar.Enabled = true; Actualizar(); }
        }
    }
}
