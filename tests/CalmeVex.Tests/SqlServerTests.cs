/*
 * Exercises SQL Server discovery, listing, backup, restore and permission handling against a
 * per-test instance folder that the constructor builds and points SQLSERVER_STANDIN at. Every test
 * starts from the same tree under _raiz: data files in DATA, one .base descriptor per database in
 * bases, and logins.txt. Rewriting logins.txt partway through a test changes the caller's role for
 * the calls that follow. Two helpers wrap what several tests repeat: counting a database's tables
 * through a scalar query, and copying a list of SQL Server databases into a folder. Dispose clears
 * the variable so later tests in the "Datos" collection no longer resolve to this instance.
 */
using Microsoft.Win32;

namespace CalmeVex.Tests;

// SQL Server a través del sustituto de stubs/SqlClient: cada prueba tiene su propia instancia
// (MSSQLSERVER, "localhost") en una carpeta temporal, con dos bases de dos y tres tablas.
[Collection("Datos")]
public sealed class SqlServerTests : IDisposable
{
    /// <summary>
    /// Key under HKLM where the connection test writes the default instance name so that discovery
    /// can find it.
    /// </summary>
    private const string ClaveInstancias = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";
    private readonly Entorno _entorno;
    private readonly string _raiz, _instancia;
    private readonly Configuracion _config;

    public SqlServerTests(Entorno entorno)
    {
        _entorno = entorno;
        // A new GUID folder for each test keeps copies, sessions and logins from one test out of
        // the next, since xUnit builds a new class instance per test.
        _raiz = Path.Combine(entorno.Carpeta, "sqlserver_" + Guid.NewGuid().ToString("N"));
        _instancia = Path.Combine(_raiz, "MSSQLSERVER");
        // This is set before the databases are created and before any ServidorSql call. The
        // variable is process-wide, and tests in one xUnit collection do not run in parallel, so
        // this instance is the only one visible while the test runs.
        Environment.SetEnvironmentVariable("SQLSERVER_STANDIN", _raiz);
        CrearBase("ventas", 2);
        CrearBase("nominas", 3);
        // Every test starts with the current Windows user as sysadmin; tests that need less
        // rewrite the file through Login.
        Login("sysadmin");
        // Documents copying is off so results contain only databases, and the PostgreSQL settings
        // come from the shared environment so that mixed copies can reach that server.
        _config = new Configuracion { CopiarDocumentos = false, Postgres = entorno.Config.Postgres };
        _config.SqlServer.Servidores.Add("localhost");
    }

    public void Dispose() => Environment.SetEnvironmentVariable("SQLSERVER_STANDIN", null);

    /// <summary>
    /// Each line has four semicolon-separated fields: a one-letter marker, login, password and
    /// role. The first line is the current Windows user with an empty password and the given role.
    /// The second is "sa" with password "Clave.1" as sysadmin. An empty rol leaves the Windows
    /// login with no role.
    /// </summary>
    private void Login(string rol) => File.WriteAllText(Path.Combine(_instancia, "logins.txt"),
        $"W;{Environment.UserName};;{rol}\nS;sa;Clave.1;sysadmin\n");

    // Como dice el README: una línea por fichero de la base; cada línea del fichero de datos es una tabla.
    private void CrearBase(string nombre, int tablas)
    {
        string datos = Path.Combine(_instancia, "DATA"), catalogo = Path.Combine(_instancia, "bases");
        Directory.CreateDirectory(datos);
        Directory.CreateDirectory(catalogo);
        // For tablas = 3 the .mdf holds the lines tabla1, tabla2 and tabla3, so a later table
        // count equals the number of lines written here.
        File.WriteAllLines(Path.Combine(datos, nombre + ".mdf"), Enumerable.Range(1, tablas).Select(i => "tabla" + i));
        File.WriteAllText(Path.Combine(datos, nombre + "_log.ldf"), "");
        File.WriteAllLines(Path.Combine(catalogo, nombre + ".base"), new[]
        {
            $"{nombre};D;{Path.Combine(datos, nombre + ".mdf")}", $"{nombre}_log;L;{Path.Combine(datos, nombre + "_log.ldf")}",
        });
    }

    /// <summary>
    /// Identificador quotes the name, so generated names such as ventas_restaurada_… work as the
    /// database prefix. The scalar comes back as a string and is parsed, so a null result throws
    /// here.
    /// </summary>
    private async Task<int> TablasAsync(string nombre) => int.Parse((await ServidorSql.EscalarAsync(_config.SqlServer, "localhost",
        "SELECT COUNT(*) FROM " + ServidorSql.Identificador(nombre) + ".sys.tables", default))!);

    /// <summary>
    /// Every requested database is tagged with engine "SQL Server" and server "localhost", with 0
    /// and "Manual" passed through unchanged.
    /// </summary>
    private Task<ResultadoCopia> CopiarAsync(string destino, params string[] bases) => Catalogo.CopiarAsync(_config,
        bases.Select(b => new ElementoCopia("SQL Server", "localhost", b, 0)).ToList(), destino, "Manual", null, default);

