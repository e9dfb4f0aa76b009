using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ColorCarpetasDALTABEX.Tests
{
    public class FirmaTests
    {
        [Fact]
        public void AcercaDeMuestraLaFirmaDelPrograma()
        {
            // DelPrograma reads firma.json from the base directory; the finally below deletes it
            // so later tests see no signature.
            string archivo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firma.json");
            File.WriteAllText(archivo, "{ \"titulo\": \"Ana Ejemplo\", \"enlace_url\": \"https://example.com/\", \"campos\": [" +
                "{ \"etiqueta\": \"Correo\", \"valor\": \"ana@example.com\", \"enlace\": \"mailto:ana@example.com\" }," +
                "{ \"etiqueta\": \"Archivo\", \"valor\": \"ruta\", \"enlace\": \"file:///etc/hosts\" }," +
                "{ \"etiqueta\": \"Nada\" } ] }");
            try
            {
                Firma firma = Firma.DelPrograma();
                // The JSON has no text field, yet its fields and link still keep the signature
                // from being empty.
                Assert.Equal("", firma.Texto);
                Assert.False(firma.EstaVacia());
                Assert.True(firma.TieneEnlace());
                using (AcercaDe dlg = new AcercaDe(firma, Tema.Desde(AparienciaConfig.Oscuro(), 1f)))
                {
                    dlg.Show();
                    Assert.NotNull(Ayuda.Buscar<Label>(dlg, l => l.Text == "Ana Ejemplo"));
                    Assert.IsType<LinkLabel>(Ayuda.Buscar<Label>(dlg, l => l.Text == "ana@example.com"));
                    // file: links do not pass EnlaceValido, so this field is shown as plain text.
                    Assert.IsNotType<LinkLabel>(Ayuda.Buscar<Label>(dlg, l => l.Text == "ruta"));
                    // A field with no value is not shown at all.
                    Assert.Null(Ayuda.Buscar<Label>(dlg, l => l.Text == "Nada"));
                    // The signature's own link becomes the button, named by its URL when it has no text.
                    Assert.NotNull(Ayuda.Buscar<Boton>(dlg, b => b.Text == "https://example.com/"));
                }

                // Malformed JSON makes DelPrograma return null instead of throwing.
                File.WriteAllText(archivo, "{ \"titulo\": ");
                Assert.Null(Firma.DelPrograma());
            }
            finally
            {
                File.Delete(archivo);
            }
            // With no file at all there is no signature either.
            Assert.Null(Firma.DelPrograma());
        }

        /// <summary>
        /// Only absolute http, https and mailto links pass; other schemes, relative paths, empty
        /// and null fail.
        /// </summary>
        [Theory]
        [InlineData("https://example.com/a?b=c", true)]
        [InlineData("http://example.com", true)]
        [InlineData("mailto:ana@example.com", true)]
        [InlineData("ftp://example.com", false)]
        [InlineData("file:///etc/hosts", false)]
        [InlineData("javascript:alert(1)", false)]
        [InlineData("example.com", false)]
        [InlineData("/carpeta/pagina", false)]
        [InlineData("", false)]
        [InlineData(null, false)]
        public void EnlaceValido(string url, bool valido)
        {
            Assert.Equal(valido, Firma.EnlaceValido(url));
        }
    }
}
