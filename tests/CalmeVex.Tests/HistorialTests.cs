/*
 * Checks that history entries keep text with commas, quotes and line breaks exactly as written,
 * and that Leer returns the newest first.
 */
namespace CalmeVex.Tests;

[Collection("Datos")]
public class HistorialTests
{
    [Fact]
    public void Lee_el_texto_con_comas_comillas_y_saltos_tal_como_se_anoto_y_lo_ultimo_primero()
    {
        string detalle = "pg_dump: error, \"t\" no existe\r\nsegunda línea";
        Historial.Anotar(new EntradaHistorial { Fecha = new DateTime(2026, 1, 2, 3, 4, 5), Tipo = "Manual", Base = "a,b", Detalle = detalle, Bytes = 12, Correcta = true });
        Historial.Anotar(new EntradaHistorial { Fecha = new DateTime(2026, 1, 2, 3, 4, 6), Tipo = "Automatica", Base = "c" });

        var leidas = Historial.Leer();

        // The entry written second comes back at index 0.
        Assert.Equal("c", leidas[0].Base);
        Assert.Equal("a,b", leidas[1].Base);
        Assert.Equal(detalle, leidas[1].Detalle);
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), leidas[1].Fecha);
        Assert.True(leidas[1].Correcta);
        Assert.Equal(12, leidas[1].Bytes);
    }
}
