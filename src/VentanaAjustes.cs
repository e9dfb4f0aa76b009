/*
 * Edits the stored list of folder colors and the program's own appearance in a single window. The
 * constructor loads the configuration and keeps its own list built from Copiar, so nothing is
 * stored until Guardar runs. Guardar reloads the stored configuration, puts the edited colors and
 * appearance into it, saves it and registers the context menu again. Appearance changes work
 * differently: they rebuild the Tema, repaint every control and are saved at once. All layout is
 * manual in Recolocar, which runs on resize and whenever a label's text changes. The cargando flag
 * stops change handlers from reacting while code fills the fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace ColorCarpetasDALTABEX
{
    /// <summary>Ventana de ajustes: lista de colores a la izquierda y, a la derecha, los datos del color elegido y la ayuda.</summary>
    public class VentanaAjustes : Form
    {
        /// <summary>
        /// Working list of colors. lista.Colores points to this same instance, so removing or
        /// reordering entries here is what the list shows after RellenarLista.
        /// </summary>
        private List<ColorCarpeta> colores;
        private AparienciaConfig apariencia;
        private Tema tema;
        /// <summary>
        /// Screen DPI divided by 96: 96 dpi gives 1, 144 dpi gives 1.5. It is passed to Tema.Desde
        /// every time the theme is rebuilt.
        /// </summary>
        private float escalaPantalla = 1f;
        /// <summary>
        /// sucio is true while color edits are unsaved. cargando is true while code writes into the
        /// fields, so the TextChanged and SelectedIndexChanged handlers return without acting.
        /// </summary>
        private bool sucio, cargando;
        /// <summary>
        /// Tells Recolocar whether to lay out and show the appearance panel under its header
        /// button.
        /// </summary>
        private bool aparienciaAbierta;

        public VentanaAjustes()
        {
            Configuracion actual = Almacen.Cargar();
            colores = new List<ColorCarpeta>();
            // The window edits Copiar results, not the entries of the loaded configuration.
            foreach (ColorCarpeta c in actual.Colores) colores.Add(c.Copiar());
            apariencia = actual.Apariencia.Copiar();

            // The scale is measured before the theme is built, because every size in the window
            // comes from tema.P.
            using (Graphics g = CreateGraphics()) escalaPantalla = g.DpiX / 96f;
            tema = Tema.Desde(apariencia, escalaPantalla);

            Text = "Color Carpetas DALTABEX";
            // Automatic scaling is off because sizes are already scaled through tema.P; WinForms
            // scaling on top would scale them twice.
            AutoScaleMode = AutoScaleMode.None;
            // With KeyPreview, Ctrl+S reaches OnKeyDown even when a text box has the focus.
            KeyPreview = true;
            StartPosition = FormStartPosition.CenterScreen;
            // If the icon cannot be extracted, the window keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
            DoubleBuffered = true;

            CrearControles();
            // This call must follow CrearControles because it touches every control. Passing true
            // also sets the initial window size.
            AplicarTema(true);
            // Selects the first color, or nothing when the list is empty; RellenarLista then
            // clears the edit panel.
            RellenarLista(colores.Count > 0 ? 0 : -1);
            // Starts the window in the saved state, which sets the Guardar button's text and
            // color.
            MarcarSucio(false);
            ActualizarEstadoMenu();
        }

        // ------------------------------------------------------------------
        // Controles
        // ------------------------------------------------------------------
        private Panel cabecera;
        private Label lblTitulo, lblVersion, lblEstado, lblPie;
        private Boton btnGuardar, btnAcerca;
        private Firma firma;
        private Panel pie;
        private LinkLabel lnkPie;
        private Grupo grpColores;
        private ListaColores lista;
        private Boton btnNuevo, btnBorrar, btnSubir, btnBajar;
        private Panel derecha;
        private Grupo grpEditar;
        private Label lblNombre, lblColor, lblPista;
        private TextBox txtNombre, txtHex;
        private MarcoCampo mcNombre, mcHex;
        private Boton btnMuestra, btnElegir;
        private PictureBox vista;
        private Grupo grpUso;
        private Label lblUso, lblMenu;
        private Boton btnReparar;
        private Boton cabApariencia;
        private Panel pnlApariencia;
        private Boton btnOscuro, btnClaro, btnAlto, btnRestaurar, btnMenos, btnMas;
        private static readonly string[] NombresAp = { "Fondo", "Paneles", "Texto", "Texto secundario", "Bordes", "Acento", "Campos" };
        private Label[] lblColoresAp;
        private Boton[] btnColoresAp;
        private Label lblFuente, lblTamano, lblTamanoValor;
        private static readonly string[] Fuentes = { "Segoe UI", "Verdana", "Arial", "Tahoma", "Calibri", "Trebuchet MS", "Georgia" };
        private ComboBox cmbFuente;
        private MarcoCampo mcFuente;

        /// <summary>
        /// Builds and wires every control without positions or colors. Recolocar sets the positions
        /// and AplicarTema sets the colors.
        /// </summary>
        private void CrearControles()
        {
            // Cabecera.
            cabecera = new Panel();
            lblTitulo = NuevaEtiqueta("Color Carpetas DALTABEX");
            lblVersion = NuevaEtiqueta("v" + Producto.Version);
            lblEstado = NuevaEtiqueta("");
            btnGuardar = NuevoBoton("Guardar", TipoBoton.Guardar);
            btnGuardar.Click += delegate(object o, EventArgs e) { Guardar(); };
            btnAcerca = NuevoBoton("Acerca de", TipoBoton.Normal);
            btnAcerca.Click += delegate(object o, EventArgs e) { MostrarAcercaDe(); };
            cabecera.Controls.AddRange(new Control[] { lblTitulo, lblVersion, lblEstado, btnAcerca, btnGuardar });
            firma = Firma.DelPrograma();
            pie = new Panel();
            lblPie = NuevaEtiqueta(firma != null ? firma.Titulo : "");
            lnkPie = new LinkLabel();
            lnkPie.AutoSize = true;
            lnkPie.UseMnemonic = false;
            lnkPie.LinkBehavior = LinkBehavior.AlwaysUnderline;
            // The link shows EnlaceTexto when it is not empty, otherwise the URL. Without a firma
            // link it shows "Contacto".
            lnkPie.Text = firma != null && firma.TieneEnlace() ? (firma.EnlaceTexto.Length > 0 ? firma.EnlaceTexto : firma.EnlaceUrl) : "Contacto";
            lnkPie.LinkClicked += delegate(object o, LinkLabelLinkClickedEventArgs e)
            {
                // With a firma link, clicking opens the URL; otherwise it falls back to the About
                // dialog.
                if (firma != null && firma.TieneEnlace()) Firma.Abrir(firma.EnlaceUrl);
                else MostrarAcercaDe();
            };
            // Hover swaps between the theme's text color and its accent color. AplicarTema
            // restores the accent color.
            lnkPie.MouseEnter += delegate(object o, EventArgs e) { lnkPie.LinkColor = tema.Texto; };
            lnkPie.MouseLeave += delegate(object o, EventArgs e) { lnkPie.LinkColor = tema.AcentoTexto; };
            pie.Controls.AddRange(new Control[] { lblPie, lnkPie });
            pie.Visible = (firma != null);
            Controls.Add(pie);
            Controls.Add(cabecera);

            // Columna izquierda: la lista de colores.
            grpColores = new Grupo();
            grpColores.Titulo = "Colores del menú";
            lista = new ListaColores();
            // Both objects share the list, so the control reads the same entries the window edits.
            lista.Colores = colores;
            lista.SelectedIndexChanged += delegate(object o, EventArgs e) { CargarSeleccion(); };
            btnNuevo = NuevoBoton("+ Nuevo", TipoBoton.Principal);
            btnBorrar = NuevoBoton("Borrar", TipoBoton.Normal);
            btnSubir = NuevoBoton("▲", TipoBoton.Normal);
            btnBajar = NuevoBoton("▼", TipoBoton.Normal);
            btnNuevo.Click += delegate(object o, EventArgs e) { NuevoColor(); };
            btnBorrar.Click += delegate(object o, EventArgs e) { BorrarColor(); };
            // -1 moves the selected color up one place and 1 moves it down.
            btnSubir.Click += delegate(object o, EventArgs e) { Mover(-1); };
            btnBajar.Click += delegate(object o, EventArgs e) { Mover(1); };
            grpColores.Controls.AddRange(new Control[] { lista, btnNuevo, btnBorrar, btnSubir, btnBajar });
            Controls.Add(grpColores);

            // Columna derecha.
            derecha = new Panel();
            derecha.AutoScroll = true;
            Controls.Add(derecha);

            grpEditar = new Grupo();
            grpEditar.Titulo = "Color seleccionado";
            lblNombre = NuevaEtiqueta("Nombre");
            lblColor = NuevaEtiqueta("Color");
            lblPista = NuevaEtiqueta("Las carpetas ya pintadas guardan su color: si lo cambias aquí, vuelve a pintarlas.");
            txtNombre = NuevoTexto();
            txtHex = NuevoTexto();
            // Seven characters fit exactly the "#RRGGBB" form.
            txtHex.MaxLength = 7;
            mcNombre = new MarcoCampo(txtNombre);
            mcHex = new MarcoCampo(txtHex);
            btnMuestra = NuevoBoton("", TipoBoton.Muestra);
            btnElegir = NuevoBoton("Elegir…", TipoBoton.Normal);
            vista = new PictureBox();
            vista.SizeMode = PictureBoxSizeMode.CenterImage;
            txtNombre.TextChanged += delegate(object o, EventArgs e) { CambioNombre(); };
            txtHex.TextChanged += delegate(object o, EventArgs e) { CambioHex(); };
            btnMuestra.Click += delegate(object o, EventArgs e) { ElegirColor(); };
            btnElegir.Click += delegate(object o, EventArgs e) { ElegirColor(); };
            grpEditar.Controls.AddRange(new Control[] { lblNombre, lblColor, lblPista, mcNombre, mcHex, btnMuestra, btnElegir, vista });
            derecha.Controls.Add(grpEditar);

            // «Cómo se usa» y el estado del menú del clic derecho.
            grpUso = new Grupo();
            grpUso.Titulo = "Cómo se usa";
            // The contact sentence is added only when Firma.DelPrograma returns a value.
            lblUso = NuevaEtiqueta("Clic derecho en una o varias carpetas → «Mostrar más opciones» (o Mayús + clic derecho) → «Color Carpetas DALTABEX» → elige el color. Para dejarla como estaba: «Quitar color»." + (Firma.DelPrograma() != null ? "\n¿Dudas? En «Acerca de» tienes cómo contactar con el autor." : ""));
            lblMenu = NuevaEtiqueta("");
            btnReparar = NuevoBoton("Rehacer el menú", TipoBoton.Normal);
            btnReparar.Click += delegate(object o, EventArgs e) { RehacerMenu(); };
            grpUso.Controls.AddRange(new Control[] { lblUso, lblMenu, btnReparar });
            derecha.Controls.Add(grpUso);

            // Apariencia: un desplegable con los temas y los colores.
            cabApariencia = NuevoBoton("Apariencia del programa", TipoBoton.Seccion);
            // Each click toggles the section between open and closed.
            cabApariencia.Click += delegate(object o, EventArgs e) { AbrirApariencia(!aparienciaAbierta); };
            derecha.Controls.Add(cabApariencia);
            pnlApariencia = new Panel();
            pnlApariencia.Visible = false;
            btnOscuro = NuevoBoton("Oscuro", TipoBoton.Normal);
            btnClaro = NuevoBoton("Claro", TipoBoton.Normal);
            btnAlto = NuevoBoton("Alto contraste", TipoBoton.Normal);
            // Presets pass true so the current font and size carry over into the preset.
            btnOscuro.Click += delegate(object o, EventArgs e) { CambiarApariencia(AparienciaConfig.Oscuro(), true); };
            btnClaro.Click += delegate(object o, EventArgs e) { CambiarApariencia(AparienciaConfig.Claro(), true); };
            btnAlto.Click += delegate(object o, EventArgs e) { CambiarApariencia(AparienciaConfig.AltoContraste(), true); };
            pnlApariencia.Controls.AddRange(new Control[] { btnOscuro, btnClaro, btnAlto });
            lblColoresAp = new Label[NombresAp.Length];
            btnColoresAp = new Boton[NombresAp.Length];
            for (int i = 0; i < NombresAp.Length; i++)
            {
                // The loop variable is copied per iteration. An anonymous method capturing i would
                // see its final value, NombresAp.Length, in every handler.
                int idx = i;
                lblColoresAp[i] = NuevaEtiqueta(NombresAp[i]);
                btnColoresAp[i] = NuevoBoton("", TipoBoton.Muestra);
                btnColoresAp[i].Click += delegate(object o, EventArgs e) { ElegirColorAp(idx); };
                pnlApariencia.Controls.Add(lblColoresAp[i]);
                pnlApariencia.Controls.Add(btnColoresAp[i]);
            }

            // Letra y tamaño. Solo se ofrecen las tipografías instaladas.
            lblFuente = NuevaEtiqueta("Letra");
            cmbFuente = new ComboBox();
            cmbFuente.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbFuente.FlatStyle = FlatStyle.Flat;
            // Only names from Fuentes that match an installed family are offered, compared
            // case-insensitively. The combo can therefore hold fewer than seven entries, or none.
            using (InstalledFontCollection instaladas = new InstalledFontCollection())
            {
                HashSet<string> familias = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (FontFamily f in instaladas.Families) familias.Add(f.Name);
                foreach (string extra in Fuentes) if (familias.Contains(extra)) cmbFuente.Items.Add(extra);
            }
            cmbFuente.SelectedIndexChanged += delegate(object o, EventArgs e)
            {
                // AplicarTema sets SelectedItem under cargando. Without this check, that would
                // call CambiarApariencia, which calls AplicarTema again.
                if (cargando || cmbFuente.SelectedItem == null) return;
                AparienciaConfig n = apariencia.Copiar();
                n.Fuente = (string)cmbFuente.SelectedItem;
                // false keeps the font that was just chosen instead of overwriting it with the
                // current one.
                CambiarApariencia(n, false);
            };
            mcFuente = new MarcoCampo(cmbFuente);
            lblTamano = NuevaEtiqueta("Tamaño");
            btnMenos = NuevoBoton("−", TipoBoton.Normal);
            btnMas = NuevoBoton("+", TipoBoton.Normal);
            lblTamanoValor = NuevaEtiqueta("");
            lblTamanoValor.TextAlign = ContentAlignment.MiddleCenter;
            lblTamanoValor.AutoSize = false;
            // Buttons step the size in 10 percent increments. CambiarTamano keeps the result
            // within 90 to 150.
            btnMenos.Click += delegate(object o, EventArgs e) { CambiarTamano(-10); };
            btnMas.Click += delegate(object o, EventArgs e) { CambiarTamano(10); };
            btnRestaurar = NuevoBoton("Restaurar", TipoBoton.Normal);
            // Restaurar applies the dark preset. It passes true, so the user's font and size stay.
            btnRestaurar.Click += delegate(object o, EventArgs e) { CambiarApariencia(AparienciaConfig.Oscuro(), true); };
            pnlApariencia.Controls.AddRange(new Control[] { lblFuente, mcFuente, lblTamano, btnMenos, lblTamanoValor, btnMas, btnRestaurar });
            derecha.Controls.Add(pnlApariencia);
        }

        // ------------------------------------------------------------------
        private static Label NuevaEtiqueta(string texto)
        {
            // With UseMnemonic off, an ampersand in the text is shown as written instead of
            // marking an access key.
            return new Label { Text = texto, AutoSize = true, UseMnemonic = false };
        }

        private static Boton NuevoBoton(string texto, TipoBoton tipo)
        {
            return new Boton { Text = texto, Tipo = tipo };
        }

        private static TextBox NuevoTexto()
        {
            // The box has no border of its own; each text box is placed inside a MarcoCampo.
            return new TextBox { BorderStyle = BorderStyle.None };
        }

        /// <summary>Aplica el tema y, en la primera vez, coloca la ventana en su tamaño inicial.</summary>
        private void AplicarTema(bool primeraVez)
        {
            // Layout is suspended so the many property changes below do not trigger a layout pass
            // each.
            SuspendLayout();
            Font = tema.Fuente;
            BackColor = tema.Fondo;
            ForeColor = tema.Texto;
            cabecera.BackColor = tema.Paneles;
            derecha.BackColor = tema.Fondo;
            pnlApariencia.BackColor = tema.FondoDesplegado;
            // The generic recursive pass runs first. The specific fonts and colors set after it
            // override it for individual labels, so this order matters.
            PintarRecursivo(this);
            lblTitulo.Font = tema.FuenteTitulo;
            lblTitulo.ForeColor = tema.AcentoTexto;
            lblVersion.ForeColor = tema.TextoSecundario;
            lblEstado.ForeColor = tema.TextoSecundario;
            lblPista.ForeColor = tema.TextoSecundario;
            lblPista.Font = tema.FuentePequena;
            lblMenu.Font = tema.FuenteNegrita;
            pie.BackColor = tema.Paneles;
            lblPie.ForeColor = tema.TextoSecundario;
            lnkPie.LinkColor = tema.AcentoTexto;
            lnkPie.ActiveLinkColor = tema.Texto;
            // Row height is 40 design pixels scaled by the theme.
            lista.ItemHeight = tema.P(40);
            lblTamanoValor.Text = apariencia.Tamano + " %";
            cargando = true;
            cmbFuente.SelectedItem = apariencia.Fuente;
            cargando = false;
            for (int i = 0; i < NombresAp.Length; i++)
                btnColoresAp[i].Muestra = Utilidades.Hex(LeerAp(i), Color.Black);
            MinimumSize = new Size(tema.P(760), tema.P(540));
            if (primeraVez)
            {
                // The window is sized on the screen under the cursor. It is 900 by 640 scaled, but
                // never larger than that screen's working area.
                Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
                Size = new Size(Math.Min(tema.P(900), area.Width), Math.Min(tema.P(640), area.Height));
            }
            ResumeLayout();
            // Runs after ResumeLayout so the title bar matches the new theme's dark or light flag.
            BarraTituloOscura();
            ActualizarVista();
            // Font changes alter label sizes, so everything is positioned again after the theme is
            // applied.
            Recolocar();
            Invalidate(true);
        }

        /// <summary>
        /// Walks the control tree depth-first. The first type test that matches decides a control's
        /// colors, and the recursion still enters every control, including groups and panels.
        /// </summary>
        private void PintarRecursivo(Control padre)
        {
            foreach (Control c in padre.Controls)
            {
                if (c is Boton) { ((Boton)c).Tema = tema; c.Font = tema.Fuente; }
                else if (c is MarcoCampo) ((MarcoCampo)c).Tema = tema;
                else if (c is Grupo) { ((Grupo)c).Tema = tema; c.BackColor = tema.Fondo; }
                else if (c is ListaColores) { ((ListaColores)c).Tema = tema; c.BackColor = tema.Campos; c.ForeColor = tema.Texto; c.Font = tema.Fuente; }
                else if (c is TextBox || c is ComboBox) { c.BackColor = tema.Campos; c.ForeColor = tema.Texto; c.Font = tema.Fuente; }
                else if (c is Label) { c.ForeColor = tema.Texto; c.BackColor = Color.Transparent; c.Font = tema.Fuente; }
                else if (c is PictureBox) c.BackColor = Color.Transparent;
                PintarRecursivo(c);
            }
        }

        private void BarraTituloOscura()
        {
            // The call needs a window handle. OnHandleCreated repeats it for a theme applied
            // before the handle exists.
            if (IsHandleCreated && tema != null) Utilidades.BarraTituloOscura(Handle, tema.Oscuro);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            BarraTituloOscura();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Resize can fire before CrearControles has run, while cabecera is still null.
            if (cabecera != null) Recolocar();
        }

        /// <summary>Coloca todos los controles en función del tamaño de la ventana.</summary>
        private void Recolocar()
        {
            // A minimized window has no usable client size, so layout is skipped.
            if (tema == null || WindowState == FormWindowState.Minimized) return;
            // p turns design pixels into scaled pixels, for example p(16) is 24 at scale 1.5.
            Func<float, int> p = delegate(float v) { return tema.P(v); };
            int cw = ClientSize.Width, ch = ClientSize.Height;
            int margen = p(16), sep = p(8), alto = p(34), altoTira = p(56);

            // Cabecera: título, la ayuda, el estado y el botón de guardar.
            cabecera.SetBounds(0, 0, cw, altoTira);
            lblTitulo.Location = new Point(margen, (altoTira - lblTitulo.Height) / 2);
            lblVersion.Location = new Point(lblTitulo.Right + p(6), lblTitulo.Bottom - lblVersion.Height - p(3));
            // Guardar sits at the right edge and Acerca de to its left. The status label is
            // right-aligned to Acerca de, so longer messages grow to the left.
            btnGuardar.SetBounds(cw - margen - p(140), (altoTira - alto) / 2, p(140), alto);
            btnAcerca.SetBounds(btnGuardar.Left - sep - p(110), (altoTira - alto) / 2, p(110), alto);
            lblEstado.Location = new Point(btnAcerca.Left - p(12) - lblEstado.Width, (altoTira - lblEstado.Height) / 2);

            // La firma del autor del programa, en la franja inferior si el programa la trae.
            int altoPie = 0;
            if (firma != null)
            {
                altoPie = p(32);
                pie.SetBounds(0, ch - altoPie, cw, altoPie);
                lblPie.Location = new Point(margen, (altoPie - lblPie.Height) / 2);
                // The link follows the footer title, or starts at the margin when the title is
                // empty.
                int xEnlace = lblPie.Text.Length > 0 ? lblPie.Right + p(14) : margen;
                lnkPie.Location = new Point(xEnlace, (altoPie - lnkPie.Height) / 2);
                // The footer height is removed from the client height so both columns end above
                // the footer.
                ch -= altoPie;
            }

            int arriba = altoTira + p(14);
            // The left column takes 38% of the width but at least 290 scaled pixels. At scale 1
            // and width 900 that is 342.
            int izqW = Math.Max(p(290), (int)(cw * 0.38));

            // Columna izquierda: la lista de colores.
            grpColores.SetBounds(margen, arriba, izqW, ch - arriba - margen);
            int gw = grpColores.Width, gh = grpColores.Height;
            int pad = p(12);
            // The button row sits at the bottom of the group, and the list fills from y 28 down to
            // one gap above that row.
            int filaBotones = gh - pad - alto;
            lista.SetBounds(pad, p(28), gw - 2 * pad, filaBotones - sep - p(28));
            btnNuevo.SetBounds(pad, filaBotones, p(100), alto);
            btnBorrar.SetBounds(btnNuevo.Right + sep, filaBotones, p(86), alto);
            // The down button is placed against the right edge, and the up button to its left.
            btnBajar.SetBounds(gw - pad - p(40), filaBotones, p(40), alto);
            btnSubir.SetBounds(btnBajar.Left - sep - p(40), filaBotones, p(40), alto);

            // Columna derecha.
            int der = margen + izqW + p(16);
            derecha.SetBounds(der, arriba, cw - der - margen, ch - arriba - margen);
            // Room for a vertical scrollbar is always kept, so content width stays the same
            // whether or not the bar appears.
            int ancho = derecha.Width - SystemInformation.VerticalScrollBarWidth - p(4);
            // AutoScrollPosition.Y is zero or negative. Starting the stack at it keeps the groups
            // in their scrolled place: scrolled 100 pixels, grpEditar goes to y -100.
            int scroll = derecha.AutoScrollPosition.Y;

            int panelTam = p(132), etiquetaW = p(84);
            // Color seleccionado.
            lblNombre.Location = new Point(pad, p(34) + (alto - lblNombre.Height) / 2);
            // The name field leaves room for the preview square on the right, but is never
            // narrower than 120 scaled pixels.
            mcNombre.SetBounds(etiquetaW, p(34), Math.Max(p(120), ancho - pad - etiquetaW - panelTam - p(16)), alto);
            lblColor.Location = new Point(pad, p(34) + alto + sep + (alto - lblColor.Height) / 2);
            int filaColor = p(34) + alto + sep;
            btnMuestra.SetBounds(etiquetaW, filaColor, p(40), alto);
            mcHex.SetBounds(btnMuestra.Right + sep, filaColor, p(96), alto);
            btnElegir.SetBounds(mcHex.Right + sep, filaColor, p(90), alto);
            // The hint wraps to the width left of the preview, with at least 160 scaled pixels.
            lblPista.MaximumSize = new Size(Math.Max(p(160), ancho - pad - panelTam - p(16) - pad), 0);
            lblPista.Location = new Point(pad, filaColor + alto + p(12));
            vista.SetBounds(ancho - pad - panelTam, p(28), panelTam, panelTam);
            // The group ends below whichever is lower, the preview or the wrapped hint.
            int altoEdit = Math.Max(vista.Bottom, lblPista.Bottom) + pad;
            grpEditar.SetBounds(0, scroll, ancho, altoEdit);
            // scroll is the running y where the next section in the right column starts.
            scroll += altoEdit + p(14);

            // Cómo se usa.
            lblUso.MaximumSize = new Size(ancho - 2 * pad, 0);
            lblUso.Location = new Point(pad, p(30));
            int filaMenu = lblUso.Bottom + p(12);
            btnReparar.SetBounds(ancho - pad - p(150), filaMenu, p(150), alto);
            // The menu state text wraps within the space left of the rebuild button.
            lblMenu.MaximumSize = new Size(Math.Max(p(120), btnReparar.Left - pad - sep), 0);
            lblMenu.Location = new Point(pad, filaMenu + (alto - lblMenu.Height) / 2);
            int altoUso = Math.Max(btnReparar.Bottom, lblMenu.Bottom) + pad;
            grpUso.SetBounds(0, scroll, ancho, altoUso);
            scroll += altoUso + p(14);

            // Apariencia: cabecera del desplegable y, debajo, sus controles.
            cabApariencia.SetBounds(0, scroll, ancho, p(38));
            scroll += cabApariencia.Height;
            if (aparienciaAbierta)
            {
                int y = p(12);
                int iw = ancho - 2 * pad;
                // Three preset buttons share the inner width. The third takes the remainder so no
                // rounding pixels are lost: with iw 500 and sep 8, the widths are 161, 161 and
                // 162.
                int ancho3 = (iw - 2 * sep) / 3;
                btnOscuro.SetBounds(pad, y, ancho3, alto);
                btnClaro.SetBounds(btnOscuro.Right + sep, y, ancho3, alto);
                btnAlto.SetBounds(btnClaro.Right + sep, y, iw - 2 * ancho3 - 2 * sep, alto);
                y += alto + p(14);
                // Color swatches go in three columns when the inner width reaches 480 scaled
                // pixels, otherwise in two.
                int columnas = iw >= p(480) ? 3 : 2;
                int colAncho = (iw - (columnas - 1) * p(14)) / columnas;
                for (int i = 0; i < NombresAp.Length; i++)
                {
                    int col = i % columnas;
                    int fila = i / columnas;
                    int x = pad + col * (colAncho + p(14));
                    int yf = y + fila * (alto + sep);
                    // Within its column, each swatch is right-aligned and its label left-aligned.
                    btnColoresAp[i].SetBounds(x + colAncho - p(48), yf, p(48), alto);
                    lblColoresAp[i].Location = new Point(x, yf + (alto - lblColoresAp[i].Height) / 2);
                }
                // The row count is rounded up: seven colors need 3 rows in three columns and 4
                // rows in two.
                y += ((NombresAp.Length + columnas - 1) / columnas) * (alto + sep) + p(6);
                lblFuente.Location = new Point(pad, y + (alto - lblFuente.Height) / 2);
                mcFuente.SetBounds(pad + p(70), y, p(190), alto);
                lblTamano.Location = new Point(mcFuente.Right + p(20), y + (alto - lblTamano.Height) / 2);
                btnMenos.SetBounds(lblTamano.Right + sep, y, p(36), alto);
                lblTamanoValor.SetBounds(btnMenos.Right, y, p(64), alto);
                btnMas.SetBounds(lblTamanoValor.Right, y, p(36), alto);
                y += alto + p(14);
                btnRestaurar.SetBounds(pad, y, p(120), alto);
                y += alto + p(14);
                pnlApariencia.SetBounds(0, scroll, ancho, y);
                scroll += y;
            }
            // Visibility is set even when closed, so that collapsing the section hides the panel.
            pnlApariencia.Visible = aparienciaAbierta;
            cabApariencia.Abierta = aparienciaAbierta;
            cabApariencia.Invalidate();
        }

        // ------------------------------------------------------------------
        // La lista de colores.
        // ------------------------------------------------------------------
        private void RellenarLista(int seleccion)
        {
            lista.BeginUpdate();
            lista.Items.Clear();
            // Items hold only each color's Id.
            foreach (ColorCarpeta c in colores) lista.Items.Add(c.Id);
            lista.EndUpdate();
            // The index is kept within range and becomes -1 when the list is empty.
            if (seleccion >= colores.Count) seleccion = colores.Count - 1;
            lista.SelectedIndex = seleccion;
            // With no selection, the edit panel is cleared directly instead of waiting for a
            // selection change event.
            if (seleccion < 0) CargarSeleccion();
        }

        /// <summary>
        /// Returns null when nothing is selected or when the index falls outside colores.
        /// </summary>
        private ColorCarpeta Seleccionado
        {
            get
            {
                int i = lista.SelectedIndex;
                return (i >= 0 && i < colores.Count) ? colores[i] : null;
            }
        }

        /// <summary>Muestra en el panel de edición lo del color elegido.</summary>
        private void CargarSeleccion()
        {
            ColorCarpeta c = Seleccionado;
            // Under cargando, filling the boxes does not write back into the color or mark the
            // window as changed.
            cargando = true;
            txtNombre.Text = c != null ? c.Nombre : "";
            txtHex.Text = c != null ? c.Hex : "";
            cargando = false;
            txtNombre.Enabled = txtHex.Enabled = (c != null);
            btnMuestra.Disponible = btnElegir.Disponible = btnBorrar.Disponible = (c != null);
            // Up is available only below the first row, down only above the last.
            btnSubir.Disponible = lista.SelectedIndex > 0;
            btnBajar.Disponible = (c != null && lista.SelectedIndex < colores.Count - 1);
            // The field now holds the stored value, so any earlier parse error is cleared.
            mcHex.Error = false;
            ActualizarVista();
        }

        private void ActualizarVista()
        {
            ColorCarpeta c = Seleccionado;
            // The new image is set first and the old one disposed afterwards, so the PictureBox
            // never holds a disposed image.
            Image anterior = vista.Image;
            vista.Image = c != null ? GeneradorIconos.Dibujar(c.ComoColor(), tema.P(128)) : null;
            if (anterior != null) anterior.Dispose();
            // With no selection, the swatch gets Color.Empty.
            btnMuestra.Muestra = (c != null) ? c.ComoColor() : Color.Empty;
            btnMuestra.Invalidate();
        }

        // ------------------------------------------------------------------
        // Edición.
        // ------------------------------------------------------------------
        private void CambioNombre()
        {
            if (cargando || Seleccionado == null) return;
            Seleccionado.Nombre = txtNombre.Text;
            lista.Invalidate();
            MarcarSucio(true);
        }

        private void CambioHex()
        {
            if (cargando || Seleccionado == null) return;
            Color c;
            // Valid input is stored in the form AHex returns. Invalid input leaves the stored Hex
            // unchanged and flags the field, which Guardar checks before saving.
            if (Utilidades.LeerHex(txtHex.Text, out c))
            {
                Seleccionado.Hex = Utilidades.AHex(c);
                mcHex.Error = false;
                lista.Invalidate();
                ActualizarVista();
                MarcarSucio(true);
            }
            else
            {
                mcHex.Error = true;
                MarcarSucio(true);
            }
        }

        private void ElegirColor()
        {
            ColorCarpeta c = Seleccionado;
            if (c == null) return;
            using (ColorDialog dlg = new ColorDialog())
            {
                dlg.FullOpen = true;
                dlg.Color = c.ComoColor();
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Writing to the hex box sends the picked color through CambioHex, the same path
                // as typing it.
                txtHex.Text = Utilidades.AHex(dlg.Color);
            }
        }

        private void NuevoColor()
        {
            // A new entry gets a fresh Id, a default name and color, and is appended and selected.
            colores.Add(new ColorCarpeta(Utilidades.NuevoId(), "Color nuevo", "#FFAA00"));
            RellenarLista(colores.Count - 1);
            MarcarSucio(true);
            txtNombre.Focus();
            txtNombre.SelectAll();
        }

        private void BorrarColor()
        {
            ColorCarpeta c = Seleccionado;
            if (c == null) return;
            if (MessageBox.Show(this, "¿Borrar el color «" + c.Nombre + "» del menú?\n\nLas carpetas ya pintadas con él lo conservan.",
                "Color Carpetas DALTABEX", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            int i = lista.SelectedIndex;
            colores.RemoveAt(i);
            // The same index is selected again, which is the next color, or the previous one when
            // the last was deleted. With three colors, deleting index 2 selects min(2, 1) = 1.
            RellenarLista(Math.Min(i, colores.Count - 1));
            MarcarSucio(true);
        }

        private void Mover(int direccion)
        {
            int i = lista.SelectedIndex, j = i + direccion;
            // Nothing moves when there is no selection or the move would leave the list.
            if (i < 0 || j < 0 || j >= colores.Count) return;
            ColorCarpeta aux = colores[i]; colores[i] = colores[j]; colores[j] = aux;
            RellenarLista(j);
            MarcarSucio(true);
        }

        private void MarcarSucio(bool valor)
        {
            sucio = valor;
            // The Guardar button turns red with "Guardar" while there are changes, and green with
            // a check mark once saved.
            btnGuardar.Relleno = valor ? Color.FromArgb(198, 40, 40) : Color.FromArgb(46, 125, 50);
            btnGuardar.Text = valor ? "Guardar" : "Guardado ✓";
            btnGuardar.Invalidate();
        }

        // ------------------------------------------------------------------
        // Guardar, rehacer el menú, ayuda.
        // ------------------------------------------------------------------
        private bool Guardar()
        {
            // Saving is refused while the hex field holds text that did not parse.
            if (mcHex.Error)
            {
                MessageBox.Show(this, "El código del color no es válido. Escríbelo como #RRGGBB (por ejemplo #FFAA00) o pulsa «Elegir…».",
                    "Color Carpetas DALTABEX", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtHex.Focus();
                return false;
            }
            for (int i = 0; i < colores.Count; i++)
            {
                // Names are trimmed in place, with null treated as empty. The first empty name
                // selects its row and stops the save.
                colores[i].Nombre = (colores[i].Nombre ?? "").Trim();
                if (colores[i].Nombre.Length == 0)
                {
                    lista.SelectedIndex = i;
                    MessageBox.Show(this, "Hay un color sin nombre. Escríbele uno antes de guardar.", "Color Carpetas DALTABEX", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtNombre.Focus();
                    return false;
                }
            }
            try
            {
                Configuracion actual = Almacen.Cargar();   // Para no perder el resto de la configuración.
                // Only the colors and the appearance are replaced; every other part of the loaded
                // configuration is saved as it was loaded.
                actual.Colores = new List<ColorCarpeta>();
                foreach (ColorCarpeta c in colores) actual.Colores.Add(c.Copiar());
                actual.Apariencia = apariencia.Copiar();
                Almacen.Guardar(actual);
                // The context menu is rebuilt from the configuration just saved. Any exception in
                // loading, saving or registering is shown and leaves the window marked as changed.
                MenuContextual.Registrar(actual);
                MarcarSucio(false);
                Estado("Guardado. Menú del clic derecho actualizado.");
                ActualizarEstadoMenu();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "No se ha podido guardar:\n" + ex.Message, "Color Carpetas DALTABEX", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private void RehacerMenu()
        {
            try
            {
                // Rebuilds the menu from the stored configuration, not from unsaved edits in the
                // window.
                MenuContextual.Registrar(Almacen.Cargar());
                Estado("Menú del clic derecho rehecho.");
            }
            catch (Exception ex) { Estado("No se pudo rehacer el menú: " + ex.Message); }
            ActualizarEstadoMenu();
        }

        private void ActualizarEstadoMenu()
        {
            bool activo = MenuContextual.EstaRegistrado();
            lblMenu.Text = activo ? "Menú del clic derecho: activo ✓" : "Menú del clic derecho: NO activo";
            // The label's text length changes how it wraps, so the layout is redone.
            Recolocar();
        }

        private void MostrarAcercaDe()
        {
            using (AcercaDe dlg = new AcercaDe(firma, tema)) dlg.ShowDialog(this);
        }

        private void Estado(string texto)
        {
            lblEstado.Text = texto;
            // The status label is right-aligned by its width, so it must be positioned again after
            // its text changes.
            Recolocar();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // SuppressKeyPress keeps the keystroke from also reaching the focused text box.
            if (e.Control && e.KeyCode == Keys.S) { Guardar(); e.SuppressKeyPress = true; }
            base.OnKeyDown(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (sucio)
            {
                DialogResult r = MessageBox.Show(this, "Hay cambios sin guardar. ¿Guardarlos antes de salir?",
                    "Color Carpetas DALTABEX", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                // Closing is cancelled on Cancel, or on Yes when the save fails. No closes without
                // saving.
                if (r == DialogResult.Cancel || (r == DialogResult.Yes && !Guardar())) e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        // ------------------------------------------------------------------
        // Apariencia desde la aplicación.
        // ------------------------------------------------------------------
        /// <summary>Despliega o pliega la sección de apariencia; al desplegarla, baja hasta ella.</summary>
        private void AbrirApariencia(bool abrir)
        {
            aparienciaAbierta = abrir;
            Recolocar();
            if (abrir)
            {
                // The getter returns a negative offset and the setter takes a positive one. With
                // the header at Top 200 and the view scrolled 50, y becomes 250.
                int y = cabApariencia.Top - derecha.AutoScrollPosition.Y;
                derecha.AutoScrollPosition = new Point(0, y);
                // Children were laid out against the old scroll position, so they are placed again
                // for the new one.
                Recolocar();
            }
        }

        /// <summary>Cambia la apariencia, reconstruye el tema y se guarda al instante.</summary>
        private void CambiarApariencia(AparienciaConfig nueva, bool conservarTamano)
        {
            // Presets take the current font and size. Direct edits pass false and keep what the
            // new object holds.
            if (conservarTamano && nueva != null) { nueva.Fuente = apariencia.Fuente; nueva.Tamano = apariencia.Tamano; }
            nueva.Normalizar();
            apariencia = nueva;
            // The theme is rebuilt with the screen scale measured in the constructor.
            tema = Tema.Desde(apariencia, escalaPantalla);
            // Se reconstruye la ventana entera: al ampliarse, los controles pueden cambiar de lugar.
            AplicarTema(false);
            // If the section is open, it is scrolled back into view, since the sizes above it may
            // have changed.
            if (aparienciaAbierta) AbrirApariencia(true);
            // Appearance is saved apart from Guardar and does not mark the window as changed. A
            // failure shows only in the status label.
            try { Almacen.GuardarApariencia(apariencia); }
            catch (Exception ex) { Estado("No se pudo guardar la apariencia: " + ex.Message); }
        }

        private void CambiarTamano(int cambio)
        {
            AparienciaConfig n = apariencia.Copiar();
            // The size is clamped to 90 to 150. At 150, pressing plus gives 160, clamped back to
            // 150, so nothing is rebuilt.
            n.Tamano = Math.Max(90, Math.Min(150, n.Tamano + cambio));
            if (n.Tamano != apariencia.Tamano) CambiarApariencia(n, false);
        }

        private void ElegirColorAp(int indice)
        {
            using (ColorDialog dlg = new ColorDialog())
            {
                dlg.FullOpen = true;
                dlg.Color = Utilidades.Hex(LeerAp(indice), Color.Black);
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The chosen color is set on a copy, which then goes through CambiarApariencia
                // like any other change.
                AparienciaConfig n = apariencia.Copiar();
                PonerAp(n, indice, Utilidades.AHex(dlg.Color));
                CambiarApariencia(n, false);
            }
        }

        private string LeerAp(int i)
        {
            // The indexes follow the order of NombresAp. The default case covers index 6, Campos.
            switch (i)
            {
                case 0: return apariencia.Fondo;
                case 1: return apariencia.Paneles;
                case 2: return apariencia.Texto;
                case 3: return apariencia.TextoSecundario;
                case 4: return apariencia.Bordes;
                case 5: return apariencia.Acento;
                default: return apariencia.Campos;
            }
        }

        private static void PonerAp(AparienciaConfig a, int i, string hex)
        {
            // Uses the same index mapping as LeerAp, so a swatch reads and writes the same
            // appearance field.
            switch (i)
            {
                case 0: a.Fondo = hex; break;
                case 1: a.Paneles = hex; break;
                case 2: a.Texto = hex; break;
                case 3: a.TextoSecundario = hex; break;
                case 4: a.Bordes = hex; break;
                case 5: a.Acento = hex; break;
                default: a.Campos = hex; break;
            }
        }
    }
}
