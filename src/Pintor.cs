/*
 * Colors a folder by writing a generated icon file into it, pointing the IconResource entry in the
 * .ShellClassInfo section of its desktop.ini at that file, and marking the folder System; it can
 * also undo all of this. Pintar and Quitar each check and normalize the path with Comprobar, then
 * hold a per-folder named mutex from Turno while the worker method runs, so processes handling the
 * same folder wait for each other for up to 15 seconds. The program's own ini section stores the
 * icon the folder had before and whether the System attribute was added, and QuitarSinTurno reads
 * these back to restore the folder. After each change Explorer is notified, and icon files left by
 * other colors are deleted.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ColorCarpetasDALTABEX
{
    /// <summary>
    /// Pinta una carpeta: le deja un icono .ico del color dentro de la carpeta y lo
    /// apunta en su desktop.ini, guardando lo necesario para dejarla luego como estaba.
    /// </summary>
    public static class Pintor
    {
        /// <summary>
        /// Every icon file written here starts with this prefix, and both Quitar and
        /// BorrarIconosPropios find the files with the pattern prefix*.ico.
        /// </summary>
        private const string PrefijoIcono = ".color-carpetas-daltabex-";
        /// <summary>
        /// If this section is present in desktop.ini, the folder is treated as already colored.
        /// </summary>
        private const string SeccionPropia = "ColorCarpetasDALTABEX";
        private const string SeccionWindows = ".ShellClassInfo";

        private const uint FCSM_ICONFILE = 0x00000010;
        private const uint FCS_FORCEWRITE = 0x00000002;
        private const int SHCNE_ATTRIBUTES = 0x00000800;
        private const int SHCNE_UPDATEDIR = 0x00001000;
        private const int SHCNE_UPDATEITEM = 0x00002000;
        private const uint SHCNF_PATHW = 0x00000005;
        private const uint SHCNF_FLUSHNOWAIT = 0x00003000;

        /// <summary>
        /// The fields follow the shell structure one by one, so their order and types must stay as
        /// they are. CharSet.Unicode marshals the strings as UTF-16 pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFOLDERCUSTOMSETTINGS
        {
            public uint dwSize;
            public uint dwMask;
            public IntPtr pvid;
            public string pszWebViewTemplate;
            public uint cchWebViewTemplate;
            public string pszWebViewTemplateVersion;
            public string pszInfoTip;
            public uint cchInfoTip;
            public IntPtr pclsid;
            public uint dwFlags;
            public string pszIconFile;
            public uint cchIconFile;
            public int iIconIndex;
            public string pszLogo;
            public uint cchLogo;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetSetFolderCustomSettings(ref SHFOLDERCUSTOMSETTINGS ajustes, string carpeta, uint modo);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(int evento, uint opciones, string elemento1, IntPtr elemento2);

        /// <summary>Poner el color <paramref name="color"/> a la carpeta <paramref name="carpeta"/>.</summary>
        public static void Pintar(string carpeta, ColorCarpeta color)
        {
            // Comprobar runs before Turno, so the mutex name comes from the full, normalized path.
            carpeta = Comprobar(carpeta);
            using (Turno(carpeta))
            {
                PintarSinTurno(carpeta, color);
            }
        }

        private static void PintarSinTurno(string carpeta, ColorCarpeta color)
        {
            // Un icono por color.
            string icono = PrefijoIcono + color.Hex.TrimStart('#').ToLowerInvariant() + ".ico";
            // With a Hex of "#FFAA00", the file is ".color-carpetas-daltabex-ffaa00.ico", so
            // painting again in the same color rewrites the same file.
            string archivoIcono = Path.Combine(carpeta, icono);
            // An earlier icon of this color was left Hidden and System, so its attributes are
            // cleared before WriteAllBytes overwrites it.
            if (File.Exists(archivoIcono)) File.SetAttributes(archivoIcono, FileAttributes.Normal);
            File.WriteAllBytes(archivoIcono, GeneradorIconos.CrearIco(color.ComoColor()));
            File.SetAttributes(archivoIcono, FileAttributes.Hidden | FileAttributes.System);

            string iniPath = Path.Combine(carpeta, "desktop.ini");
            IniSimple ini = IniSimple.Leer(iniPath);
            // Read before any Escribir below, because those calls would create the section.
            bool yaEramosNosotros = ini.TieneSeccion(SeccionPropia);
            // Captured before the entry is overwritten with the new icon.
            string iconoAnterior = ini.Leer(SeccionWindows, "IconResource");
            // Read before this method sets System, so it reflects the folder as it was.
            bool eraDeSistema = (File.GetAttributes(carpeta) & FileAttributes.System) != 0;

            // Si la carpeta no estaba ya pintada se guarda el icono que tenía, para
            // devolvérselo cuando se quite el color, y si hubo que marcarla de sistema.
            ini.Escribir(SeccionWindows, "IconResource", icono + ",0");
            // When a folder is painted again, the values saved by the first paint are kept, so
            // IconoAnterior stays the icon from before any color rather than the previous color's
            // icon.
            if (!yaEramosNosotros)
            {
                if (iconoAnterior != null) ini.Escribir(SeccionPropia, "IconoAnterior", iconoAnterior);
                // "1" means this call is the one adding System, and QuitarSinTurno removes System
                // only in that case.
                ini.Escribir(SeccionPropia, "SistemaPuesto", eraDeSistema ? "0" : "1");
            }
            // Color and Hex are rewritten on every paint, unlike the two restore values.
            ini.Escribir(SeccionPropia, "Color", color.Id);
            ini.Escribir(SeccionPropia, "Hex", color.Hex);

            // Saved before the shell call, so desktop.ini already names the icon whatever that
            // call does.
            ini.Guardar(iniPath);
            // The ini attributes and the folder's ReadOnly flag are captured here and put back
            // right after PonerIconoConWindows, so any change that call makes to them does not
            // remain.
            FileAttributes atributosIni = File.GetAttributes(iniPath);
            bool eraSoloLectura = (File.GetAttributes(carpeta) & FileAttributes.ReadOnly) != 0;

            // El icono también se pasa por el API de Windows.
            PonerIconoConWindows(carpeta, icono);

            File.SetAttributes(iniPath, atributosIni);
            // System is always set on the folder, and ReadOnly is then cleared unless it was
            // present before the shell call.
            FileAttributes atributosCarpeta = File.GetAttributes(carpeta) | FileAttributes.System;
            if (!eraSoloLectura) atributosCarpeta &= ~FileAttributes.ReadOnly;
            File.SetAttributes(carpeta, atributosCarpeta);
            AvisarExplorador(carpeta);

            // Runs last and keeps the icon just written, deleting only those of earlier colors, so
            // the file desktop.ini names stays in place.
            BorrarIconosPropios(carpeta, icono);
        }

        /// <summary>Quitar el color de la carpeta y dejarla como estaba.</summary>
        public static bool Quitar(string carpeta)
        {
            carpeta = Comprobar(carpeta);
            using (Turno(carpeta))
            {
                return QuitarSinTurno(carpeta);
            }
        }

        /// <summary>
        /// Returns false without changing anything when there is neither the program's section nor
        /// one of its icon files; either one alone is enough to clean up and return true.
        /// </summary>
        private static bool QuitarSinTurno(string carpeta)
        {
            string iniPath = Path.Combine(carpeta, "desktop.ini");
            IniSimple ini = IniSimple.Leer(iniPath);
            bool habiaIconoNuestro = Directory.GetFiles(carpeta, PrefijoIcono + "*.ico").Length > 0;
            if (!ini.TieneSeccion(SeccionPropia) && !habiaIconoNuestro) return false;

            string iconoAnterior = ini.Leer(SeccionPropia, "IconoAnterior");
            // Any value other than "1", including a missing key, leaves the folder attributes
            // alone.
            bool sistemaPuesto = ini.Leer(SeccionPropia, "SistemaPuesto") == "1";

            // A saved previous icon is put back. Otherwise IconResource is removed only if it
            // still names one of this program's icons, so an entry pointing elsewhere is kept.
            if (iconoAnterior != null) ini.Escribir(SeccionWindows, "IconResource", iconoAnterior);
            else
            {
                string iconoActual = ini.Leer(SeccionWindows, "IconResource");
                if (iconoActual != null && iconoActual.StartsWith(PrefijoIcono, StringComparison.OrdinalIgnoreCase))
                    ini.Borrar(SeccionWindows, "IconResource");
            }
            // Removed before the emptiness check, so the program's own keys do not count.
            ini.BorrarSeccion(SeccionPropia);

            // When no key=value lines remain, desktop.ini is deleted instead of saved, with its
            // attributes reset to Normal first.
            if (ini.EstaVacio())
            {
                if (File.Exists(iniPath))
                {
                    File.SetAttributes(iniPath, FileAttributes.Normal);
                    File.Delete(iniPath);
                }
            }
            else ini.Guardar(iniPath);

            if (sistemaPuesto)
            {
                FileAttributes a = File.GetAttributes(carpeta);
                File.SetAttributes(carpeta, a & ~FileAttributes.System);
            }

            AvisarExplorador(carpeta);
            // A null excepto deletes every icon file of this program, including the one that was
            // just unlinked.
            BorrarIconosPropios(carpeta, null);
            return true;
        }

        /// <summary>Esperar el turno de esta carpeta, compartido entre procesos.</summary>
        private static IDisposable Turno(string carpeta)
        {
            // The name is the SHA-1 hex of the lower-cased path without trailing backslashes, so
            // "C:\Fotos\" and "c:\fotos" share one lock, and the name is always 40 hex characters
            // whatever the path length. The Local\ prefix limits the mutex to the current session.
            string nombre;
            using (SHA1 sha = SHA1.Create())
            {
                string clave = carpeta.TrimEnd('\\').ToLowerInvariant();
                nombre = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(clave))).Replace("-", "");
            }
            Mutex turno = new Mutex(false, "Local\\ColorCarpetasDALTABEX_" + nombre);
            // Waits at most 15 seconds. AbandonedMutexException means the previous holder ended
            // without releasing the mutex; the mutex then belongs to this thread, so the work goes
            // on.
            try { turno.WaitOne(TimeSpan.FromSeconds(15)); }
            catch (AbandonedMutexException) { }
            return new SoltarTurno(turno);
        }

        /// <summary>
        /// Returned by Turno; disposing it at the end of the using block releases and closes the
        /// mutex.
        /// </summary>
        private class SoltarTurno : IDisposable
        {
            private readonly Mutex m;
            public SoltarTurno(Mutex m) { this.m = m; }
            public void Dispose()
            {
                // ReleaseMutex throws when this thread does not own the mutex; the exception is
                // swallowed, so the handle is still disposed.
                try { m.ReleaseMutex(); } catch (Exception) { }
                m.Dispose();
            }
        }

        /// <summary>
        /// Returns the full path of an existing folder, or throws. Surrounding spaces and double
        /// quotes are stripped, and only the prefixes "X:\", "X:/" or "\\" are accepted: "C:" or
        /// "C:x" gets the whole-drive message, and a relative "Fotos" gets the invalid-path one.
        /// </summary>
        private static string Comprobar(string carpeta)
        {
            if (string.IsNullOrEmpty(carpeta)) throw new ArgumentException("No se ha indicado ninguna carpeta.");
            carpeta = carpeta.Trim().Trim('"').Trim();
            bool local = carpeta.Length >= 3 && carpeta[1] == ':' && (carpeta[2] == '\\' || carpeta[2] == '/');
            bool red = carpeta.StartsWith(@"\\");
            if (!local && !red)
            {
                if (carpeta.Length <= 3 && carpeta.Length >= 2 && carpeta[1] == ':')
                    throw new InvalidOperationException("No se puede poner color a una unidad entera (" + carpeta + "), solo a carpetas.");
                throw new ArgumentException("La ruta no es válida:\n" + carpeta);
            }
            string completa = Path.GetFullPath(carpeta);
            if (!Directory.Exists(completa)) throw new DirectoryNotFoundException("No existe la carpeta:\n" + completa);
            // A drive root such as "C:\" passes the prefix check and is rejected here; so is a UNC
            // share root, whose GetPathRoot is the share itself.
            string raiz = Path.GetPathRoot(completa);
            string sinBarra = completa.TrimEnd('\\');
            if (string.Equals(sinBarra, raiz.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("No se puede poner color a una unidad entera (" + raiz + "), solo a carpetas.");
            return completa;
        }

        /// <summary>
        /// Deletes this program's icon files in the folder, except the one named by excepto
        /// (matched by file name, ignoring case), resetting the Hidden and System attributes to
        /// Normal before each delete.
        /// </summary>
        private static void BorrarIconosPropios(string carpeta, string excepto)
        {
            foreach (string f in Directory.GetFiles(carpeta, PrefijoIcono + "*.ico"))
            {
                if (excepto != null && string.Equals(Path.GetFileName(f), excepto, StringComparison.OrdinalIgnoreCase)) continue;
                File.SetAttributes(f, FileAttributes.Normal);
                File.Delete(f);
            }
        }

        /// <summary>Dejarle el icono a la carpeta por la vía de Windows.</summary>
        private static void PonerIconoConWindows(string carpeta, string icono)
        {
            SHFOLDERCUSTOMSETTINGS ajustes = new SHFOLDERCUSTOMSETTINGS();
            ajustes.dwSize = (uint)Marshal.SizeOf(typeof(SHFOLDERCUSTOMSETTINGS));
            // The mask makes the call apply only the icon fields. The file name is relative to the
            // folder, as in IconResource.
            ajustes.dwMask = FCSM_ICONFILE;
            ajustes.pszIconFile = icono;
            ajustes.iIconIndex = 0;
            // Any exception from the call is swallowed, so painting does not depend on it;
            // desktop.ini already names the icon.
            try { SHGetSetFolderCustomSettings(ref ajustes, carpeta, FCS_FORCEWRITE); }
            catch (Exception) { }
        }

        private static void AvisarExplorador(string carpeta)
        {
            // Reports that the folder item and its attributes changed. SHCNF_PATHW passes the path
            // as a wide string, and the flush flag starts delivery without waiting for it to
            // finish.
            SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, carpeta, IntPtr.Zero);
            SHChangeNotify(SHCNE_ATTRIBUTES, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, carpeta, IntPtr.Zero);
            string padre = Path.GetDirectoryName(carpeta.TrimEnd('\\'));
            // The parent is refreshed too, because Explorer shows the folder icon in the parent's
            // listing. A trailing backslash is trimmed first, or the folder itself would count as it.
            if (!string.IsNullOrEmpty(padre))
                SHChangeNotify(SHCNE_UPDATEDIR, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, padre, IntPtr.Zero);
        }
    }
}