    [Fact]
    public async Task Conexion_encuentra_la_instancia_del_registro_y_lista_sus_bases()
    {
        // Any existing value is saved first so that finally can put it back, or delete it if there
        // was none.
        var antes = Registry.LocalMachine.OpenSubKey(ClaveInstancias)?.GetValue("MSSQLSERVER");
        using (var clave = Registry.LocalMachine.CreateSubKey(ClaveInstancias)) clave!.SetValue("MSSQLSERVER", "MSSQL16.MSSQLSERVER");
        try
        {
            var config = new Configuracion { Postgres = { Activo = false } };
            await Catalogo.CompletarSqlAsync(config, default);
            Assert.Equal(new[] { "localhost" }, config.SqlServer.Servidores);

            var r = await Catalogo.ListarAsync(config, default);
            Assert.Empty(r.Errores);
            // Both databases are expected in name order, nominas before ventas, even though the
            // constructor creates ventas first.
            Assert.Equal(new[] { ("nominas", 8192L), ("ventas", 8192L) }, r.Bases.Select(b => (b.Nombre, b.Bytes)));
            Assert.All(r.Bases, b => Assert.True(b.EsSql));
        }
        finally
        {
            using var clave = Registry.LocalMachine.CreateSubKey(ClaveInstancias);
            if (antes == null) clave!.DeleteValue("MSSQLSERVER"); else clave!.SetValue("MSSQLSERVER", antes);
        }
    }

    [Fact]
    public async Task Errores_de_conexion_se_dicen_claros()
    {
        // The config names "sa" but sets no password, so the password argument decides the
        // outcome. "otra" fails with a readable message, and "Clave.1" matches logins.txt and
        // returns both databases.
        var mal = new ConfigSqlServer { Usuario = "sa" };
        var login = await Assert.ThrowsAsync<ErrorClaro>(() => ServidorSql.ConsultarAsync(mal, "localhost", default, "otra"));
        Assert.Contains("usuario o contraseña incorrectos", login.Message);
        Assert.Equal(2, (await ServidorSql.ConsultarAsync(mal, "localhost", default, "Clave.1")).Bases.Count);

        // There is no NOHAY folder under _raiz, so the connection itself fails and the message
        // repeats the server exactly as given.
        var instancia = await Assert.ThrowsAsync<ErrorClaro>(() => ServidorSql.ConsultarAsync(_config.SqlServer, @"localhost\NOHAY", default));
        Assert.StartsWith(@"No se pudo conectar con SQL Server (localhost\NOHAY)", instancia.Message);
    }

