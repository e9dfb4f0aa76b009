using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ColorCarpetasDALTABEX.Tests
{
    /// <summary>The modes of the exe, run as the user or the right-click menu runs them.</summary>
    public class ModosTests
    {
        /// <summary>
        /// Per-user key: these tests create and delete it under the current user.
        /// </summary>
        private const string ClaveMenu = @"Software\Classes\Directory\shell\ColorCarpetasDALTABEX";

        [Fact]
        public void PintarYQuitarDejanLaCarpetaComoEstaba()
        {
            string casa = Ayuda.CarpetaNueva();
            // Under Mono a Windows path names a folder called literally "C:\Fotos".
            string carpeta = Path.Combine(casa, @"C:\Fotos");
            Directory.CreateDirectory(carpeta);
            string ini = Path.Combine(carpeta, "desktop.ini");
            File.WriteAllText(ini, "[.ShellClassInfo]\r\nIconResource=C:\\iconos\\viejo.ico,3\r\n", Encoding.Unicode);

            // Exit code 0 means success; the icon file is named after the colour's hex in lower
            // case.
            Assert.Equal(0, Ayuda.Ejecutar(casa, "/pintar", "rojo", @"C:\Fotos"));
            Assert.Equal(new[] { ".color-carpetas-daltabex-e53935.ico", "desktop.ini" },
                         Directory.GetFiles(carpeta).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            IniSimple pintado = IniSimple.Leer(ini);
            Assert.Equal(".color-carpetas-daltabex-e53935.ico,0", pintado.Leer(".ShellClassInfo", "IconResource"));
            // The previous IconResource is kept in the program's own section so /quitar can give
            // it back.
            Assert.Equal(@"C:\iconos\viejo.ico,3", pintado.Leer("ColorCarpetasDALTABEX", "IconoAnterior"));
            Assert.Equal("rojo", pintado.Leer("ColorCarpetasDALTABEX", "Color"));

            // Removal deletes the icon, restores the saved IconResource and drops the program's
            // section.
            Assert.Equal(0, Ayuda.Ejecutar(casa, "/quitar", @"C:\Fotos"));
            Assert.Equal(new[] { "desktop.ini" }, Directory.GetFiles(carpeta).Select(Path.GetFileName));
            IniSimple quitado = IniSimple.Leer(ini);
            Assert.Equal(@"C:\iconos\viejo.ico,3", quitado.Leer(".ShellClassInfo", "IconResource"));
            Assert.False(quitado.TieneSeccion("ColorCarpetasDALTABEX"));
        }

        [Fact]
        public void IconoAppEscribeUnIcoDelColor()
        {
            string casa = Ayuda.CarpetaNueva();
            // Arguments are the output file name and then the colour in hex.
            Assert.Equal(0, Ayuda.Ejecutar(casa, "/icono-app", "azul.ico", "#3366CC"));
            byte[] ico = File.ReadAllBytes(Path.Combine(casa, "azul.ico"));
            // Icon directory: reserved 0, type 1, four images of 16, 32, 48 and 256 (written as 0) px.
            Assert.Equal(new byte[] { 0, 0, 1, 0, 4, 0 }, ico.Take(6));
            Assert.Equal(new byte[] { 16, 32, 48, 0 }, Enumerable.Range(0, 4).Select(i => ico[6 + 16 * i]));
            for (int i = 0; i < 4; i++)
            {
                // Bytes 8 and 12 of each 16-byte entry hold the image's size and its offset in the
                // file.
                int largo = BitConverter.ToInt32(ico, 6 + 16 * i + 8), inicio = BitConverter.ToInt32(ico, 6 + 16 * i + 12);
                using (Bitmap bmp = new Bitmap(new MemoryStream(ico, inicio, largo)))
                {
                    Assert.Equal(new[] { 16, 32, 48, 256 }[i], bmp.Width);
                    // The corner is transparent; a pixel three quarters down lies inside the shape
                    // and has the exact colour.
                    Assert.Equal(0, bmp.GetPixel(0, 0).A);
                    Assert.Equal(Color.FromArgb(0x33, 0x66, 0xCC).ToArgb(), bmp.GetPixel(bmp.Width / 2, bmp.Height * 3 / 4).ToArgb());
                }
            }
        }

        [Fact]
        public void IconoAppSinColorValidoEsAmbarYSinArchivoFalla()
        {
            string casa = Ayuda.CarpetaNueva();
            // "azul" is not hex, so amber #FFAA00 is used and the mode still returns 0.
            Assert.Equal(0, Ayuda.Ejecutar(casa, "/icono-app", "a.ico", "azul"));
            // Skipping the 6-byte header and four 16-byte entries leaves the first image, the 16
            // px one.
            using (Bitmap bmp = new Bitmap(new MemoryStream(File.ReadAllBytes(Path.Combine(casa, "a.ico")).Skip(6 + 16 * 4).ToArray())))
                Assert.Equal(Color.FromArgb(0xFF, 0xAA, 0x00).ToArgb(), bmp.GetPixel(8, 12).ToArgb());
            // Without a file name the mode fails with exit code 1.
            Assert.Equal(1, Ayuda.Ejecutar(casa, "/icono-app"));
        }

        [Fact]
        public void RegistrarYDesregistrarElMenu()
        {
            Ayuda.ConfiguracionNueva();
            // Main is not public, so it is invoked by reflection with the arguments a command line
            // would pass.
            MethodInfo main = typeof(Pintor).Assembly.GetType("ColorCarpetasDALTABEX.Programa").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);

            Assert.Equal(0, main.Invoke(null, new object[] { new[] { "/registrar" } }));
            // The first registration also saves the defaults that the menu's ids come from.
            Assert.True(File.Exists(Almacen.Archivo));
            string exe = "\"" + Application.ExecutablePath + "\"";
            string[][] entradas = Entradas();
            // One entry per colour plus "Quitar color" and the settings entry: 8 default colours
            // give 10 entries.
            Assert.Equal(Configuracion.PorDefecto().Colores.Count + 2, entradas.Length);
            Assert.Equal(new[] { "Rojo", exe + " /pintar rojo \"%1\"" }, entradas[0]);
            Assert.Equal(new[] { "Gris", exe + " /pintar gris \"%1\"" }, entradas[7]);
            Assert.Equal(new[] { "Quitar color", exe + " /quitar \"%1\"" }, entradas[8]);
            // The settings entry's command is the quoted exe path with no arguments.
            Assert.Equal(new[] { "Ajustes de colores…", exe }, entradas[9]);
            Assert.True(MenuContextual.EstaRegistrado());

            Assert.Equal(0, main.Invoke(null, new object[] { new[] { "/desregistrar" } }));
            Assert.False(MenuContextual.EstaRegistrado());
            // Unregistering deletes the whole key, not only its entries.
            Assert.Null(Registry.CurrentUser.OpenSubKey(ClaveMenu));
        }

        [Fact]
        public void RegistrarOtraVezQuitaLosColoresBorrados()
        {
            Configuracion conf = Configuracion.PorDefecto();
            MenuContextual.Registrar(conf);
            conf.Colores.RemoveAt(0);
            // Registering again must delete the subkeys of removed colours, not just add or
            // overwrite.
            MenuContextual.Registrar(conf);
            string[][] entradas = Entradas();
            Assert.Equal(conf.Colores.Count + 2, entradas.Length);
            Assert.DoesNotContain(entradas, e => e[1].Contains("/pintar rojo "));
            Assert.Equal("Naranja", entradas[0][0]);
            MenuContextual.Desregistrar();
        }

        /// <summary>Name and command of each menu entry, in the order Explorer shows them.</summary>
        private static string[][] Entradas()
        {
            using (RegistryKey raiz = Registry.CurrentUser.OpenSubKey(ClaveMenu))
            {
                Assert.Equal("Color Carpetas DALTABEX", raiz.GetValue("MUIVerb"));
                // An empty SubCommands value makes Explorer build the submenu from the shell
                // subkey.
                Assert.Equal("", raiz.GetValue("SubCommands"));
                // Subkey names are sorted ordinally, so they must sort in the same order as the
                // colour list.
                using (RegistryKey shell = raiz.OpenSubKey("shell"))
                    return shell.GetSubKeyNames().OrderBy(n => n, StringComparer.Ordinal).Select(n =>
                    {
                        using (RegistryKey e = shell.OpenSubKey(n))
                        using (RegistryKey cmd = e.OpenSubKey("command"))
                            return new[] { (string)e.GetValue("MUIVerb"), (string)cmd.GetValue("") };
                    }).ToArray();
            }
        }
    }
}
