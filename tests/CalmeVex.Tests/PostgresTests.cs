/*
 * Tests against the local PostgreSQL through Catalogo: listing bases, copying two bases with
 * checks on each file's hash and on the history, restoring into a new base and over the original,
 * and rejecting a file that is not a copy. Bases come from Entorno.NuevaBaseAsync, whose table t
 * holds the requested number of rows.
 */
namespace CalmeVex.Tests;

[Collection("Datos")]
public class PostgresTests(Entorno entorno)
{
    [Fact]
    public async Task Conexion_lista_las_bases_del_servidor()
    {
        string a = await entorno.NuevaBaseAsync(), b = await entorno.NuevaBaseAsync();

        var r = await Catalogo.ListarAsync(entorno.Config, default);

        // Listing reports no errors.
        Assert.Empty(r.Errores);
        Assert.Contains(r.Bases, e => e.Motor == "PostgreSQL" && e.Nombre == a);
        Assert.Contains(r.Bases, e => e.Nombre == b);
    }

    [Fact]
    public async Task Copia_dos_bases_comprobadas_y_las_anota_en_el_historial()
    {
        string a = await entorno.NuevaBaseAsync(), b = await entorno.NuevaBaseAsync();
        string destino = Path.Combine(entorno.Carpeta, "copia");

        var r = await Catalogo.CopiarAsync(entorno.Config,
            new[] { new ElementoCopia("PostgreSQL", "localhost", a, 0), new ElementoCopia("PostgreSQL", "localhost", b, 0) },
            destino, "Manual", null, default);

        Assert.True(r.TodoCorrecto, string.Join(" ", r.Bases.Select(x => x.Detalle)));
        // Each base gets a folder of its own holding a file named after the base, followed by 8
        // digits, an underscore, 4 digits and .dump.
        Assert.Matches($@"{a}[/\\]{a}_\d{{8}}_\d{{4}}\.dump$", r.Bases[0].Fichero);
        // A single servidor_*.sql file is written for the whole copy, not one per base.
        Assert.Single(Directory.GetFiles(Path.Combine(destino, "_servidor"), "servidor_*.sql"));
        // The hash is the upper-case hex of the file's SHA-256 without dashes, as stored in the
        // result.
        using (var fs = File.OpenRead(r.Bases[1].Fichero))
            Assert.Equal(BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(fs)).Replace("-", ""), r.Bases[1].Sha256);
        var historial = Historial.Leer();
        // Newest first: b, copied second, is at index 0.
        Assert.Equal(new[] { b, a }, historial.Take(2).Select(e => e.Base));
        Assert.True(historial[0].Correcta);
        Assert.Equal(r.Bases[1].Sha256, historial[0].Sha256);
    }

    [Fact]
    public async Task Restaura_en_base_nueva_y_encima_de_la_original()
    {
        string a = await entorno.NuevaBaseAsync(5);
        string destino = Path.Combine(entorno.Carpeta, "restaurar");
        await Catalogo.CopiarAsync(entorno.Config, new[] { new ElementoCopia("PostgreSQL", "localhost", a, 0) }, destino, "Manual", null, default);
        var copia = Assert.Single(RestauracionPostgres.Buscar(destino));
        Assert.Equal(a, copia.Base);

        // With false, the restore goes into a new base whose name starts with the original's name
        // plus "_restaurada_", and it holds all 5 rows.
        var nueva = await Catalogo.RestaurarAsync(entorno.Config, copia, false, null, default);
        Assert.True(nueva.Correcta, nueva.Detalle);
        Assert.StartsWith(a + "_restaurada_", nueva.BaseFinal);
        Assert.Equal(5, await entorno.FilasAsync(nueva.BaseFinal));

        // Empties the original so that restoring over it can be seen.
        await ServidorPostgres.EjecutarAsync(entorno.Config.Postgres, CredencialesPostgres.Contrasena(entorno.Config.Postgres), a, "DELETE FROM t", default);
        var encima = await Catalogo.RestaurarAsync(entorno.Config, copia, true, null, default);
        Assert.True(encima.Correcta, encima.Detalle);
        Assert.Equal(a, encima.BaseFinal);
        Assert.Equal(5, await entorno.FilasAsync(a));
        // The previous content is kept in BaseAnterior, with the 0 rows left after the DELETE.
        Assert.Equal(0, await entorno.FilasAsync(encima.BaseAnterior));
        Assert.Equal("Restauracion", Historial.Leer()[0].Tipo);
    }

    [Fact]
    public async Task Rechaza_un_fichero_que_no_es_una_copia()
    {
        string falso = Path.Combine(entorno.Carpeta, "falsa_20260101_1200.dump");
        File.WriteAllText(falso, "esto no es un dump");
        // The name parses as a copy, but the content is not one.
        var copia = RestauracionPostgres.Interpretar(Path.GetFileName(falso), 18, falso)!;

        var r = await Catalogo.RestaurarAsync(entorno.Config, copia, false, null, default);

        Assert.False(r.Correcta);
        Assert.StartsWith("El fichero no es una copia válida", r.Detalle);
    }
}
