/*
 * Each test creates bases through Entorno. CopiarEnUnSoloFicheroAsync copies them with documents,
 * packs the result into one zip and returns what RestauracionPostgres.Buscar finds in the
 * destination, and the restore tests hand those entries to Catalogo.RestaurarAsync. Dispose
 * deletes the restored documents folders and the test subfolder, and removes the documents folder
 * itself only if it did not exist before.
 */
namespace CalmeVex.Tests;

// Copias con documentos en un solo fichero, como «Copiar ahora» con las dos casillas marcadas.
// Los documentos de prueba van en una subcarpeta propia de la carpeta de documentos, que se quita
// al terminar, como las carpetas restauradas.
[Collection("Datos")]
public class PaqueteTests(Entorno entorno) : IDisposable
{
    /// <summary>
    /// A unique subfolder, so the test documents never mix with what is already in the documents
    /// folder.
    /// </summary>
    private readonly string _documentos = Path.Combine(Documentos.Carpeta, "cvx_prueba_" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Read when the test object is created, so Dispose removes Documentos.Carpeta only if it was
    /// not there at that point.
    /// </summary>
    private readonly bool _habiaCarpeta = Directory.Exists(Documentos.Carpeta);
    private readonly List<string> _restauradas = new();

    private async Task<(ResultadoBase Paquete, List<CopiaEncontrada> Copias)> CopiarEnUnSoloFicheroAsync(
        string destino, string? cifrado, params string[] bases)
    {
        Directory.CreateDirectory(_documentos);
        File.WriteAllText(Path.Combine(_documentos, "factura.txt"), "factura 1");
        // A non-null cifrado turns encryption on and is passed as the password.
        var config = new Configuracion { CopiarDocumentos = true, Cifrar = cifrado != null };
        var inicio = DateTime.Now;
        var r = await Catalogo.CopiarAsync(config, bases.Select(b => new ElementoCopia("PostgreSQL", "localhost", b, 0)).ToList(),
            destino, "Manual", null, default, cifrado);
        Assert.True(r.TodoCorrecto, string.Join(" ", r.Bases.Select(x => x.Detalle)));
        // Lo mismo que junta la ventana: las copias y los ficheros del servidor de esta copia.
        var ficheros = r.Bases.Select(b => b.Fichero).Concat(Directory.GetFiles(Path.Combine(destino, "_servidor"))
            .Where(f => File.GetLastWriteTime(f) >= inicio.AddSeconds(-2))).ToList();
        var paquete = await Paquete.JuntarAsync(destino, ficheros, null, default);
        Assert.True(paquete.Correcta, paquete.Detalle);
        // Joining moves the loose files into the zip, so none of them remains afterwards.
        Assert.All(ficheros, f => Assert.False(File.Exists(f)));
        return (paquete, RestauracionPostgres.Buscar(destino));
    }

    [Fact]
    public async Task Copia_bases_y_documentos_en_un_solo_fichero_y_lista_lo_que_hay_dentro()
    {
        string a = await entorno.NuevaBaseAsync(), b = await entorno.NuevaBaseAsync();

        var (paquete, copias) = await CopiarEnUnSoloFicheroAsync(Path.Combine(entorno.Carpeta, "unico"), null, a, b);

        // The zip is named Copia_ followed by 8 digits, an underscore and 4 digits.
        Assert.Matches(@"Copia_\d{8}_\d{4}\.zip$", paquete.Fichero);
        // Buscar lists one entry for the documents, told apart by Motor, and one entry per base.
        Assert.Equal(new[] { "Documentos", a, b }.OrderBy(x => x),
            copias.Select(c => c.Motor == "Documentos" ? c.Motor : c.Base).OrderBy(x => x));
        // Every entry points back to the zip it came from.
        Assert.All(copias, c => Assert.Equal(paquete.Fichero, c.Paquete));
    }

    [Fact]
    public async Task Restaura_una_base_y_los_documentos_del_fichero_unico()
    {
        string a = await entorno.NuevaBaseAsync(4);
        var (_, copias) = await CopiarEnUnSoloFicheroAsync(Path.Combine(entorno.Carpeta, "unico_restaurar"), null, a);

        // false restores into a new base rather than over the original, as the PostgreSQL restore
        // test shows.
        var baseRestaurada = await Catalogo.RestaurarAsync(entorno.Config, copias.Single(c => c.Base == a), false, null, default);
        var documentos = await Catalogo.RestaurarAsync(entorno.Config, copias.Single(Documentos.EsCopiaDeDocumentos), false, null, default);
        // The restored documents folder is recorded so that Dispose deletes it.
        _restauradas.Add(documentos.BaseFinal);

        Assert.True(baseRestaurada.Correcta, baseRestaurada.Detalle);
        Assert.Equal(4, await entorno.FilasAsync(baseRestaurada.BaseFinal));
        Assert.True(documentos.Correcta, documentos.Detalle);
        Assert.NotEqual(Documentos.Carpeta, documentos.BaseFinal);
        // The restore recreates the test subfolder by name inside a folder other than
        // Documentos.Carpeta.
        Assert.Equal("factura 1", File.ReadAllText(Path.Combine(documentos.BaseFinal, Path.GetFileName(_documentos), "factura.txt")));
    }

    [Fact]
    public async Task Copia_cifrada_se_restaura_solo_con_su_contrasena()
    {
        string a = await entorno.NuevaBaseAsync(2);
        var (_, copias) = await CopiarEnUnSoloFicheroAsync(Path.Combine(entorno.Carpeta, "unico_cifrado"), "clave-de-prueba", a);
        var copia = copias.Single(c => c.Base == a);
        Assert.True(copia.Cifrada);

        // A wrong password sets FaltaContrasena, and the restore is not correct.
        var mal = await Catalogo.RestaurarAsync(entorno.Config, copia, false, null, default, "otra-clave");
        Assert.True(mal.FaltaContrasena);
        Assert.False(mal.Correcta);

        var bien = await Catalogo.RestaurarAsync(entorno.Config, copia, false, null, default, "clave-de-prueba");
        Assert.True(bien.Correcta, bien.Detalle);
        Assert.Equal(2, await entorno.FilasAsync(bien.BaseFinal));
    }

    public void Dispose()
    {
        // Restored folders and the test subfolder are deleted only if they exist.
        foreach (string c in _restauradas.Append(_documentos).Where(Directory.Exists)) Directory.Delete(c, true);
        if (!_habiaCarpeta && Directory.Exists(Documentos.Carpeta)) Directory.Delete(Documentos.Carpeta, true);
    }
}
