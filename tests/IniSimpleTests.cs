using System.IO;
using System.Text;
using Xunit;

namespace ColorCarpetasDALTABEX.Tests
{
    public class IniSimpleTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with a fresh folder and
        /// no file.
        /// </summary>
        private readonly string ruta = Path.Combine(Ayuda.CarpetaNueva(), "desktop.ini");

        [Fact]
        public void LeerBuscaSeccionesYClavesSinMayusculasYTomaTodoTrasElIgual()
        {
            // Covers a key before any header, a commented line, spaces around names and values, a
            // value holding '=', a duplicate key and a padded header.
            File.WriteAllText(ruta, "Suelta=1\r\n[Uno]\r\n; Clave=comentario\r\n Clave = a=b \r\nClave=segunda\r\n[ DOS ]\r\nx=\r\n", Encoding.UTF8);
            IniSimple ini = IniSimple.Leer(ruta);
            // Lookup ignores case, the value is trimmed and the first duplicate wins.
            Assert.Equal("a=b", ini.Leer("uno", "CLAVE"));
            Assert.Equal("", ini.Leer("dos", "x"));
            Assert.True(ini.TieneSeccion("Dos"));
            // Lines before the first header belong to no section.
            Assert.Null(ini.Leer("", "Suelta"));
            Assert.Null(ini.Leer("Tres", "x"));
            Assert.Null(ini.Leer("Uno", "nada"));
        }

        [Fact]
        public void GuardarConservaLoQueNoTocaYLaCodificacion()
        {
            File.WriteAllText(ruta, "; inicio\r\n[A]\r\nk=1\r\nk=2\r\n\r\n[B]\r\nz=9\r\n", Encoding.UTF8);
            IniSimple ini = IniSimple.Leer(ruta);
            ini.Escribir("A", "k", "nuevo");
            ini.Escribir("A", "m", "3");
            ini.Escribir("C", "n", "4");
            ini.BorrarSeccion("B");
            ini.Guardar(ruta);

            byte[] bytes = File.ReadAllBytes(ruta);
            // The file was written with a UTF-8 BOM, and saving keeps that encoding.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, new[] { bytes[0], bytes[1], bytes[2] });
            // Only the first duplicate is replaced, a new key goes before the blank lines of its
            // section, and a new section goes at the end.
            Assert.Equal("; inicio\r\n[A]\r\nk=nuevo\r\nk=2\r\nm=3\r\n[C]\r\nn=4\r\n", File.ReadAllText(ruta));
        }

        [Fact]
        public void UnArchivoNuevoSeGuardaEnUtf16YSoloConComentariosEstaVacio()
        {
            // A missing file reads as an empty ini, and saving a new one writes UTF-16
            // little-endian, whose BOM is FF FE.
            IniSimple ini = IniSimple.Leer(ruta);
            Assert.True(ini.EstaVacio());
            ini.Escribir("S", "k", "v");
            Assert.False(ini.EstaVacio());
            ini.Guardar(ruta);
            Assert.Equal(new byte[] { 0xFF, 0xFE }, new[] { File.ReadAllBytes(ruta)[0], File.ReadAllBytes(ruta)[1] });

            ini.Borrar("S", "k");
            // A key starting with ';' does not count, so the ini is empty again.
            ini.Escribir("S", "; nota", "x");
            Assert.True(ini.EstaVacio());
        }
    }
}
