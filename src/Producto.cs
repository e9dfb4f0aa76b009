/*
 * Defines constant product name and version strings, and an enum listing five button kinds.
 */
namespace ColorCarpetasDALTABEX
{
    public static class Producto
    {
        public const string Nombre  = "Color Carpetas DALTABEX";
        public const string Version = "1.0.1";
    }

    public enum TipoBoton { Normal, Principal, Guardar, Muestra, Seccion }
}
