using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace ColorCarpetasDALTABEX
{
    /// <summary>
    /// La firma del autor que lleva el programa: firma.json junto al .exe. Se muestra en
    /// «Acerca de» y en el pie de la ventana de ajustes.
    /// </summary>
    [DataContract]
    public class Firma
    {
        [DataMember(Name = "titulo", Order = 1)]       public string Titulo;
        [DataMember(Name = "texto", Order = 2)]        public string Texto;
        [DataMember(Name = "enlace_texto", Order = 3)] public string EnlaceTexto;
        [DataMember(Name = "enlace_url", Order = 4)]   public string EnlaceUrl;
        [DataMember(Name = "campos", Order = 5)]       public List<CampoFirma> Campos;

        /// <summary>La firma de firma.json, o null si no hay archivo o no se puede leer.</summary>
        public static Firma DelPrograma()
        {
            string archivo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firma.json");
            if (!File.Exists(archivo)) return null;
            try
            {
                Firma f;
                using (FileStream s = new FileStream(archivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Firma));
                    f = (Firma)ser.ReadObject(s);
                }
                if (f == null) return null;
                // Missing JSON members come back as null; the callers read lengths without checks.
                f.Titulo = f.Titulo ?? "";
                f.Texto = f.Texto ?? "";
                f.EnlaceTexto = f.EnlaceTexto ?? "";
                f.EnlaceUrl = f.EnlaceUrl ?? "";
                if (f.Campos == null) f.Campos = new List<CampoFirma>();
                f.Campos.RemoveAll(delegate(CampoFirma c) { return c == null; });
                foreach (CampoFirma c in f.Campos)
                {
                    c.Etiqueta = c.Etiqueta ?? "";
                    c.Valor = c.Valor ?? "";
                    c.Enlace = c.Enlace ?? "";
                }
                return f;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool EstaVacia()
        {
            foreach (CampoFirma c in Campos)
                if (c.Valor.Length > 0) return false;
            return Titulo.Length == 0 && Texto.Length == 0 && !TieneEnlace();
        }

        public bool TieneEnlace()
        {
            return EnlaceValido(EnlaceUrl);
        }

        /// <summary>Solo direcciones absolutas http, https o mailto.</summary>
        public static bool EnlaceValido(string url)
        {
            Uri uri;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto;
        }

        /// <summary>Abrir el enlace con el programa del sistema; uno que no es válido no se abre.</summary>
        public static void Abrir(string url)
        {
            if (EnlaceValido(url)) Process.Start(url);
        }
    }

    [DataContract]
    public class CampoFirma
    {
        [DataMember(Name = "etiqueta", Order = 1)] public string Etiqueta;
        [DataMember(Name = "valor", Order = 2)]    public string Valor;
        [DataMember(Name = "enlace", Order = 3)]   public string Enlace;
    }
}
