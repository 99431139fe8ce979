/*
 * Button styles passed to Estilo.Boton when the assistant creates its buttons.
 */
namespace CalmeVex;

/// <summary>Aspecto de los botones del asistente.</summary>
internal enum TipoBoton
{
    Principal = 0,
    Cerrar = 1,
    Normal = 2,
}
