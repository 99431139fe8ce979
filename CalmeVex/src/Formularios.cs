/*
 * Two modal dialogs. FormConexion loads the saved configuration once into _config and fills the
 * boxes from it. The test and save buttons both go through LeerPantalla, which validates the
 * screen and builds fresh PostgreSQL and SQL Server settings without changing _config. ProbarAsync
 * queries every configured server under one shared time limit and lists how many databases each
 * one has. Guardar replaces both sections of _config, writes it, and then stores passwords in
 * Secretos only when a new one was typed or "no password" was marked. FormContrasena asks for an
 * encryption password and exposes it through Contrasena once it closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalmeVex.Nucleo;

namespace CalmeVex;

/// <summary>
/// Datos de conexión del centro de copias: PostgreSQL y, si lo hay, SQL
/// Server. Las contraseñas se guardan en el almacén cifrado.
/// </summary>
internal sealed class FormConexion : Form
{
    /// <summary>
    /// When unchecked, Activar disables the four PostgreSQL boxes and LeerPantalla skips their
    /// validation, so PostgreSQL is neither tested nor required.
    /// </summary>
    private readonly CheckBox _hayPostgres;
    /// <summary>
    /// Enabled only while a SQL Server user is typed. When checked, it clears and disables the SQL
    /// password box and makes the empty string the password that is tested and saved.
    /// </summary>
    private readonly CheckBox _sinClave;

    private readonly TextBox _servidor;
    private readonly TextBox _puerto;
    private readonly TextBox _usuario;
    private readonly TextBox _contrasena;
    private readonly TextBox _sqlServidores;
    private readonly TextBox _sqlUsuario;
    private readonly TextBox _sqlContrasena;

    private readonly Label _resultado;
    private readonly Button _probar;
    private readonly Button _guardar;
    /// <summary>
    /// Loaded once when the form is built. LeerPantalla copies Puerto and CarpetaHerramientas from
    /// it, and Guardar overwrites its Postgres and SqlServer sections before writing it back.
    /// </summary>
    private readonly Configuracion _config = Configuracion.Cargar();

    public FormConexion()
    {
        Control cuerpo = Estilo.Aplicar(this, "Conexión", 520, 530, centro: false);

        cuerpo.Controls.Add(Estilo.Etiqueta("PostgreSQL", 24, 14, 470, 28, 13, FontStyle.Bold, Estilo.TextoNormal));

        // Se marca por defecto cuando el fichero no existe o ya estaba
        // configurado.
        _hayPostgres = new CheckBox
        {
            Text = "En este equipo hay bases en PostgreSQL (WinLab 2027 y programas nuevos)",
            Location = new Point(24, 44),
            Size = new Size(480, 24),
            Font = Estilo.Fuente(9.5f),
            ForeColor = Estilo.TextoNormal,
            Checked = _config.Postgres.Activo || !Configuracion.Existe,
        };
        _hayPostgres.CheckedChanged += (_, _) => Activar();
        cuerpo.Controls.Add(_hayPostgres);

        cuerpo.Controls.Add(Estilo.Etiqueta("Servidor", 44, 78, 90, 22));
        _servidor = Estilo.Caja(140, 76, 230);
        _servidor.Text = _config.Postgres.Servidor;
        cuerpo.Controls.Add(_servidor);
        cuerpo.Controls.Add(Estilo.Etiqueta("Puerto", 386, 78, 50, 22));
        _puerto = Estilo.Caja(440, 76, 56);
        // The port box is parsed again in LeerPantalla only when PostgreSQL is active; otherwise
        // the loaded port is kept unchanged.
        _puerto.Text = _config.Postgres.Puerto.ToString();
        cuerpo.Controls.Add(_puerto);

        cuerpo.Controls.Add(Estilo.Etiqueta("Usuario", 44, 112, 90, 22));
        _usuario = Estilo.Caja(140, 110, 230);
        _usuario.Text = _config.Postgres.Usuario;
        cuerpo.Controls.Add(_usuario);

        cuerpo.Controls.Add(Estilo.Etiqueta("Contraseña", 44, 146, 90, 22));
        _contrasena = Estilo.Caja(140, 144, 230);
        _contrasena.UseSystemPasswordChar = true;
        // Never filled from stored data. Left blank, it means keep the stored password, or fall
        // back to CredencialesPostgres.Contrasena when testing.
        cuerpo.Controls.Add(_contrasena);

        string nota;
        // A stored secret takes precedence over the installer credentials when choosing the note,
        // matching the fallback order used elsewhere.
        if (Secretos.Tiene(Secretos.ClavePostgres))
        {
            nota = "Ya hay una contraseña guardada. Déjela en blanco para conservarla.";
        }
        else if (CredencialesPostgres.UsaLasDelInstalador(_config.Postgres))
        {
            nota = "Se usa la del instalador de Alrorel. No hace falta escribirla.";
        }
        else
        {
            nota = "Se guarda cifrada en este equipo.";
        }

        cuerpo.Controls.Add(Estilo.Etiqueta(nota, 140, 174, 372, 20, 9));

        cuerpo.Controls.Add(Estilo.Etiqueta("SQL Server", 24, 206, 470, 28, 13, FontStyle.Bold, Estilo.TextoNormal));

        cuerpo.Controls.Add(Estilo.Etiqueta("Servidores", 44, 242, 90, 22));
        _sqlServidores = Estilo.Caja(140, 240, 356);
        // Joined with "; " so that the Split in LeerPantalla reads the same list back.
        _sqlServidores.Text = string.Join("; ", _config.SqlServer.Servidores);
        cuerpo.Controls.Add(_sqlServidores);
        cuerpo.Controls.Add(Estilo.Etiqueta("Varios, separados por punto y coma. En blanco si no hay SQL Server.", 140, 268, 372, 20, 9));

        cuerpo.Controls.Add(Estilo.Etiqueta("Usuario", 44, 298, 90, 22));
        _sqlUsuario = Estilo.Caja(140, 296, 230);
        _sqlUsuario.Text = _config.SqlServer.Usuario;
        cuerpo.Controls.Add(_sqlUsuario);

        cuerpo.Controls.Add(Estilo.Etiqueta("Contraseña", 44, 332, 90, 22));
        _sqlContrasena = Estilo.Caja(140, 330, 200);
        _sqlContrasena.UseSystemPasswordChar = true;
        cuerpo.Controls.Add(_sqlContrasena);

        // On opening, this box is checked only when a SQL user is saved and the stored secret
        // equals the empty string, which is what Guardar writes when the box was marked.
        _sinClave = new CheckBox
        {
            Location = new Point(350, 331),
            Size = new Size(160, 24),
            Font = Estilo.Fuente(9.5f),
            ForeColor = Estilo.TextoNormal,
            Text = "No tiene contraseña",
            Checked = _config.SqlServer.Usuario.Length > 0
                      && Secretos.Obtener(Secretos.ClaveSqlServer) == string.Empty,
        };
        _sinClave.CheckedChanged += (_, _) => ActivarSql();
        cuerpo.Controls.Add(_sinClave);

        // Typing or erasing the user re-runs ActivarSql, so clearing the user disables both the
        // password box and the checkbox.
        _sqlUsuario.TextChanged += (_, _) => ActivarSql();

        cuerpo.Controls.Add(Estilo.Etiqueta(
            "Usuario en blanco: se entra con el usuario de Windows."
            + (Secretos.Tiene(Secretos.ClaveSqlServer) ? " Hay una contraseña guardada." : ""),
            140, 360, 372, 20, 9));

        _probar = Estilo.Boton("Probar conexión", TipoBoton.Normal, 24, 400, 160, 38);
        // Exceptions are caught inside ProbarAsync, so this async handler does not let a failed
        // test escape to the message loop.
        _probar.Click += async (_, _) => await ProbarAsync();
        cuerpo.Controls.Add(_probar);

        _resultado = Estilo.Etiqueta("", 196, 392, 300, 70, 9.5f, FontStyle.Bold);
        _resultado.TextAlign = ContentAlignment.TopLeft;
        cuerpo.Controls.Add(_resultado);

        _guardar = Estilo.Boton("Guardar", TipoBoton.Principal, 246, 474, 120, 38);
        _guardar.Click += (_, _) => Guardar();
        cuerpo.Controls.Add(_guardar);

        var cerrar = Estilo.Boton("Cerrar", TipoBoton.Cerrar, 376, 474, 120, 38);
        cerrar.Click += (_, _) => Close();
        cuerpo.Controls.Add(cerrar);

        // Pressing Enter saves; it does not test the connection.
        AcceptButton = _guardar;
        Estilo.Terminar(this);

        // The Checked values were set in the initializers before any CheckedChanged handler was
        // attached, so the enabled state has to be applied once here by hand.
        Activar();
        ActivarSql();
    }

    private void Activar()
    {
        _usuario.Enabled = _contrasena.Enabled = _puerto.Enabled = _servidor.Enabled = _hayPostgres.Checked;
    }

    private void ActivarSql()
    {
        bool tieneUsuario = _sqlUsuario.Text.Trim().Length > 0;
        _sinClave.Enabled = tieneUsuario;
        _sqlContrasena.Enabled = tieneUsuario && !_sinClave.Checked;
        // Discards text typed before the box was marked. Unchecking it afterwards leaves an empty
        // password box.
        if (_sinClave.Checked) _sqlContrasena.Text = string.Empty;
    }

    /// <summary>
    /// La clave de SQL Server que pone el cuadro: la escrita, "" si se ha
    /// marcado que no la tiene, o null si se deja como estaba (no se ha
    /// tocado).
    /// </summary>
    private string? ClaveSqlPantalla(ConfigSqlServer sql)
    {
        // With no user, the Windows login is used, so no password is passed. For example, user
        // "sa" with the box blank and unchecked returns null; LeerPantalla lets that through only
        // when a stored secret exists.
        if (sql.Usuario.Length == 0) return null;

        if (_sinClave.Checked) return string.Empty;
        return _sqlContrasena.Text.Length > 0 ? _sqlContrasena.Text : null;
    }

    /// <summary>
    /// Lo escrito en los cuadros.
    /// </summary>
    private bool LeerPantalla(out ConfigPostgres pg, out string? contrasena, out ConfigSqlServer sql)
    {
        // The port starts as the loaded value and is replaced further down only when PostgreSQL is
        // active.
        pg = new ConfigPostgres
        {
            Activo = _hayPostgres.Checked,
            Servidor = _servidor.Text.Trim(),
            Usuario = _usuario.Text.Trim(),
            Puerto = _config.Postgres.Puerto,
            CarpetaHerramientas = _config.Postgres.CarpetaHerramientas,
        };

        sql = new ConfigSqlServer
        {
            Servidores = _sqlServidores.Text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            Usuario = _sqlUsuario.Text.Trim(),
            FijadoAMano = true,
        };
        // Stays empty when PostgreSQL is inactive; ProbarAsync reads it only when PostgreSQL is
        // active.
        contrasena = string.Empty;

        if (pg.Activo)
        {
            // A blank box falls back to the installer credentials. A port such as "0", "70000" or
            // "abc" fails the range check below.
            contrasena = _contrasena.Text.Length > 0 ? _contrasena.Text : CredencialesPostgres.Contrasena(pg);
            if (pg.Servidor.Length == 0 || pg.Usuario.Length == 0)
            {
                Mostrar(bien: false, "Escriba el servidor y el usuario de PostgreSQL.");
                return false;
            }
            if (!int.TryParse(_puerto.Text.Trim(), out int puerto) || puerto < 1 || puerto > 65535)
            {
                Mostrar(bien: false, "El puerto debe ser un número (normalmente 5432).");
                return false;
            }
            pg.Puerto = puerto;
        }

        // The screen is rejected when neither kind of server is configured.
        if (!pg.Activo && sql.Servidores.Count == 0)
        {
            Mostrar(bien: false, "Indique al menos un servidor: PostgreSQL o SQL Server.");
            return false;
        }

        // Usuario escrito y contraseña no: si ya hay una guardada se da por
        // buena.
        if (sql.Usuario.Length > 0 && !_sinClave.Checked && _sqlContrasena.Text.Length == 0
            && !Secretos.Tiene(Secretos.ClaveSqlServer))
        {
            Mostrar(bien: false, "Escriba la contraseña del usuario de SQL Server o marque «No tiene contraseña».");
            return false;
        }

        return true;
    }

    private void Mostrar(bool bien, string texto)
    {
        _resultado.ForeColor = bien ? Estilo.Verde : Estilo.Rojo;
        _resultado.Text = texto;
    }

    /// <summary>Comprueba lo escrito contra los servidores, sin guardar.</summary>
    private async Task ProbarAsync()
    {
        if (!LeerPantalla(out ConfigPostgres pg, out string? contrasena, out ConfigSqlServer sql)) return;

        // Both buttons stay disabled during the test to prevent overlapping tests or a save
        // midway; the finally block re-enables them.
        _probar.Enabled = _guardar.Enabled = false;
        _resultado.ForeColor = Estilo.TextoEtiqueta;
        _resultado.Text = "Probando la conexión…";

        var bien = new List<string>();
        try
        {
            // A single token covers every server, so 45 seconds is the limit for the whole test,
            // not for each server.
            using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(45));

            if (pg.Activo)
            {
                InfoServidor info = await ServidorPostgres.ConsultarAsync(pg, contrasena!, limite.Token);
                bien.Add($"PostgreSQL {info.VersionMayor}: {Cuantas(info.Bases.Count)}.");
            }

            string? claveSql = ClaveSqlPantalla(sql);
            // Servers are queried one after another. The first failure ends the loop, and its
            // error message replaces the success lines gathered so far.
            foreach (string servidor in sql.Servidores)
            {
                InfoServidorSql info = await ServidorSql.ConsultarAsync(sql, servidor, limite.Token, claveSql);
                bien.Add($"SQL Server {servidor}: {Cuantas(info.Bases.Count)}.");
            }

            Mostrar(true, "Conexión correcta.\n" + string.Join("\n", bien));
        }
        catch (ErrorClaro ex)
        {
            // ErrorClaro messages are shown as they are. Cancellation means the 45-second limit
            // ran out. Any other exception is logged in full.
            Mostrar(bien: false, ex.Message);
        }
        catch (OperationCanceledException)
        {
            Mostrar(bien: false, "El servidor no responde. Compruebe el nombre y el puerto.");
        }
        catch (Exception ex)
        {
            Registro.Escribir("Probar conexion: " + ex);
            Mostrar(bien: false, "No se pudo conectar: " + ex.Message);
        }
        finally
        {
            // The form may have been closed while the test was awaiting; this check avoids
            // touching disposed controls.
            if (!IsDisposed) _probar.Enabled = _guardar.Enabled = true;
        }
    }

    /// <summary>
    /// 0 gives "0 bases" and 1 gives "1 base".
    /// </summary>
    private static string Cuantas(int n) => n == 1 ? "1 base" : n + " bases";

    private void Guardar()
    {
        if (!LeerPantalla(out ConfigPostgres pg, out string? contrasena, out ConfigSqlServer sql)) return;

        try
        {
            // The configuration file is written before the secrets, so an exception in
            // Secretos.Guardar is reported after the settings are already saved.
            _config.Postgres = pg;
            _config.SqlServer = sql;
            _config.Guardar();

            // La contraseña de PostgreSQL solo se toca si se escribió una.
            if (pg.Activo && _contrasena.Text.Length > 0)
            {
                Secretos.Guardar(Secretos.ClavePostgres, _contrasena.Text);
            }

            // The SQL Server secret is written only when a user exists and either the box is
            // marked (saving "") or a password was typed; otherwise the stored one is left alone.
            if (sql.Usuario.Length > 0 && (_sinClave.Checked || _sqlContrasena.Text.Length > 0))
            {
                Secretos.Guardar(Secretos.ClaveSqlServer, _sinClave.Checked ? string.Empty : _sqlContrasena.Text);
            }

            // OK is set only on success, so the caller can tell a save from a plain close.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            Registro.Escribir("Guardar conexion: " + ex);
            Mostrar(bien: false, "No se pudo guardar la configuración: " + ex.Message);
        }
    }
}

/// <summary>
/// Pide la contraseña de cifrado para abrir una copia cifrada.
/// </summary>
internal sealed class FormContrasena : Form
{
    private readonly TextBox _caja;

    /// <summary>
    /// motivo is shown in bold at the top as the reason for the request.
    /// </summary>
    public FormContrasena(string motivo)
    {
        Control cuerpo = Estilo.Aplicar(this, "Copia cifrada", 460, 210, centro: false);

        var texto = Estilo.Etiqueta(motivo, 24, 16, 412, 48, 10, FontStyle.Bold, Estilo.TextoNormal);
        texto.TextAlign = ContentAlignment.TopLeft;
        cuerpo.Controls.Add(texto);

        cuerpo.Controls.Add(Estilo.Etiqueta("Contraseña de cifrado", 24, 76, 160, 22));
        _caja = Estilo.Caja(190, 74, 246);
        _caja.UseSystemPasswordChar = true;
        cuerpo.Controls.Add(_caja);

        var ok = Estilo.Boton("Aceptar", TipoBoton.Principal, 186, 150, 120, 38);
        ok.Click += (_, _) =>
        {
            // An empty password is ignored, so clicking Aceptar or pressing Enter leaves the
            // dialog open.
            if (_caja.Text.Length > 0) { DialogResult = DialogResult.OK; Close(); }
        };
        cuerpo.Controls.Add(ok);

        var cancelar = Estilo.Boton("Cancelar", TipoBoton.Cerrar, 316, 150, 120, 38);
        cancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        cuerpo.Controls.Add(cancelar);

        AcceptButton = ok;
        Estilo.Terminar(this);
        // Focus is set on Shown because the box cannot take focus before the form is visible.
        Shown += (_, _) => _caja.Focus();
    }

    /// <summary>
    /// Read after the dialog closes. After Cancel it can still hold typed text, so callers check
    /// DialogResult first.
    /// </summary>
    public string Contrasena => _caja.Text;
}
