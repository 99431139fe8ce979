/*
 * Checks size formatting: plain bytes below 1024, then units every 1024, rounded, with a comma
 * decimal, e.g. 1572864 / 1048576 = 1,5 MB.
 */
namespace CalmeVex.Tests;

public class TextoTests
{
    [Fact]
    public void Tamano_usa_la_coma_espanola_y_pasa_de_unidad_cada_1024()
    {
        Assert.Equal("1023 bytes", Texto.Tamano(1023));
        Assert.Equal("5 KB", Texto.Tamano(5000));
        Assert.Equal("1,5 MB", Texto.Tamano(1572864));
        Assert.Equal("3 GB", Texto.Tamano(3221225472));
    }
}
