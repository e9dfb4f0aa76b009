using System.Windows.Forms;
using Microsoft.Win32;

namespace ColorCarpetasDALTABEX
{
    /// <summary>
    /// El menú del botón derecho de las carpetas en el Explorador: un submenú con un
    /// elemento por color, «Quitar color» y «Ajustes de colores…». Todo va en el registro
    /// del usuario, así que no hace falta ser administrador.
    /// </summary>
    public static class MenuContextual
    {
        private const string Clave = @"Software\Classes\Directory\shell\ColorCarpetasDALTABEX";

        /// <summary>Escribir el menú con los colores de <paramref name="conf"/>, en su orden.</summary>
        public static void Registrar(Configuracion conf)
        {
            // What an earlier call wrote goes first, so a colour deleted since then leaves the menu.
            Desregistrar();
            string exe = Application.ExecutablePath;
            using (RegistryKey raiz = Registry.CurrentUser.CreateSubKey(Clave))
            {
                raiz.SetValue("MUIVerb", "Color Carpetas DALTABEX");
                raiz.SetValue("Icon", exe);
                // An empty SubCommands makes Explorer build the cascade from the shell subkey.
                raiz.SetValue("SubCommands", "");
                using (RegistryKey shell = raiz.CreateSubKey("shell"))
                {
                    // Explorer sorts the entries by key name, so a numeric prefix keeps the list order.
                    int n = 0;
                    foreach (ColorCarpeta c in conf.Colores)
                        Entrada(shell, n++, c.Nombre, "\"" + exe + "\" /pintar " + c.Id + " \"%1\"");
                    Entrada(shell, n++, "Quitar color", "\"" + exe + "\" /quitar \"%1\"");
                    Entrada(shell, n, "Ajustes de colores…", "\"" + exe + "\"");
                }
            }
        }

        /// <summary>Quitar el menú entero; no pasa nada si no estaba.</summary>
        public static void Desregistrar()
        {
            Registry.CurrentUser.DeleteSubKeyTree(Clave, false);
        }

        public static bool EstaRegistrado()
        {
            using (RegistryKey shell = Registry.CurrentUser.OpenSubKey(Clave + @"\shell"))
            {
                return shell != null && shell.SubKeyCount > 0;
            }
        }

        private static void Entrada(RegistryKey shell, int orden, string nombre, string comando)
        {
            using (RegistryKey entrada = shell.CreateSubKey(orden.ToString("D3")))
            {
                entrada.SetValue("MUIVerb", nombre);
                using (RegistryKey cmd = entrada.CreateSubKey("command")) cmd.SetValue("", comando);
            }
        }
    }
}
