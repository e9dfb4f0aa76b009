/*
 * Parses an ini file into an ordered list of sections, each holding its raw lines, edits keys in
 * place and writes the file back. Leer builds the document and remembers the detected encoding and
 * the file attributes, and Guardar reuses both when it writes. The key methods find sections
 * through Buscar and keys through Indice, and both comparisons ignore case. Lines are kept as
 * read, so comments and unknown entries survive a read-and-save cycle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ColorCarpetasDALTABEX
{
    /// <summary>
    /// Lector y escritor sencillo de archivos .ini que conserva el orden de las secciones
    /// y las líneas que no toca.
    /// El documento son varias secciones, cada una con sus líneas: lo que hay antes de la
    /// primera cabecera se guarda en una sección inicial sin nombre.
    /// </summary>
    public class IniSimple
    {
        private class Seccion
        {
            public string Nombre;                       // null es la sección inicial, antes de la primera cabecera
            /// <summary>
            /// Lines are stored untrimmed, with blanks and comments included; the header line
            /// itself is not stored.
            /// </summary>
            public List<string> Lineas = new List<string>();
        }

        /// <summary>
        /// Leer puts the nameless initial section first, even when the file does not exist.
        /// </summary>
        private readonly List<Seccion> secciones = new List<Seccion>();
        /// <summary>
        /// Null until a file is read, in which case Guardar falls back to UTF-16.
        /// </summary>
        private Encoding codificacion;
        /// <summary>
        /// Null for a file that did not exist, which makes Guardar mark the new file Hidden and
        /// System.
        /// </summary>
        private FileAttributes? atributosOriginales;

        public static IniSimple Leer(string ruta)
        {
            IniSimple ini = new IniSimple();
            Seccion s = new Seccion();
            ini.secciones.Add(s);

            if (!File.Exists(ruta)) return ini;

            string texto;
            // With BOM detection on, a file that has a byte order mark is read in that encoding,
            // and one without is read in the system default code page. CurrentEncoding is taken
            // after ReadToEnd because detection happens on the first read.
            using (StreamReader r = new StreamReader(ruta, Encoding.Default, true))
            {
                texto = r.ReadToEnd();
                ini.codificacion = r.CurrentEncoding;
            }
            ini.atributosOriginales = File.GetAttributes(ruta);

            // A file ending in CRLF yields a final empty line here; Guardar drops trailing blanks,
            // so repeated saves do not add lines.
            foreach (string linea in texto.Replace("\r\n", "\n").Split('\n'))
            {
                string limpia = linea.Trim();
                if (limpia.StartsWith("[") && limpia.EndsWith("]"))
                {
                    s = new Seccion();
                    // A header "[ .ShellClassInfo ]" becomes the section ".ShellClassInfo", and
                    // "[]" makes a section with an empty name.
                    s.Nombre = limpia.Substring(1, limpia.Length - 2).Trim();
                    ini.secciones.Add(s);
                }
                else s.Lineas.Add(linea);
            }
            return ini;
        }

        public void Guardar(string ruta)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Seccion s in secciones)
            {
                // Trailing blank lines are trimmed on a copy, so the sections in memory keep them.
                List<string> lineas = new List<string>(s.Lineas);
                while (lineas.Count > 0 && lineas[lineas.Count - 1].Trim().Length == 0) lineas.RemoveAt(lineas.Count - 1);
                // An initial section with nothing but blanks writes nothing, so a file that starts
                // with a header gains no empty first line.
                if (s.Nombre == null && lineas.Count == 0) continue;
                if (s.Nombre != null) sb.Append("[").Append(s.Nombre).Append("]\r\n");
                foreach (string l in lineas) sb.Append(l).Append("\r\n");
            }
            // Clearing the attributes first lets WriteAllText replace a hidden or system file;
            // every line is written with CRLF.
            if (File.Exists(ruta)) File.SetAttributes(ruta, FileAttributes.Normal);
            File.WriteAllText(ruta, sb.ToString(), codificacion ?? Encoding.Unicode);
            // A file that was read from disk gets its original attributes back, and a new one
            // becomes Hidden and System.
            File.SetAttributes(ruta, atributosOriginales ?? (FileAttributes.Hidden | FileAttributes.System));
        }

        public bool TieneSeccion(string nombre)
        {
            return Buscar(nombre) != null;
        }

        /// <summary>
        /// Returns null when the section or the key is missing; otherwise it returns everything
        /// after the first '=', trimmed, so "IconResource = a.ico,0" gives "a.ico,0".
        /// </summary>
        public string Leer(string seccion, string clave)
        {
            Seccion s = Buscar(seccion);
            if (s == null) return null;
            int i = Indice(s, clave);
            if (i < 0) return null;
            string l = s.Lineas[i];
            return l.Substring(l.IndexOf('=') + 1).Trim();
        }

        public void Escribir(string seccion, string clave, string valor)
        {
            Seccion s = Buscar(seccion);
            // A missing section is appended after all the others, with its header written exactly
            // as given.
            if (s == null)
            {
                s = new Seccion();
                s.Nombre = seccion;
                secciones.Add(s);
            }
            string linea = clave + "=" + valor;
            int i = Indice(s, clave);
            // Only the first matching line is replaced, and later duplicates stay.
            if (i >= 0) s.Lineas[i] = linea;
            else
            {
                // Antes de las líneas en blanco del final de la sección.
                int p = s.Lineas.Count;
                while (p > 0 && s.Lineas[p - 1].Trim().Length == 0) p--;
                s.Lineas.Insert(p, linea);
            }
        }

        /// <summary>
        /// Removes only the first matching line; a missing section or key does nothing.
        /// </summary>
        public void Borrar(string seccion, string clave)
        {
            Seccion s = Buscar(seccion);
            if (s == null) return;
            int i = Indice(s, clave);
            if (i >= 0) s.Lineas.RemoveAt(i);
        }

        /// <summary>
        /// Removes the first section with that name; the nameless initial section cannot be reached
        /// this way.
        /// </summary>
        public void BorrarSeccion(string nombre)
        {
            Seccion s = Buscar(nombre);
            if (s != null) secciones.Remove(s);
        }

        /// <summary>True si el documento no tiene ninguna línea clave=valor fuera de comentarios.</summary>
        public bool EstaVacio()
        {
            // Headers are not stored as lines, so a file holding only headers and comments counts
            // as empty.
            foreach (Seccion s in secciones)
                foreach (string l in s.Lineas)
                {
                    string t = l.Trim();
                    if (t.Length > 0 && !t.StartsWith(";") && t.Contains("=")) return false;
                }
            return true;
        }

        /// <summary>
        /// Sections with a null name are skipped, so no name finds the initial section; with
        /// duplicate headers, the first one wins.
        /// </summary>
        private Seccion Buscar(string nombre)
        {
            foreach (Seccion s in secciones)
                if (s.Nombre != null && string.Equals(s.Nombre, nombre, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        /// <summary>
        /// Lines whose '=' is the first character are skipped. The text before '=' is trimmed and
        /// compared ignoring case, so " iconresource =x" matches "IconResource".
        /// </summary>
        private static int Indice(Seccion s, string clave)
        {
            for (int i = 0; i < s.Lineas.Count; i++)
            {
                string l = s.Lineas[i];
                int igual = l.IndexOf('=');
                if (igual > 0 && string.Equals(l.Substring(0, igual).Trim(), clave, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }
    }
}
