/*
 * Helpers for colors and windows: hex parsing and formatting, per-channel blending, relative
 * luminance and contrast ratio, and a search that moves a color toward black or white until it
 * contrasts enough with given backgrounds. AsegurarContraste builds on Mezclar, Contraste and
 * EsOscuro, which rest on Luminancia, while the other methods set a dark title bar and make short
 * ids.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;

namespace ColorCarpetasDALTABEX
{
    /// <summary>Utilidades de colores y ventanas.</summary>
    public static class Utilidades
    {
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int atributo, ref int valor, int tamano);

        /// <summary>Leer un color escrito como #RRGGBB o RRGGBB.</summary>
        public static bool LeerHex(string hex, out Color color)
        {
            // color is Black on every failure. "#FFAA00" and " ffaa00" both give (255,170,0),
            // while "#FA0" fails the length check.
            color = Color.Black;
            if (string.IsNullOrEmpty(hex)) return false;
            string limpio = hex.Trim();
            if (limpio.StartsWith("#")) limpio = limpio.Substring(1);
            if (limpio.Length != 6) return false;
            int valor;
            if (!int.TryParse(limpio, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out valor)) return false;
            color = Color.FromArgb((valor >> 16) & 0xFF, (valor >> 8) & 0xFF, valor & 0xFF);
            return true;
        }

        public static Color Hex(string hex, Color reserva)
        {
            Color color;
            // Returns reserva whenever LeerHex fails.
            if (!LeerHex(hex, out color)) return reserva;
            return color;
        }

        public static string AHex(Color c)
        {
            // Uppercase hex with alpha dropped: (255,170,0) gives "#FFAA00", which LeerHex reads
            // back.
            return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }

        public static Color Mezclar(Color a, Color b, float cantidad)
        {
            // cantidad is clamped to 0..1, where 0 gives a and 1 gives b; black to white at 0.5 is
            // 127.5 per channel, which rounds to 128. The result is opaque whatever the alpha of
            // the inputs.
            if (cantidad < 0f) cantidad = 0f;
            if (cantidad > 1f) cantidad = 1f;
            return Color.FromArgb(
                (int)Math.Round(a.R + (b.R - a.R) * cantidad),
                (int)Math.Round(a.G + (b.G - a.G) * cantidad),
                (int)Math.Round(a.B + (b.B - a.B) * cantidad));
        }

        public static double Luminancia(Color c)
        {
            // A weighted sum of linearized channels, from 0 for black to 1 for white.
            return 0.2126 * Canal(c.R) + 0.7152 * Canal(c.G) + 0.0722 * Canal(c.B);
        }

        private static double Canal(int v)
        {
            double x = v / 255d;
            // Small values scale linearly, and larger ones follow a 2.4 power curve.
            if (x <= 0.03928) return x / 12.92;
            return Math.Pow((x + 0.055) / 1.055, 2.4);
        }

        public static double Contraste(Color a, Color b)
        {
            double claro = Luminancia(a);
            double oscuro = Luminancia(b);
            // Swapped so the ratio is at least 1 and the argument order does not matter; black and
            // white give (1+0.05)/(0+0.05) = 21.
            if (claro < oscuro)
            {
                double t = claro;
                claro = oscuro;
                oscuro = t;
            }
            return (claro + 0.05) / (oscuro + 0.05);
        }

        public static bool EsOscuro(Color c)
        {
            return Luminancia(c) < 0.25;
        }

        /// <summary>Acercar el color a negro o a blanco hasta que contraste lo bastante con todos los fondos.</summary>
        public static Color AsegurarContraste(Color color, double minimo, params Color[] fondos)
        {
            bool todosClaros = true;
            foreach (Color f in fondos)
                if (EsOscuro(f)) todosClaros = false;

            Color destino = todosClaros ? Color.Black : Color.White;
            // Makes 41 tries in steps of 1/40 and returns the first mix that reaches minimo
            // against every background; if none does, it returns the pure target.
            for (int paso = 0; paso <= 40; paso++)
            {
                Color prueba = Mezclar(color, destino, paso / 40f);
                bool vale = true;
                foreach (Color f in fondos)
                    if (Contraste(prueba, f) < minimo) vale = false;
                if (vale) return prueba;
            }
            return destino;
        }

        public static void BarraTituloOscura(IntPtr ventana, bool oscura)
        {
            int valor = oscura ? 1 : 0;
            // 4 is the byte size of valor; exceptions from the call are swallowed, leaving the
            // default title bar where it fails.
            try { DwmSetWindowAttribute(ventana, DWMWA_USE_IMMERSIVE_DARK_MODE, ref valor, 4); }
            catch (Exception) { }
        }

        public static string NuevoId()
        {
            // "c" plus the first 8 hex digits of a new GUID, 9 characters in all and always
            // starting with a letter.
            return "c" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
