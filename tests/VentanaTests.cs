using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ColorCarpetasDALTABEX.Tests
{
    public class VentanaTests
    {
        public VentanaTests()
        {
            // Runs before every test, since these tests read and write Almacen's file.
            Ayuda.ConfiguracionNueva();
        }

        [Fact]
        public void AnadirUnColorYGuardarloDesdeLaVentana()
        {
            using (VentanaAjustes v = new VentanaAjustes())
            {
                v.Show();
                ListaColores lista = Ayuda.Buscar<ListaColores>(v, l => true);
                // The eight default colours.
                Assert.Equal(8, lista.Items.Count);

                Ayuda.Pulsar(Ayuda.Buscar<Boton>(v, b => b.Text == "+ Nuevo"));
                // The new colour is appended and selected, at index 8.
                Assert.Equal(8, lista.SelectedIndex);
                // The surrounding spaces are trimmed when saving.
                Ayuda.Buscar<TextBox>(v, t => t.Text == "Color nuevo").Text = "  Mi verde ";
                // The hex box is found by its limit of 7 characters: '#' plus six digits.
                TextBox hex = Ayuda.Buscar<TextBox>(v, t => t.MaxLength == 7);
                hex.Text = "#12";
                // The frame flags an invalid hex while it is being typed.
                Assert.True(Ayuda.Buscar<MarcoCampo>(v, m => m.Contains(hex)).Error);
                hex.Text = "00aa55";
                Assert.False(Ayuda.Buscar<MarcoCampo>(v, m => m.Contains(hex)).Error);

                Boton guardar = Ayuda.Buscar<Boton>(v, b => b.Text == "Guardar");
                Ayuda.Pulsar(guardar);
                // Saving also registers the menu, so the test unregisters it at the end.
                Assert.Equal("Guardado ✓", guardar.Text);
                v.Close();
            }

            ColorCarpeta nuevo = Almacen.Cargar().Colores.Last();
            Assert.Equal("Mi verde", nuevo.Nombre);
            // Hex is stored in upper case with '#' added.
            Assert.Equal("#00AA55", nuevo.Hex);
            Assert.True(MenuContextual.EstaRegistrado());
            MenuContextual.Desregistrar();
        }

        [Fact]
        public void UnArchivoDanadoSeGuardaAparteYCarganLosDefectos()
        {
            Directory.CreateDirectory(Almacen.Carpeta);
            File.WriteAllText(Almacen.Archivo, "{ \"colores\": [");
            Configuracion c = Almacen.Cargar();
            Assert.Equal(Configuracion.PorDefecto().Colores.Select(x => x.Id), c.Colores.Select(x => x.Id));
            // The damaged file is kept under ".danado" before the defaults load, so its content is
            // not lost.
            Assert.Equal("{ \"colores\": [", File.ReadAllText(Almacen.Archivo + ".danado"));
        }

        [Fact]
        public void GuardarAparienciaConservaLosColores()
        {
            Configuracion c = Configuracion.PorDefecto();
            c.Colores = new List<ColorCarpeta> { new ColorCarpeta("mio", "Mío", "#123456") };
            Almacen.Guardar(c);
            // Saving only the appearance must not replace the stored colours.
            Almacen.GuardarApariencia(AparienciaConfig.Claro());

            Configuracion leida = Almacen.Cargar();
            Assert.Equal("mio", leida.Colores.Single().Id);
            Assert.Equal("#ffffff", leida.Apariencia.Fondo);
        }

        [Fact]
        public void NormalizarQuitaLoInvalidoYCompletaLoQueFalta()
        {
            Configuracion c = new Configuracion();
            c.Colores = new List<ColorCarpeta> {
                null, new ColorCarpeta("", "Sin id", "#111111"), new ColorCarpeta("malo", "Malo", "#12"),
                new ColorCarpeta("bueno", null, "#ABCDEF")
            };
            // Null entries, empty ids and invalid hex are dropped; a missing name is taken from
            // the id.
            c.Normalizar();
            Assert.Equal("bueno", c.Colores.Single().Nombre);
            Assert.Equal(Configuracion.FormatoActual, c.VersionFormato);
            // The appearance is completed too, here with background #0e0e0e.
            Assert.Equal("#0e0e0e", c.Apariencia.Fondo);

            AparienciaConfig a = AparienciaConfig.Claro();
            a.Acento = "naranja";
            a.Fuente = null;
            a.Tamano = 151;
            a.Normalizar();
            // An invalid accent falls back to #ffaa00, while valid fields are kept.
            Assert.Equal("#ffaa00", a.Acento);
            Assert.Equal("#ffffff", a.Fondo);
            Assert.Equal("Segoe UI", a.Fuente);
            // 151 is reset to 100, while 90 below is kept.
            Assert.Equal(100, a.Tamano);
            a.Tamano = 90;
            a.Normalizar();
            Assert.Equal(90, a.Tamano);
        }
    }
}
