using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ColorCarpetasDALTABEX
{
    /// <summary>
    /// Punto de entrada. Hay un programa y varios modos, todos del mismo .exe:
    ///
    ///   (sin nada)      abrir la ventana de ajustes
    ///   /registrar      añadir el menú del botón derecho
    ///   /desregistrar   quitar el menú del botón derecho
    ///   /pintar C C     poner el color C a la carpeta C (lo llama el menú del botón derecho)
    ///   /quitar C       dejar la carpeta C como estaba
    ///   /icono-app A H  escribir en el archivo A el icono del programa, del color H
    /// </summary>
    internal static class Programa
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// Windows Forms needs a single-threaded apartment for the UI and for the shell calls made
        /// by the folder modes.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Some Windows versions lack this export, so a failed call is ignored and the process
            // keeps running unaware of DPI.
            try { SetProcessDPIAware(); } catch (Exception) { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Only the first argument is the mode. It is compared without regard to case, and a
            // missing or unknown mode opens the settings window.
            string accion = args.Length > 0 ? args[0].ToLowerInvariant() : "";

            try
            {
                switch (accion)
                {
                    case "/pintar":
                        if (args.Length < 3) return Error("Faltan datos para pintar la carpeta.");
                        Configuracion conf1 = Almacen.Cargar();
                        // The first argument after the mode is a color id from the saved
                        // configuration. A menu entry made for a color deleted since then gets no
                        // match.
                        ColorCarpeta color = conf1.Buscar(args[1]);
                        if (color == null)
                            return Error("Ese color ya no existe. Abre «Ajustes de colores…» y pulsa «Guardar» para rehacer el menú.");
                        Pintor.Pintar(args[2], color);
                        return 0;

                    case "/quitar":
                        if (args.Length < 2) return Error("Falta la carpeta.");
                        Pintor.Quitar(args[1]);
                        return 0;

                    case "/registrar":
                        Configuracion conf2 = Almacen.Cargar();
                        // The first registration writes the loaded defaults to disk, so that later
                        // /pintar calls find the same ids the menu was built with.
                        if (!File.Exists(Almacen.Archivo)) Almacen.Guardar(conf2);
                        MenuContextual.Registrar(conf2);
                        return 0;

                    case "/desregistrar":
                        MenuContextual.Desregistrar();
                        return 0;

                    case "/icono-app":
                        // This mode shows no message box when arguments are missing. It only
                        // returns 1, because it is meant to be called from scripts.
                        if (args.Length < 2) return 1;
                        Color tinta = Color.FromArgb(0xFF, 0xAA, 0x00);
                        // A hex value that does not parse falls back to the default color and does
                        // not fail.
                        if (args.Length > 2) tinta = Utilidades.Hex(args[2], tinta);
                        File.WriteAllBytes(args[1], GeneradorIconos.CrearIco(tinta));
                        return 0;
                }

                // The handler is attached only in window mode. The command-line modes end before
                // the message loop and rely on the outer catch.
                Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e)
                {
                    Error("Ha ocurrido un error inesperado:\n" + e.Exception.Message);
                };
                Application.Run(new VentanaAjustes());
                return 0;
            }
            catch (Exception ex)
            {
                return Error(ex.Message);
            }
        }

        /// <summary>
        /// Every error path shows a box and returns exit code 1.
        /// </summary>
        private static int Error(string texto)
        {
            MessageBox.Show(texto, "Color Carpetas DALTABEX", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return 1;
        }
    }
}
