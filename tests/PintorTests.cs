using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ColorCarpetasDALTABEX.Tests
{
    public class PintorTests
    {
        private readonly string carpeta, ini;
        private static readonly ColorCarpeta Rojo = new ColorCarpeta("rojo", "Rojo", "#E53935");
        private static readonly ColorCarpeta Azul = new ColorCarpeta("azul", "Azul", "#1E88E5");

        public PintorTests()
        {
            // Pintor takes only Windows paths, which Mono resolves in the current directory.
            Environment.CurrentDirectory = Ayuda.CarpetaNueva();
            carpeta = Path.GetFullPath(@"C:\Carpeta");
            Directory.CreateDirectory(carpeta);
            ini = Path.Combine(carpeta, "desktop.ini");
        }

        private string[] Iconos()
        {
            return Directory.GetFiles(carpeta, "*.ico").Select(Path.GetFileName).ToArray();
        }

        [Fact]
        public void RepintarDejaSoloElIconoNuevoYGuardaElAnterior()
        {
            File.WriteAllText(ini, "[.ShellClassInfo]\r\nIconResource=mio.ico,0\r\nInfoTip=hola\r\n", Encoding.Unicode);
            Pintor.Pintar(@"C:\Carpeta", Rojo);
            // A quoted path must be accepted as well.
            Pintor.Pintar(@"""C:\Carpeta""", Azul);

            // The red icon from the first paint has been deleted.
            Assert.Equal(new[] { ".color-carpetas-daltabex-1e88e5.ico" }, Iconos());
            IniSimple leido = IniSimple.Leer(ini);
            Assert.Equal(".color-carpetas-daltabex-1e88e5.ico,0", leido.Leer(".ShellClassInfo", "IconResource"));
            // The repaint must not save its own icon as the one to give back.
            Assert.Equal("mio.ico,0", leido.Leer("ColorCarpetasDALTABEX", "IconoAnterior"));
            // The hex is stored as given, in upper case, unlike the lower-case file name.
            Assert.Equal("#1E88E5", leido.Leer("ColorCarpetasDALTABEX", "Hex"));

            Assert.True(Pintor.Quitar(@"C:\Carpeta"));
            leido = IniSimple.Leer(ini);
            Assert.Equal("mio.ico,0", leido.Leer(".ShellClassInfo", "IconResource"));
            // Other keys of .ShellClassInfo survive both painting and removal.
            Assert.Equal("hola", leido.Leer(".ShellClassInfo", "InfoTip"));
            Assert.Empty(Iconos());
        }

        [Fact]
        public void QuitarBorraUnDesktopIniQueSoloEraNuestro()
        {
            // There was no desktop.ini before, so removal deletes the one the paint created.
            Pintor.Pintar(@"C:\Carpeta", Rojo);
            Assert.True(File.Exists(ini));
            Assert.True(Pintor.Quitar(@"C:\Carpeta"));
            Assert.Empty(Directory.GetFiles(carpeta));
            // An unpainted folder is left alone.
            Assert.False(Pintor.Quitar(@"C:\Carpeta"));
        }

        [Fact]
        public void QuitarRespetaElIconoQueElUsuarioPusoDespues()
        {
            Pintor.Pintar(@"C:\Carpeta", Rojo);
            IniSimple cambiado = IniSimple.Leer(ini);
            // After this change IconResource no longer points to the program's icon.
            cambiado.Escribir(".ShellClassInfo", "IconResource", "otro.ico,0");
            cambiado.Guardar(ini);

            // Removal still reports true but keeps the user's icon.
            Assert.True(Pintor.Quitar(@"C:\Carpeta"));
            Assert.Equal("otro.ico,0", IniSimple.Leer(ini).Leer(".ShellClassInfo", "IconResource"));
        }

        [Fact]
        public void QuitarLimpiaUnIconoSueltoSinDesktopIni()
        {
            // A leftover icon found by name alone is deleted and counts as a removal.
            File.WriteAllBytes(Path.Combine(carpeta, ".color-carpetas-daltabex-e53935.ico"), new byte[] { 0 });
            Assert.True(Pintor.Quitar(@"C:\Carpeta"));
            Assert.Empty(Directory.GetFiles(carpeta));
        }

        [Fact]
        public void RutasQueNoSonCarpetasSeRechazan()
        {
            Assert.Throws<ArgumentException>(() => Pintor.Pintar(null, Rojo));
            // Relative paths throw ArgumentException; a bare drive throws
            // InvalidOperationException.
            Assert.Throws<ArgumentException>(() => Pintor.Pintar("Carpeta", Rojo));
            Assert.Throws<InvalidOperationException>(() => Pintor.Pintar("D:", Rojo));
            // A missing folder throws instead of returning false.
            Assert.Throws<DirectoryNotFoundException>(() => Pintor.Quitar(@"C:\NoEsta"));
            // No rejected call leaves an icon behind.
            Assert.Empty(Iconos());
        }
    }
}
