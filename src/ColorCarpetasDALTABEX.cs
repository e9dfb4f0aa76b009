/*
 * Stores a list of named folder colours and the window appearance in one JSON file, and draws the
 * themed WinForms controls that show them. Configuracion, ColorCarpeta and AparienciaConfig are
 * data contracts that Almacen reads, normalizes and writes back through a temporary file. Tema
 * turns an AparienciaConfig and a screen scale into resolved colours, fonts and the P
 * pixel-scaling helper. Boton, Grupo, ListaColores and MarcoCampo each draw from a Tema that must
 * be assigned first; without one they paint nothing. AcercaDe builds an about dialog from a Firma
 * with those same pieces.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace ColorCarpetasDALTABEX {
/// <summary>
/// About dialog that places every control by hand from top to bottom, moving a running y coordinate
/// past each control it adds, then sizes the window to fit the last one.
/// </summary>
public class AcercaDe : Form {

    /// <summary>
    /// Kept so OnHandleCreated and the link labels built after the constructor can reach the
    /// theme's colours.
    /// </summary>
    private readonly Tema tema;

    public AcercaDe(Firma firma, Tema tema) {
        this.tema = tema;
        Text = "Acerca de Color Carpetas DALTABEX";
        // Scaling is done by hand through tema.P, so the framework's own autoscaling is turned off
        // to avoid scaling twice.
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = tema.Fondo;
        ForeColor = tema.Texto;
        Font = tema.Fuente;
        // Lets the form see Escape in OnKeyDown even while a child control has focus.
        KeyPreview = true;

        Func<float, int> P = tema.P;
        // At Escala 1 this gives a 460 px wide window, 24 px margins and 412 px of usable width;
        // at Escala 1.5 the same values become 690, 36 and 618.
        int ancho = P(460), margen = P(24), util = ancho - 2 * margen, y = margen;

        PictureBox pb = new PictureBox();
        pb.Image = GeneradorIconos.Dibujar(Color.FromArgb(255, 170, 0), P(64));
        pb.SetBounds(margen, y, P(64), P(64));
        Controls.Add(pb);

        // The title and version sit in a column P(80) to the right of the 64 px icon, so their
        // width is cut by that offset.
        Label titulo = Etiqueta("Color Carpetas DALTABEX", tema.FuenteTitulo, tema.AcentoTexto, util - P(80));
        titulo.Location = new Point(margen + P(80), y + P(6));
        Controls.Add(titulo);

        Label version = Etiqueta("Versión " + Producto.Version, tema.Fuente, tema.TextoSecundario, util - P(80));
        version.Location = new Point(margen + P(80), titulo.Bottom + P(4));
        Controls.Add(version);

        // Whichever is taller, the icon or the two text lines, decides where the body starts.
        y = Math.Max(pb.Bottom, version.Bottom) + P(20);

        // A null signature and an empty one both give the same single grey line.
        if (firma == null || firma.EstaVacia()) {
            Label vacia = Etiqueta("Sin firma del autor.", tema.Fuente, tema.TextoSecundario, util);
            vacia.Location = new Point(margen, y);
            Controls.Add(vacia);
            y = vacia.Bottom + P(20);
        } else {
            // A one-pixel panel in the Marco colour serves as a separator line.
            Panel linea = new Panel();
            linea.BackColor = tema.Marco;
            linea.SetBounds(margen, y, util, 1);
            Controls.Add(linea);
            y += P(16);

            // Title and body are each optional; an empty one adds no label and no spacing.
            if (firma.Titulo.Length > 0) {
                Label t = Etiqueta(firma.Titulo, tema.FuenteNegrita, tema.Texto, util);
                t.Location = new Point(margen, y);
                Controls.Add(t);
                y = t.Bottom + P(8);
            }
            if (firma.Texto.Length > 0) {
                Label cuerpo = Etiqueta(firma.Texto, tema.Fuente, tema.Texto, util);
                cuerpo.Location = new Point(margen, y);
                Controls.Add(cuerpo);
                y = cuerpo.Bottom + P(12);
            }
            // Field names get a fixed P(110) column and values take the rest, so at Escala 1
            // values wrap at 412 - 110 = 302 px.
            int colEtiqueta = P(110);
            foreach (CampoFirma campo in firma.Campos) {
                // Fields with an empty value are skipped entirely, label included.
                if (campo.Valor.Length == 0) continue;
                Label etiqueta = Etiqueta(campo.Etiqueta, tema.Fuente, tema.TextoSecundario, colEtiqueta - P(8));
                etiqueta.Location = new Point(margen, y);
                Controls.Add(etiqueta);
                // A value becomes a clickable LinkLabel only when Firma.EnlaceValido accepts its
                // link; otherwise it is plain text.
                Control valor = Firma.EnlaceValido(campo.Enlace)
                                    ? (Control)Enlace(campo.Valor, campo.Enlace, util - colEtiqueta)
                                    : Etiqueta(campo.Valor, tema.Fuente, tema.Texto, util - colEtiqueta);
                valor.Location = new Point(margen + colEtiqueta, y);
                Controls.Add(valor);
                // The row advances by the taller of the two, since either the label or the value
                // may have wrapped onto several lines.
                y = Math.Max(etiqueta.Bottom, valor.Bottom) + P(8);
            }
            if (firma.TieneEnlace()) {
                y += P(8);
                Boton boton = new Boton();
                boton.Tema = tema;
                boton.Tipo = TipoBoton.Principal;
                boton.Font = tema.Fuente;
                boton.Text = firma.EnlaceTexto.Length > 0 ? firma.EnlaceTexto : firma.EnlaceUrl;
                // Measured in the bold font because Boton draws Principal buttons in
                // FuenteNegrita; the width is capped at the usable width.
                Size tam = TextRenderer.MeasureText(boton.Text, tema.FuenteNegrita);
                boton.SetBounds(margen, y, Math.Min(util, tam.Width + P(40)), P(36));
                // The URL is copied to a local so the click handler keeps the value read now.
                string url = firma.EnlaceUrl;
                boton.Click += delegate { Firma.Abrir(url); };
                Controls.Add(boton);
                y = boton.Bottom + P(8);
            }
            y += P(12);
        }

        Boton cerrar = new Boton();
        cerrar.Tema = tema;
        cerrar.Font = tema.Fuente;
        cerrar.Text = "Cerrar";
        // Right-aligned: at Escala 1 its left edge is 460 - 24 - 110 = 326.
        cerrar.SetBounds(ancho - margen - P(110), y, P(110), P(34));
        cerrar.Click += delegate { Close(); };
        Controls.Add(cerrar);

        // The height follows from the last control placed, so the dialog grows with the
        // signature's content.
        ClientSize = new Size(ancho, cerrar.Bottom + margen);
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        if (e.KeyCode == Keys.Escape) Close();
        base.OnKeyDown(e);
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        // Runs after base.OnHandleCreated so the window handle already exists when the title bar
        // is restyled.
        if (tema != null) Utilidades.BarraTituloOscura(Handle, tema.Oscuro);
    }

    /// <summary>
    /// With AutoSize and a MaximumSize of zero height the label wraps at anchoMaximo and grows
    /// downward as far as needed; UseMnemonic off shows '&amp;' literally.
    /// </summary>
    private static Label Etiqueta(string texto, Font fuente, Color color, int anchoMaximo) {
        return new Label { Text = texto, Font = fuente, ForeColor = color,
                           BackColor = Color.Transparent, UseMnemonic = false,
                           AutoSize = true, MaximumSize = new Size(anchoMaximo, 0) };
    }

    /// <summary>
    /// Link label whose colour swaps to the normal text colour on hover and back to the accent on
    /// leave; clicking opens the URL through Firma.Abrir.
    /// </summary>
    private LinkLabel Enlace(string texto, string url, int anchoMaximo) {
        LinkLabel enlace = new LinkLabel();
        enlace.Text = texto;
        enlace.Font = tema.Fuente;
        enlace.AutoSize = true;
        enlace.MaximumSize = new Size(anchoMaximo, 0);
        enlace.BackColor = Color.Transparent;
        enlace.UseMnemonic = false;
        enlace.LinkBehavior = LinkBehavior.AlwaysUnderline;
        enlace.LinkColor = tema.AcentoTexto;
        enlace.ActiveLinkColor = tema.Texto;
        enlace.MouseEnter += delegate { enlace.LinkColor = tema.Texto; };
        enlace.MouseLeave += delegate { enlace.LinkColor = tema.AcentoTexto; };
        enlace.LinkClicked += delegate { Firma.Abrir(url); };
        return enlace;
    }
}

// Modelos + almacén JSON de la configuración (un único archivo; escritura atómica).

[DataContract]
public class ColorCarpeta {
    /// <summary>
    /// The DataMember names are the JSON keys, and Order fixes their order in the written file.
    /// </summary>
    [DataMember(Name = "id", Order = 1)]     public string Id;
    [DataMember(Name = "nombre", Order = 2)] public string Nombre;
    [DataMember(Name = "color", Order = 3)]  public string Hex;

    public ColorCarpeta(string id, string nombre, string hex) { Id = id; Nombre = nombre; Hex = hex; }

    /// <summary>
    /// An unreadable hex falls back to the same amber used by the "ambar" default entry, so a bad
    /// entry still draws.
    /// </summary>
    public Color ComoColor() {
        Color c;
        return Utilidades.LeerHex(Hex, out c) ? c : Color.FromArgb(0xFF, 0xAA, 0x00);
    }

    /// <summary>
    /// All three fields are strings, so the copy is independent of the original.
    /// </summary>
    public ColorCarpeta Copiar() { return new ColorCarpeta(Id, Nombre, Hex); }
}

/// <summary>
/// Appearance settings as hex colour strings plus a font family and an interface size in percent.
/// </summary>
[DataContract]
public class AparienciaConfig {
    [DataMember(Name = "fondo", Order = 1)]           public string Fondo;
    [DataMember(Name = "paneles", Order = 2)]         public string Paneles;
    [DataMember(Name = "texto", Order = 3)]           public string Texto;
    [DataMember(Name = "texto_secundario", Order = 4)] public string TextoSecundario;
    [DataMember(Name = "bordes", Order = 5)]          public string Bordes;
    [DataMember(Name = "acento", Order = 6)]          public string Acento;
    [DataMember(Name = "campos", Order = 7)]          public string Campos;
    [DataMember(Name = "fuente", Order = 8)]          public string Fuente;
    /// <summary>
    /// Interface size in percent; 100 is normal, and Normalizar keeps it within 90–150.
    /// </summary>
    [DataMember(Name = "tamano", Order = 9)]          public int Tamano;

    /// <summary>
    /// The three presets differ only in colours; Crear gives each the same font and size 100.
    /// </summary>
    public static AparienciaConfig Oscuro() {
        return Crear("#0e0e0e", "#161616", "#e8e8e8", "#9a9a9a", "#2e2e2e", "#ffaa00", "#1e1e1e");
    }
    public static AparienciaConfig Claro() {
        return Crear("#ffffff", "#f3f3f3", "#555555", "#666666", "#d6d6d6", "#ffaa00", "#ffffff");
    }
    public static AparienciaConfig AltoContraste() {
        return Crear("#000000", "#000000", "#ffffff", "#e0e0e0", "#ffffff", "#ffd000", "#000000");
    }

    private static AparienciaConfig Crear(string fondo, string paneles, string texto, string texto2,
                                         string bordes, string acento, string campos) {
        AparienciaConfig a = new AparienciaConfig();
        a.Fondo = fondo; a.Paneles = paneles; a.Texto = texto; a.TextoSecundario = texto2;
        a.Bordes = bordes; a.Acento = acento; a.Campos = campos;
        a.Fuente = "Segoe UI"; a.Tamano = 100;
        return a;
    }

    /// <summary>
    /// A shallow clone is enough because every field is a string or an int.
    /// </summary>
    public AparienciaConfig Copiar() { return (AparienciaConfig)MemberwiseClone(); }

    // Normaliza lo cargado: los hex incorrectos vuelven al preset oscuro.
    public void Normalizar() {
        // Each invalid field is replaced on its own, so a file with one bad colour keeps the rest
        // of its custom values.
        AparienciaConfig por = Oscuro();
        Color tmp;
        if (!Utilidades.LeerHex(Fondo, out tmp))         Fondo = por.Fondo;
        if (!Utilidades.LeerHex(Paneles, out tmp))       Paneles = por.Paneles;
        if (!Utilidades.LeerHex(Texto, out tmp))         Texto = por.Texto;
        if (!Utilidades.LeerHex(TextoSecundario, out tmp)) TextoSecundario = por.TextoSecundario;
        if (!Utilidades.LeerHex(Bordes, out tmp))        Bordes = por.Bordes;
        if (!Utilidades.LeerHex(Acento, out tmp))        Acento = por.Acento;
        if (!Utilidades.LeerHex(Campos, out tmp))        Campos = por.Campos;
        if (string.IsNullOrEmpty(Fuente))                Fuente = por.Fuente;
        // Out-of-range sizes reset to 100 rather than being clamped: 80 becomes 100, while 150
        // stays 150.
        if (Tamano < 90 || Tamano > 150)                 Tamano = 100;
    }
}

/// <summary>
/// Root object of the JSON file: a format number, the colour list and the appearance block.
/// </summary>
[DataContract]
public class Configuracion {
    /// <summary>
    /// Written into every loaded or saved configuration by Normalizar and Almacen.Guardar.
    /// </summary>
    public const int FormatoActual = 1;

    [DataMember(Name = "version_formato", Order = 1)] public int VersionFormato;
    [DataMember(Name = "colores", Order = 2)]         public List<ColorCarpeta> Colores;
    [DataMember(Name = "apariencia", Order = 3)]      public AparienciaConfig Apariencia;

    /// <summary>
    /// Eight built-in colours and the dark preset; used on first run and whenever the file cannot
    /// be read.
    /// </summary>
    public static Configuracion PorDefecto() {
        Configuracion c = new Configuracion();
        c.VersionFormato = FormatoActual;
        c.Colores = new List<ColorCarpeta>();
        c.Colores.Add(new ColorCarpeta("rojo", "Rojo", "#E53935"));
        c.Colores.Add(new ColorCarpeta("naranja", "Naranja", "#FB8C00"));
        c.Colores.Add(new ColorCarpeta("ambar", "Ámbar DALTABEX", "#FFAA00"));
        c.Colores.Add(new ColorCarpeta("verde", "Verde", "#43A047"));
        c.Colores.Add(new ColorCarpeta("celeste", "Celeste", "#29B6F6"));
        c.Colores.Add(new ColorCarpeta("azul", "Azul", "#1E88E5"));
        c.Colores.Add(new ColorCarpeta("violeta", "Violeta", "#8E24AA"));
        c.Colores.Add(new ColorCarpeta("gris", "Gris", "#757575"));
        c.Apariencia = AparienciaConfig.Oscuro();
        return c;
    }

    /// <summary>
    /// Case-insensitive match on Id that returns the first hit, so with duplicate ids later entries
    /// are never found; returns null when none matches. Colores must not be null.
    /// </summary>
    public ColorCarpeta Buscar(string id) {
        foreach (ColorCarpeta c in Colores) {
            if (string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase)) return c;
        }
        return null;
    }

    // Normaliza lo cargado antes de usarlo: lista sin entradas sin id ni hex y apariencia completa.
    public void Normalizar() {
        if (Colores == null) Colores = new List<ColorCarpeta>();
        Color tmpC;
        // Drops null entries, entries with no id and entries whose hex cannot be parsed;
        // duplicates are left in place.
        Colores.RemoveAll(delegate (ColorCarpeta c) {
            return c == null || string.IsNullOrEmpty(c.Id) || !Utilidades.LeerHex(c.Hex, out tmpC);
        });
        foreach (ColorCarpeta c in Colores) {
            // An entry with no name shows its id instead.
            if (string.IsNullOrEmpty(c.Nombre)) c.Nombre = c.Id;
        }
        if (Apariencia == null) Apariencia = AparienciaConfig.Oscuro();
        Apariencia.Normalizar();
        // The stored format number is overwritten, so the object always reports the current format
        // after loading.
        VersionFormato = FormatoActual;
    }
}

/// <summary>
/// Reads and writes the single configuration file under the user's roaming application data folder.
/// </summary>
public static class Almacen {
    public static string Carpeta {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                  "Color Carpetas DALTABEX"); }
    }
    public static string Archivo { get { return Path.Combine(Carpeta, "configuracion.json"); } }

    /// <summary>
    /// Never throws: a missing file, an unreadable file or a null result all end in a usable
    /// configuration.
    /// </summary>
    public static Configuracion Cargar() {
        // A missing file returns defaults without creating anything on disk; the file only appears
        // on the first Guardar.
        if (!File.Exists(Archivo)) return Configuracion.PorDefecto();
        try {
            Configuracion c;
            // FileShare.ReadWrite allows the open even if another handle still has the file open
            // for writing.
            using (FileStream f = new FileStream(Archivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Configuracion));
                c = (Configuracion)ser.ReadObject(f);
            }
            // Forces an empty deserialization result into the same recovery path as a parse error.
            if (c == null) throw new InvalidDataException("Archivo vacío");
            c.Normalizar();
            return c;
        } catch (Exception) {
            // Archivo ilegible: se conserva una copia y arrancamos con los defaults. Sin bloqueos.
            try { File.Copy(Archivo, Archivo + ".danado", true); } catch (Exception) { }
            return Configuracion.PorDefecto();
        }
    }

    /// <summary>
    /// Serializes into a .tmp file first and then swaps it in, so an interrupted write never leaves
    /// a half-written configuration in place. Sets the caller's VersionFormato as a side effect.
    /// </summary>
    public static void Guardar(Configuracion c) {
        Directory.CreateDirectory(Carpeta);
        c.VersionFormato = Configuracion.FormatoActual;
        // FileMode.Create truncates any .tmp left behind by an earlier run.
        string tmp = Archivo + ".tmp";
        using (FileStream f = new FileStream(tmp, FileMode.Create, FileAccess.Write)) {
            // UTF-8 without a byte order mark, indented with two spaces; the writer does not own
            // the stream, which the outer using closes.
            using (XmlDictionaryWriter w = JsonReaderWriterFactory.CreateJsonWriter(f, new UTF8Encoding(false), false, true, "  ")) {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Configuracion));
                ser.WriteObject(w, c);
                w.Flush();
            }
        }
        if (File.Exists(Archivo)) {
            // Replace needs the destination to exist, which is why the first save uses Move
            // instead; no backup file is kept.
            File.Replace(tmp, Archivo, null);              // reemplazo atómico
        } else {
            File.Move(tmp, Archivo);
        }
    }

    // Guarda solo la apariencia conservando el resto (colores) de la ultima carga.
    public static void GuardarApariencia(AparienciaConfig a) {
        // The colours come from the file on disk as Cargar returns them, not from any
        // configuration held in memory.
        Configuracion c = Cargar();
        // A copy is stored so later changes to the caller's object do not alter the saved one.
        c.Apariencia = a.Copiar();
        Guardar(c);
    }
}

// Tema de la ventana y dibujo propio de sus botones: los controles WinForms no tienen colores oscuros.

public class Tema {
    public Color Fondo;           // ventana
    public Color Paneles;         // hojas y listas
    public Color Texto;
    public Color TextoSecundario;
    public Color Bordes;
    public Color Acento;
    public Color Campos;
    public Color AcentoTexto;     // acento legible sobre Fondo y Paneles
    public Color TextoSobreAcento;
    public Color FondoDesplegado;
    public Color Marco;
    public bool Oscuro;
    public Font Fuente, FuenteNegrita, FuenteTitulo, FuentePequena;
    /// <summary>
    /// Multiplies every pixel size through P, so layouts follow both the monitor DPI and the user's
    /// size setting.
    /// </summary>
    public float Escala;          // DPI x tamaño de interfaz

    /// <summary>
    /// Missing or invalid hex values fall back to fixed colours here, separately from
    /// AparienciaConfig.Normalizar.
    /// </summary>
    public static Tema Desde(AparienciaConfig a, float escalaPantalla) {
        Tema t = new Tema();
        Color defecto = Color.Black;
        t.Fondo = Utilidades.Hex(a.Fondo, defecto);
        t.Paneles = Utilidades.Hex(a.Paneles, defecto);
        t.Campos = Utilidades.Hex(a.Campos, defecto);
        t.Bordes = Utilidades.Hex(a.Bordes, Color.Gray);
        t.Acento = Utilidades.Hex(a.Acento, Color.Orange);
        // Fondo, Paneles and Campos are resolved before the text colours because they are the
        // backgrounds passed in for the 4.5 contrast check.
        t.Texto = Utilidades.AsegurarContraste(Utilidades.Hex(a.Texto, Color.White), 4.5, t.Fondo, t.Paneles, t.Campos);
        t.TextoSecundario = Utilidades.AsegurarContraste(Utilidades.Hex(a.TextoSecundario, Color.Gray), 4.5, t.Fondo, t.Paneles, t.Campos);
        // Derived from the background, so a custom light background gets a light title bar and
        // light hover tints.
        t.Oscuro = Utilidades.EsOscuro(t.Fondo);
        // Expanded sections and selected rows get a faint accent tint, 9% on dark backgrounds and
        // 13% on light ones.
        t.FondoDesplegado = Utilidades.Mezclar(t.Fondo, t.Acento, t.Oscuro ? 0.09f : 0.13f);
        // Acento para pintar TEXTO: el original solo si cumple; si no, uno derivado.
        t.AcentoTexto = Utilidades.AsegurarContraste(t.Acento, 4.5, t.Fondo, t.Paneles, t.FondoDesplegado);
        // Text on accent-filled buttons is near-black when it reaches a contrast of 4.5 against
        // the accent, otherwise white.
        t.TextoSobreAcento = Utilidades.Contraste(Color.FromArgb(0x12, 0x12, 0x12), t.Acento) >= 4.5
                              ? Color.FromArgb(0x12, 0x12, 0x12) : Color.White;
        t.Marco = Utilidades.Mezclar(t.Fondo, t.Acento, 0.55f);
        // With a screen scale of 1.5 and Tamano 120, Escala is 1.8, so P(10) returns 18.
        t.Escala = escalaPantalla * a.Tamano / 100f;
        string familia = a.Fuente;
        try {
            // The FontFamily constructor throws for a family that is not installed; the probe is
            // disposed at once and only decides the fallback.
            using (FontFamily prueba = new FontFamily(familia)) { }
        } catch (Exception) {
            familia = "Segoe UI";
        }
        // Point size scales with Tamano only, since fonts already follow DPI on their own: Tamano
        // 120 gives 9.5 * 1.2 = 11.4 pt.
        float pt = 9.5f * a.Tamano / 100f;
        t.Fuente = new Font(familia, pt);
        t.FuenteNegrita = new Font(familia, pt, FontStyle.Bold);
        t.FuenteTitulo = new Font(familia, pt * 1.45f, FontStyle.Bold);
        t.FuentePequena = new Font(familia, pt * 0.9f);
        return t;
    }

    /// <summary>
    /// Rounds to the nearest pixel, so at Escala 1.25 P(6) is 7.5 rounded to 8.
    /// </summary>
    public int P(float px) { return (int)Math.Round(px * Escala); }
}

// Boton de dibujo propio: los botones nativos de Windows ignoran los colores que pide el tema oscuro.
public class Boton : Control {
    /// <summary>
    /// Must be set before the first paint; with no theme OnPaint draws nothing.
    /// </summary>
    public Tema Tema;
    public TipoBoton Tipo;
    public bool Abierta;          // sección en desplegado
    public Color Relleno = Color.Empty; // Guardar y muestras
    /// <summary>
    /// Swatch colour drawn inside Muestra buttons; Color.Empty means no swatch.
    /// </summary>
    public Color Muestra = Color.Empty;

    /// <summary>
    /// Hover and left-button-pressed flags that select the colours OnPaint uses.
    /// </summary>
    private bool encima, pulsado;

    public Boton() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
        TabStop = true;
    }

    private bool disponible = true;
    public bool Disponible {
        get { return disponible; }
        // An unavailable button still receives mouse and keyboard events but shows a "no" cursor,
        // is drawn greyed and never raises Click.
        set { disponible = value; Cursor = value ? Cursors.Hand : Cursors.No; Invalidate(); }
    }

    protected override void OnMouseEnter(EventArgs e) { encima = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving clears the pressed state too, so dragging off the button removes the darker fill.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { encima = false; pulsado = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) {
        if (e.Button == MouseButtons.Left) { pulsado = true; Invalidate(); }
        base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e) { pulsado = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    /// <summary>
    /// Both mouse clicks and keyboard activation pass through here, so one check blocks every way
    /// of clicking an unavailable button.
    /// </summary>
    protected override void OnClick(EventArgs e) { if (disponible) base.OnClick(e); } // nativo: deshabilitado no es accion

    protected override void OnKeyDown(KeyEventArgs e) {
        // Enter and Space route through OnClick, so they obey Disponible exactly like the mouse.
        if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { OnClick(EventArgs.Empty); e.Handled = true; }
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
        if (Tema == null) return;
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing with the parent's background makes the corners outside the rounded shape match
        // the surface behind the button.
        Color fondoPadre = Parent != null ? Parent.BackColor : Tema.Fondo;
        g.Clear(fondoPadre);

        Color relleno, borde, texto;
        float borde_px = 1f;
        // Each type picks fill, border and text colours for normal and hover states; Guardar takes
        // its fill from Relleno, which the caller sets.
        switch (Tipo) {
            case TipoBoton.Principal:
                relleno = encima ? Utilidades.Mezclar(Tema.Acento, Color.White, 0.30f) : Tema.Acento;
                borde = encima ? Tema.Texto : Tema.Acento;
                texto = Tema.TextoSobreAcento;
                break;
            case TipoBoton.Guardar:
                relleno = encima ? Utilidades.Mezclar(Relleno, Color.Black, 0.25f) : Relleno;
                borde = encima ? Tema.Texto : Relleno;
                texto = Color.White;
                borde_px = encima ? 2 : 1;
                break;
            case TipoBoton.Muestra:
                relleno = Tema.Campos;
                borde = encima ? Tema.AcentoTexto : Tema.Bordes;
                texto = Tema.Texto;
                borde_px = encima ? 2 : 1;
                break;
            case TipoBoton.Seccion:
                relleno = Abierta ? Tema.FondoDesplegado
                                  : encima ? Utilidades.Mezclar(Tema.Campos, Tema.Acento, 0.18f) : Tema.Campos;
                borde = encima ? Tema.Acento : (Abierta ? Tema.FondoDesplegado : Tema.Bordes);
                texto = (Abierta || encima) ? Tema.AcentoTexto : Tema.Texto;
                break;
            default:
                relleno = encima ? Utilidades.Mezclar(Tema.Campos, Tema.Acento, 0.22f) : Tema.Campos;
                borde = encima ? Tema.Acento : Tema.Bordes;
                texto = Tema.Texto;
                break;
        }

        // The unavailable look overrides every type's colours, with a darker mix on hover and
        // secondary text pushed to contrast 4.5 against the new fill.
        if (!disponible) { relleno = Utilidades.Mezclar(Tema.Campos, Tema.Bordes, encima ? 0.6f : 0.35f);
                           borde = Tema.Bordes;
                           texto = Utilidades.AsegurarContraste(Tema.TextoSecundario, 4.5, relleno);
                           borde_px = 1f; }
        // Pressing darkens whatever fill was chosen by 15%, and only while the button is
        // available.
        if (pulsado && disponible) relleno = Utilidades.Mezclar(relleno, Color.Black, 0.15f);

        // Half the stroke width is inset so the border stays inside the control: with a 2 px
        // border the shape starts at 1,1 and is Width - 2.5 wide.
        RectangleF rect = new RectangleF(borde_px / 2f, borde_px / 2f, Width - borde_px - 0.5f, Height - borde_px - 0.5f);
        float radio = Tema.P(6);
        using (GraphicsPath path = GeneradorIconos.Redondeado(rect, radio)) {
            using (SolidBrush b = new SolidBrush(relleno)) g.FillPath(b, path);
            using (Pen p = new Pen(borde, borde_px)) g.DrawPath(p, path);
        }

        if (Tipo == TipoBoton.Muestra && Muestra != Color.Empty) {
            // The swatch sits P(5) inside the button's border on every side, with a
            // half-transparent outline so light colours stay visible.
            RectangleF mr = RectangleF.Inflate(rect, -Tema.P(5), -Tema.P(5));
            using (GraphicsPath path = GeneradorIconos.Redondeado(mr, Tema.P(3)))
            using (SolidBrush b = new SolidBrush(Muestra))
            using (Pen p = new Pen(Color.FromArgb(120, Tema.Texto))) {
                g.FillPath(b, path); g.DrawPath(p, path);
            }
        }

        // Section headers draw left-aligned with an arrow showing open or closed, and when open
        // add an accent bar on the left and an accent line along the bottom.
        if (Tipo == TipoBoton.Seccion) {
            if (Abierta) {
                using (SolidBrush barra = new SolidBrush(Tema.Acento)) {
                    g.FillRectangle(barra, 0, 0, Tema.P(3), Height);
                    g.FillRectangle(barra, 0, Height - 1, Width, 1);
                }
            }
            string marca = Abierta ? "▾  " : "▸  ";
            Rectangle tr = new Rectangle(Tema.P(12), 0, Width - Tema.P(16), Height);
            TextRenderer.DrawText(g, marca + Text, Tema.FuenteNegrita, tr, texto,
                                  TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        } else if (!string.IsNullOrEmpty(Text)) {
            // Principal and Guardar text is bold, matching the width AcercaDe measures for its
            // button; other types use the control's own Font.
            Font f = (Tipo == TipoBoton.Principal || Tipo == TipoBoton.Guardar) ? Tema.FuenteNegrita : Font;
            TextRenderer.DrawText(g, Text, f, ClientRectangle, texto,
                                  TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // A dotted accent rectangle inset by P(3) marks keyboard focus, shown only when Windows
        // asks for focus cues.
        if (Focused && ShowFocusCues) {
            using (Pen p = new Pen(Tema.AcentoTexto, 1f) { DashStyle = DashStyle.Dot })
                g.DrawRectangle(p, Tema.P(3), Tema.P(3), Width - Tema.P(6) - 1, Height - Tema.P(6) - 1);
        }
    }
}

// Panel con título de dibujo propio: la caja de grupo nativa no toma los colores del tema.
public class Grupo : Control {
    public string Titulo;
    public Tema Tema;

    public Grupo() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e) {
        if (Tema == null) return;
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clears with its own BackColor, so the caller should set that to the surface behind the
        // group for the rounded corners to blend.
        g.Clear(BackColor);
        RectangleF rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        using (GraphicsPath path = GeneradorIconos.Redondeado(rect, Tema.P(8)))
        using (SolidBrush b = new SolidBrush(Tema.Paneles))
        using (Pen p = new Pen(Tema.Bordes)) {
            g.FillPath(b, path);
            g.DrawPath(p, path);
        }
        if (!string.IsNullOrEmpty(Titulo))
            TextRenderer.DrawText(g, Titulo, Tema.FuenteNegrita, new Point(Tema.P(12), Tema.P(8)), Tema.AcentoTexto);
    }
}

// Lista de colores de dibujo propio: cada fila con su muestra, el nombre y el código.
public class ListaColores : ListBox {
    public List<ColorCarpeta> Colores;
    public Tema Tema;

    public ListaColores() {
        // Fixed owner draw gives every row the same ItemHeight, which the swatch size below
        // depends on.
        DrawMode = DrawMode.OwnerDrawFixed;
        BorderStyle = BorderStyle.None;
        IntegralHeight = false;
    }

    protected override void OnDrawItem(DrawItemEventArgs e) {
        // The items are only the ids; what each row shows is read from Colores.
        if (Tema == null || Colores == null || e.Index < 0 || e.Index >= Colores.Count) return;
        ColorCarpeta c = Colores[e.Index];
        Graphics g = e.Graphics;
        Rectangle r = e.Bounds;
        bool elegido = (e.State & DrawItemState.Selected) != 0;
        // Selected rows use the accent-tinted background plus a P(3) accent bar on the left edge.
        using (SolidBrush fondo = new SolidBrush(elegido ? Tema.FondoDesplegado : Tema.Campos)) g.FillRectangle(fondo, r);
        if (elegido) {
            using (SolidBrush marca = new SolidBrush(Tema.Acento)) g.FillRectangle(marca, r.X, r.Y, Tema.P(3), r.Height);
        }
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The swatch is a square P(14) shorter than the row and centred in it: a 36 px row at
        // Escala 1 gives a 22 px square 7 px from the top.
        int lado = r.Height - Tema.P(14);
        RectangleF muestra = new RectangleF(r.X + Tema.P(12), r.Y + (r.Height - lado) / 2f, lado, lado);
        using (GraphicsPath path = GeneradorIconos.Redondeado(muestra, Tema.P(4)))
        using (SolidBrush b = new SolidBrush(c.ComoColor()))
        using (Pen p = new Pen(Color.FromArgb(120, Tema.Texto))) {
            g.FillPath(b, path);
            g.DrawPath(p, path);
        }
        int x = (int)muestra.Right + Tema.P(10);
        // The hex column is sized to its own text, and the name gets the remaining width, cut with
        // an ellipsis if too long.
        int anchoHex = TextRenderer.MeasureText(c.Hex, Tema.FuentePequena).Width + Tema.P(8);
        TextRenderer.DrawText(g, c.Nombre, Tema.Fuente, new Rectangle(x, r.Y, r.Right - x - anchoHex, r.Height), Tema.Texto,
                              TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, c.Hex, Tema.FuentePequena, new Rectangle(r.Right - anchoHex, r.Y, anchoHex - Tema.P(4), r.Height),
                              Tema.TextoSecundario, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
    }
}

// Marco redondeado de dibujo propio para un TextBox o ComboBox sin borde.
public class MarcoCampo : Control {
    public Tema Tema;

    private readonly Control campo;
    private bool error;

    public MarcoCampo(Control campo) {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        this.campo = campo;
        // The frame owns the field as a child; callers place and size the frame, and OnLayout
        // places the field inside it.
        Controls.Add(campo);
        // The child's focus changes repaint the frame, since the border colour depends on them.
        campo.GotFocus += delegate { Invalidate(); };
        campo.LostFocus += delegate { Invalidate(); };
    }

    // Red frame for the invalid #RRGGBB that CambioHex flags and Guardar refuses.
    public bool Error {
        get { return error; }
        // Repaints only on a real change, so setting the same value repeatedly costs nothing.
        set { if (error != value) { error = value; Invalidate(); } }
    }

    // Layout runs on every resize of the frame and whenever the field changes size, as with a
    // new font, so the field stays centred.
    protected override void OnLayout(LayoutEventArgs e) {
        base.OnLayout(e);
        // Falls back to 8 px when no theme is assigned yet, because layout can run before Tema is
        // set.
        int pad = Tema != null ? Tema.P(8) : 8;
        // The field keeps its own height and is centred vertically: a 34 px frame around a 23 px
        // field puts it at y = 5; the width never goes below zero.
        campo.SetBounds(pad, (Height - campo.Height) / 2, Math.Max(0, Width - 2 * pad), campo.Height);
    }

    protected override void OnPaint(PaintEventArgs e) {
        if (Tema == null) return;
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent != null ? Parent.BackColor : Tema.Fondo);
        // ContainsFocus also covers a focused inner part of the hosted control, not just the
        // control itself.
        bool foco = campo.ContainsFocus;
        // Error takes precedence over focus, so an invalid value stays red while being edited;
        // either state thickens the border to 2 px.
        Color borde = error ? Color.FromArgb(229, 57, 53) : foco ? Tema.AcentoTexto : Tema.Bordes;
        float borde_px = (error || foco) ? 2f : 1f;
        RectangleF rect = new RectangleF(borde_px / 2f, borde_px / 2f, Width - borde_px - 0.5f, Height - borde_px - 0.5f);
        using (GraphicsPath path = GeneradorIconos.Redondeado(rect, Tema.P(6)))
        using (SolidBrush b = new SolidBrush(Tema.Campos))
        using (Pen p = new Pen(borde, borde_px)) {
            g.FillPath(b, path);
            g.DrawPath(p, path);
        }
    }
}

} // namespace ColorCarpetasDALTABEX
