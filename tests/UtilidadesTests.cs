using System.Drawing;
using Xunit;

namespace ColorCarpetasDALTABEX.Tests
{
    public class UtilidadesTests
    {
        [Theory]
        [InlineData("#3A7FC0", true)]
        [InlineData(" 3a7fc0 ", true)]
        [InlineData("#3A7FC", false)]
        [InlineData("#3A7FC0F", false)]
        [InlineData("#GG7FC0", false)]
        [InlineData("", false)]
        [InlineData(null, false)]
        public void LeerHex(string hex, bool vale)
        {
            Color c;
            Assert.Equal(vale, Utilidades.LeerHex(hex, out c));
            if (vale) Assert.Equal(Color.FromArgb(58, 127, 192).ToArgb(), c.ToArgb());
            Assert.Equal(vale ? Color.FromArgb(58, 127, 192).ToArgb() : Color.Red.ToArgb(), Utilidades.Hex(hex, Color.Red).ToArgb());
        }

        [Fact]
        public void ContrasteYAsegurarContraste()
        {
            // 21 is the largest ratio, (1 + 0.05) / (0 + 0.05), and the order of the arguments
            // does not matter.
            Assert.Equal(21, Utilidades.Contraste(Color.Black, Color.White), 6);
            Assert.Equal(21, Utilidades.Contraste(Color.White, Color.Black), 6);
            // Half of 255 is 127.5 per channel, which comes out as 128 = 0x80.
            Assert.Equal("#808080", Utilidades.AHex(Utilidades.Mezclar(Color.Black, Color.White, 0.5f)));

            // A colour that already passes comes back as it is.
            Assert.Equal(Color.White.ToArgb(), Utilidades.AsegurarContraste(Color.White, 4.5, Color.Black).ToArgb());
            // On a dark background a dark colour is pushed toward white until it passes.
            Color claro = Utilidades.AsegurarContraste(Color.FromArgb(40, 40, 40), 4.5, Color.FromArgb(14, 14, 14));
            Assert.True(Utilidades.Contraste(claro, Color.FromArgb(14, 14, 14)) >= 4.5);
            Assert.True(claro.R > 40);
            // On a light background it is pushed toward black.
            Color oscuro = Utilidades.AsegurarContraste(Color.FromArgb(255, 200, 0), 4.5, Color.White);
            Assert.True(Utilidades.Contraste(oscuro, Color.White) >= 4.5);
            Assert.True(oscuro.R < 255);
        }
    }
}