    [Fact]
    public async Task Copia_dos_bases_de_SQL_Server_junto_a_una_de_PostgreSQL()
    {
        string pg = await _entorno.NuevaBaseAsync();
        string destino = Path.Combine(_entorno.Carpeta, "copia_sql");

        // The request is ventas, the PostgreSQL database, then nominas. The results put the
        // PostgreSQL one first and keep the SQL Server ones in request order, so ventas ends up at
        // index 1.
        var r = await Catalogo.CopiarAsync(_config, new[]
        {
            new ElementoCopia("SQL Server", "localhost", "ventas", 0), new ElementoCopia("PostgreSQL", "localhost", pg, 0),
            new ElementoCopia("SQL Server", "localhost", "nominas", 0),
        }, destino, "Manual", null, default);

        Assert.True(r.TodoCorrecto, string.Join(" ", r.Bases.Select(x => x.Detalle)));
        Assert.Equal(new[] { pg, "ventas", "nominas" }, r.Bases.Select(b => b.Base));
        var bak = r.Bases[1];
        // The file name is the database name, an 8-digit group and a 4-digit group, and the .bak
        // extension.
        Assert.Matches(@"[/\\]ventas_\d{8}_\d{4}\.bak$", bak.Fichero);
        Assert.Equal(new FileInfo(bak.Fichero).Length, bak.Bytes);
        // The reported hash must match the file's own SHA-256. BitConverter gives uppercase pairs
        // joined by dashes, which are removed before comparing.
        using (var fs = File.OpenRead(bak.Fichero))
            Assert.Equal(BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(fs)).Replace("-", ""), bak.Sha256);
        var historial = Historial.Leer();
        // History lists nominas before ventas, so the ventas entry is at index 1 and must carry
        // the same hash.
        Assert.Equal(new[] { ("nominas", "SQL Server"), ("ventas", "SQL Server") }, historial.Take(2).Select(e => (e.Base, e.Motor)));
        Assert.Equal(bak.Sha256, historial[1].Sha256);
        Assert.True(historial[1].Correcta);
    }

    [Fact]
    public async Task Restaura_en_base_nueva_y_encima_de_la_original()
    {
        string destino = Path.Combine(_entorno.Carpeta, "restaurar_sql");
        await CopiarAsync(destino, "ventas");
        // Buscar from the PostgreSQL restore class also finds the SQL Server .bak and tags the
        // single copy with its engine.
        var copia = Assert.Single(RestauracionPostgres.Buscar(destino));
        Assert.Equal(("ventas", "SQL Server"), (copia.Base, copia.Motor));

        // false restores into a new database named ventas_restaurada_…; its table count matches
        // the two tables that were copied.
        var nueva = await Catalogo.RestaurarAsync(_config, copia, false, null, default);
        Assert.True(nueva.Correcta, nueva.Detalle);
        Assert.StartsWith("ventas_restaurada_", nueva.BaseFinal);
        Assert.Equal(2, await TablasAsync(nueva.BaseFinal));

        // The extra line gives the live ventas three tables. After restoring on top, the counts
        // tell the restored database (2) apart from the one kept as BaseAnterior (3).
        File.AppendAllText(Path.Combine(_instancia, "DATA", "ventas.mdf"), "nueva\n");
        var encima = await Catalogo.RestaurarAsync(_config, copia, true, null, default);
        Assert.True(encima.Correcta, encima.Detalle);
        Assert.Equal("ventas", encima.BaseFinal);
        Assert.Equal(2, await TablasAsync("ventas"));
        Assert.Equal(3, await TablasAsync(encima.BaseAnterior));
        Assert.Equal(("Restauracion", "SQL Server"), (Historial.Leer()[0].Tipo, Historial.Leer()[0].Motor));
    }

    [Fact]
    public async Task Restaurar_encima_con_la_base_en_uso_no_toca_nada()
    {
        string destino = Path.Combine(_entorno.Carpeta, "en_uso_sql");
        await CopiarAsync(destino, "ventas");
        var copia = Assert.Single(RestauracionPostgres.Buscar(destino));
        // A file named after the database in sesiones, holding one session id, makes ventas count
        // as in use, so restoring on top must refuse and report one open connection.
        Directory.CreateDirectory(Path.Combine(_instancia, "sesiones"));
        File.WriteAllText(Path.Combine(_instancia, "sesiones", "ventas"), "53\n");

        var r = await Catalogo.RestaurarAsync(_config, copia, true, null, default);

        Assert.False(r.Correcta);
        Assert.StartsWith("Hay 1 conexión(es) abiertas con la base ventas.", r.Detalle);
        // Both names are still listed, so the refusal neither dropped nor renamed ventas.
        var bases = (await ServidorSql.ConsultarAsync(_config.SqlServer, "localhost", default)).Bases.Select(b => b.Nombre);
        Assert.Equal(new[] { "nominas", "ventas" }, bases);

        // Overwriting the .bak with plain text makes it unreadable; even a restore into a new
        // database then fails with the message about no local server being able to read it.
        File.WriteAllText(copia.Ruta, "no es una copia");
        var dañada = await Catalogo.RestaurarAsync(_config, copia, false, null, default);
        Assert.StartsWith("Ningún SQL Server de este equipo puede leer esa copia.", dañada.Detalle);
    }

    [Fact]
    public async Task Sin_permiso_de_copia_se_dice_el_motivo_y_no_queda_fichero()
    {
        // With an empty role, both databases are reported as lacking backup permission.
        Login("");
        string destino = Path.Combine(_entorno.Carpeta, "sin_permiso_sql");
        Assert.Equal(new[] { "nominas", "ventas" }, await ServidorSql.BasesSinPermisoAsync(_config.SqlServer, "localhost", default));

        var r = await CopiarAsync(destino, "ventas");

        // The entry is flagged SinPermiso with exactly the message MotivoSinPermiso builds, the
        // destination is left with no file, and the newest history entry records a failure.
        var b = Assert.Single(r.Bases);
        Assert.True(b.SinPermiso);
        Assert.Equal(CopiaSqlServer.MotivoSinPermiso(_config.SqlServer, "localhost"), b.Detalle);
        Assert.Empty(Directory.GetFiles(destino));
        Assert.False(Historial.Leer()[0].Correcta);
    }

    [Fact]
    public async Task Guardar_las_automaticas_da_el_permiso_a_la_cuenta_del_sistema()
    {
        var sql = _config.SqlServer;
        // The system account starts without backup permission while the sysadmin login counts as
        // administrator, so the grant that follows succeeds.
        Assert.False(await ServidorSql.SistemaPuedeCopiarAsync(sql, "localhost", default));
        Assert.True(await ServidorSql.SoyAdministradorAsync(sql, "localhost", default));

        await ServidorSql.DarPermisoAlSistemaAsync(sql, "localhost", default);
        Assert.True(await ServidorSql.SistemaPuedeCopiarAsync(sql, "localhost", default));

        // With role "copias" the caller is no longer an administrator, and the grant fails with a
        // message naming the server.
        Login("copias");
        Assert.False(await ServidorSql.SoyAdministradorAsync(sql, "localhost", default));
        var e = await Assert.ThrowsAsync<ErrorClaro>(() => ServidorSql.DarPermisoAlSistemaAsync(sql, "localhost", default));
        Assert.StartsWith("No se pudo dar el permiso en SQL Server (localhost):", e.Message);
    }
}
