/*
 * A Windows Forms dialog collects a survey polygon either as legs or as points. Legs are an azimut
 * in degrees-minutes-seconds or decimal degrees, or a quadrant rumbo, each with a distance. Points
 * are CRTM05 north/east, decimal latitude/longitude or latitude/longitude in
 * degrees-minutes-seconds, and they can also be imported from an image. Each entry goes into the
 * grid and into a parallel list (Tramos for legs, PuntosOriginales and PuntosCoordenadas for
 * points), so grid row i matches list item i; adding, deleting and editing cells keep both in step
 * and refresh the area shown in lblArea. Switching the input format rebuilds the grid columns and
 * discards everything entered. Closing with at least one leg or point returns OK so the caller can
 * read the public lists, and a separate report computes linear and angular closure errors for the
 * legs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.Geometry;

using DotSpatial.Projections;     
using DotSpatial.Projections.ProjectedCategories; 

namespace ALNOTRO
{
    public class AzimuthForm : Form
    {
        /// <summary>
        /// Container for designer components; nothing in InitializeComponent assigns it, so it
        /// stays null and Dispose skips it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// One grid serves every mode; ActualizarColumnasTabla swaps its column set, and row i
        /// always refers to Tramos[i] or to PuntosCoordenadas[i]/PuntosOriginales[i], depending on
        /// the mode.
        /// </summary>
        private DataGridView dataGridViewTramos;
        private Label lblArea;
        private Label lblFormatoAzimut;
        private RadioButton rbGMS;
        private RadioButton rbDecimal;
        private RadioButton rbRumbo;
        private RadioButton rbCoordenadas;
        private Label lblTipoCoord;
        /// <summary>
        /// Item order set in InitializeComponent defines the indices used everywhere else: 0 is
        /// CRTM05 north/east, 1 is decimal latitude/longitude, 2 is latitude/longitude in
        /// degrees-minutes-seconds.
        /// </summary>
        private ComboBox cmbTipoCoord;
        private GroupBox gbGMS;
        private Label lblGrados; private TextBox txtGrados;
        private Label lblMinutos; private TextBox txtMinutos;
        private Label lblSegundos; private TextBox txtSegundos;
        private GroupBox gbDecimal;
        private Label lblAzimutDecimalDesc; private TextBox txtAzimutDecimal;
        private GroupBox gbRumbo;
        private Label lblCuadranteInicio; private ComboBox cmbCuadranteInicio;
        private Label lblCuadranteFin; private ComboBox cmbCuadranteFin;
        private Label lblGradosRumbo; private TextBox txtGradosRumbo;
        private Label lblMinutosRumbo; private TextBox txtMinutosRumbo;
        private Label lblSegundosRumbo; private TextBox txtSegundosRumbo;
        private GroupBox gbCoordenadas;
        private Label lblNorte; private TextBox txtNorte;
        private Label lblEste; private TextBox txtEste;
        private Label lblAltura; private TextBox txtAltura;
        private Label lblLat; private TextBox txtLat;
        private Label lblLon; private TextBox txtLon;
        private Label lblLatG; private TextBox txtLatG;
        private Label lblLatM; private TextBox txtLatM;
        private Label lblLatS; private TextBox txtLatS;
        private ComboBox cmbLatHemisferio;
        private Label lblLonG; private TextBox txtLonG;
        private Label lblLonM; private TextBox txtLonM;
        private Label lblLonS; private TextBox txtLonS;
        private ComboBox cmbLonHemisferio;
        /// <summary>
        /// Only shown in coordinates mode with coordinate type 0; when checked, imported points and
        /// table points get the GeoUtils conversion, while PuntosOriginales keeps the values as
        /// entered.
        /// </summary>
        private CheckBox chkConvertirACRTM05;
        /// <summary>
        /// Legs in entry order; each azimuth is normalized into [0, 360) and each distance is
        /// positive when added through BtnAgregar_Click. The setter is private, so outside code can
        /// read the list but cannot replace it.
        /// </summary>
        public List<TramoAzimut> Tramos { get; private set; } = new List<TramoAzimut>();
        /// <summary>
        /// Points as X = Este, Y = Norte, Z = Altura in metres; these are the values the coordinate
        /// area uses, and they may hold converted coordinates while the checkbox is on.
        /// </summary>
        public List<Point3d> PuntosCoordenadas { get; private set; } = new List<Point3d>();
        /// <summary>
        /// The same points as first entered, read from the image or edited in the grid; unchecking
        /// the conversion checkbox restores the table and PuntosCoordenadas from these.
        /// </summary>
        public List<Point3d> PuntosOriginales { get; private set; } = new List<Point3d>();
        private Button btnCoordenadasImagen;
        private Label lblDistanciaDesc; private TextBox txtDistancia;
        private Button btnAgregar; private Button btnEliminar; private Button btnCerrar;
        private Button btnReporteErrorCierre;


        // Proyección CRTM05 (k0 = 0.9999)
        // EPSG: 8908
        private static readonly ProjectionInfo crsCRTM05 = ProjectionInfo.FromProj4String(
                "+proj=tmerc +lat_0=0 +lon_0=-84 +k=0.9999 +x_0=500000 +y_0=0 " +
                "+ellps=GRS80 +units=m +no_defs"
            );

        // WGS84 con coordenadas geodésicas en grados decimales
        private static readonly ProjectionInfo crsWGS84 =
            KnownCoordinateSystems.Geographic.World.WGS1984;
        /// <summary>
        /// Order matters here: InitializeComponent creates the controls and wires the radio and
        /// combo handlers, then the image button is added, and then the defaults are applied. The
        /// CellEndEdit and checkbox handlers are attached last, so the initial state changes do not
        /// trigger them.
        /// </summary>
        public AzimuthForm() { 
            InitializeComponent();
            // --- Crear el botón manualmente ---
            this.btnCoordenadasImagen = new Button
            {
                Text = "COORDENADAS IMAGEN",
                Name = "btnCoordenadasImagen",
                Width = 210,
                Height = 38,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold)
            };

            // Posicionar visualmente, por ejemplo, arriba de gbCoordenadas:
            if (this.gbCoordenadas != null) // Si ya tienes gbCoordenadas inicializado
            {
                // gbCoordenadas exists once InitializeComponent has run, so this branch places the
                // button 8 px above the group box: 370 - 38 - 8 = 324 from the top, at the group's
                // left edge of 803.
                this.btnCoordenadasImagen.Left = this.gbCoordenadas.Left;
                this.btnCoordenadasImagen.Top = this.gbCoordenadas.Top - this.btnCoordenadasImagen.Height - 8;
            }
            else
            {
                // Si no tienes la referencia previa, posiciona manualmente:
                this.btnCoordenadasImagen.Left = 803;
                // Fixed numbers that reproduce the same spot as the branch above: left 803, top
                // 370 - 38 - 8 = 324.
                this.btnCoordenadasImagen.Top = 370 - this.btnCoordenadasImagen.Height - 8;
            }
            // No radio button is checked yet at this point, so the button starts hidden;
            // ActualizarVisibilidadEntradas later shows it only in coordinates mode.
            this.btnCoordenadasImagen.Visible = (this.rbCoordenadas != null && this.rbCoordenadas.Checked);
            this.btnCoordenadasImagen.Click += new System.EventHandler(this.BtnCoordenadasImagen_Click);

            // Added after the designer controls, so without BringToFront it would sit at the back
            // of the z-order and be drawn under any control it overlaps.
            this.Controls.Add(this.btnCoordenadasImagen);
            this.btnCoordenadasImagen.BringToFront();
            // -----------------------------------
            InicializarCuadrantes();
            // The designer has already filled both hemisphere lists, so this only selects their
            // first items.
            InicializarHemisferios();
            // Checking rbGMS raises RbFormatoAzimut_CheckedChanged, which already builds the
            // azimuth columns; the next call rebuilds them again over empty lists, so the repeat
            // is harmless.
            InicializarEstadoInicial();
            ActualizarColumnasTabla();
            // With rbGMS checked this only hides all coordinate fields, because the method returns
            // before showing any once coordinates mode is off.
            ActualizarVisibilidadCamposCoordenadas();

            // Subscribed only after the defaults are in place, so the column rebuilds above cannot
            // raise edits against lists that are being cleared.
            if (this.dataGridViewTramos != null)
                this.dataGridViewTramos.CellEndEdit += new DataGridViewCellEventHandler(dataGridViewTramos_CellEndEdit);
            if (this.dataGridViewTramos != null)
            {
                this.dataGridViewTramos.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                this.dataGridViewTramos.MultiSelect = false; // Opcional, para permitir solo una fila a la vez
                // Without the placeholder new row, the grid's row count equals the list count, so
                // a row index can be used directly as a list index in edit and delete.
                this.dataGridViewTramos.AllowUserToAddRows = false;
            }
            //Convertir coordenadas
            if (chkConvertirACRTM05 != null)
            {
                // Attached after InicializarEstadoInicial set Checked to false, so that reset does
                // not run the conversion over the table.
                chkConvertirACRTM05.CheckedChanged += new EventHandler(chkConvertirACRTM05_CheckedChanged);
            }

        }
        /// <summary>
        /// Fills the two quadrant combos only when they are empty, so repeated calls do not
        /// duplicate items; "O" is the west letter the rumbo code expects. Selecting index 0 gives
        /// N and E, the quadrant where a rumbo equals its azimuth.
        /// </summary>
        private void InicializarCuadrantes()
        {
            if (cmbCuadranteInicio != null && cmbCuadranteInicio.Items.Count == 0) cmbCuadranteInicio.Items.AddRange(new object[] { "N", "S" });
            if (cmbCuadranteFin != null && cmbCuadranteFin.Items.Count == 0) cmbCuadranteFin.Items.AddRange(new object[] { "E", "O" });
            if (cmbCuadranteInicio != null) cmbCuadranteInicio.SelectedIndex = 0;
            if (cmbCuadranteFin != null) cmbCuadranteFin.SelectedIndex = 0;
        }

        /// <summary>
        /// Sets default hemispheres only for combos that exist; the Items.Count guards add the
        /// entries only if the designer left the list empty, which it does not.
        /// </summary>
        private void InicializarHemisferios()
        {
            if (cmbLatHemisferio != null)
            {
                if (cmbLatHemisferio.Items.Count == 0) cmbLatHemisferio.Items.AddRange(new object[] { "N/+", "S/-" });
                if (cmbLatHemisferio.Items.Count > 0) cmbLatHemisferio.SelectedIndex = 0;
            }
            if (cmbLonHemisferio != null)
            {
                if (cmbLonHemisferio.Items.Count == 0) cmbLonHemisferio.Items.AddRange(new object[] { "W/-", "E/+" });
                // Index 0 here is "W/-", so by default a longitude entered in
                // degrees-minutes-seconds comes out negative (west).
                if (cmbLonHemisferio.Items.Count > 0) cmbLonHemisferio.SelectedIndex = 0;
            }
        }
        /// <summary>
        /// Puts the dialog in its starting state: azimuth GMS input, coordinate type CRTM05,
        /// conversion off and an empty area label.
        /// </summary>
        private void InicializarEstadoInicial()
        {
            if (rbGMS != null) rbGMS.Checked = true;
            if (cmbTipoCoord != null) cmbTipoCoord.SelectedIndex = 0; // CRTM05
            if (chkConvertirACRTM05 != null) chkConvertirACRTM05.Checked = false;
            ActualizarVisibilidadEntradas();
            if (lblArea != null) lblArea.Text = "";
        }
        /// <summary>
        /// Shared by all four radio buttons and raised for both the button being unchecked and the
        /// one being checked, so it runs twice per switch; each run clears all entered legs and
        /// points through ActualizarColumnasTabla.
        /// </summary>
        private void RbFormatoAzimut_CheckedChanged(object sender, EventArgs e)
        {
            ActualizarVisibilidadEntradas();
            LimpiarEntradas();
            ActualizarColumnasTabla();
        }
        /// <summary>
        /// Changing the coordinate type only clears the input boxes and switches the visible
        /// fields; points already in the table and lists are kept.
        /// </summary>
        private void CmbTipoCoord_SelectedIndexChanged(object sender, EventArgs e)
        { 
            LimpiarEntradas();
            ActualizarVisibilidadCamposCoordenadas();
        }
        /// <summary>
        /// Shows only the input group that matches the checked radio button; in coordinates mode
        /// the detailed field visibility is handed to ActualizarVisibilidadCamposCoordenadas.
        /// </summary>
        private void ActualizarVisibilidadEntradas()
        {
            if (gbGMS != null) gbGMS.Visible = rbGMS.Checked;
            if (gbDecimal != null) gbDecimal.Visible = rbDecimal.Checked;
            if (gbRumbo != null) gbRumbo.Visible = rbRumbo.Checked;
            if (gbCoordenadas != null) gbCoordenadas.Visible = rbCoordenadas.Checked;

            // The coordinate type selector only matters for points, so it is shown only in
            // coordinates mode.
            bool isCoordsMode = (rbCoordenadas != null && rbCoordenadas.Checked);
            if (lblTipoCoord != null) lblTipoCoord.Visible = isCoordsMode;
            if (cmbTipoCoord != null) cmbTipoCoord.Visible = isCoordsMode;

            if (isCoordsMode)
            {
                ActualizarVisibilidadCamposCoordenadas();
            }
            else
            {
                // Outside coordinates mode these controls are hidden here directly, because
                // ActualizarVisibilidadCamposCoordenadas is not called on this path.
                if (chkConvertirACRTM05 != null) chkConvertirACRTM05.Visible = false; // Ocultar si no estamos en modo coordenadas
                if (cmbLatHemisferio != null) cmbLatHemisferio.Visible = false;
                if (cmbLonHemisferio != null) cmbLonHemisferio.Visible = false;
                if (lblAltura != null) lblAltura.Visible = false;
                if (txtAltura != null) txtAltura.Visible = false;
            }

            // Points carry no distance, so the distance box is disabled in coordinates mode;
            // BtnAgregar_Click only reads it for legs.
            if (txtDistancia != null) txtDistancia.Enabled = !isCoordsMode;
            if (btnCoordenadasImagen != null)
                btnCoordenadasImagen.Visible = (rbCoordenadas != null && rbCoordenadas.Checked);
        } 
        /// <summary>
        /// First hides every coordinate field, then shows the set that belongs to the selected
        /// coordinate type, so switching types never leaves fields from the previous type on
        /// screen.
        /// </summary>
        private void ActualizarVisibilidadCamposCoordenadas()
        {
            if (lblNorte != null) lblNorte.Visible = false;
            if (txtNorte != null) txtNorte.Visible = false;
            if (lblEste != null) lblEste.Visible = false;
            if (txtEste != null) txtEste.Visible = false;
            if (lblLat != null) lblLat.Visible = false;
            if (txtLat != null) txtLat.Visible = false;
            if (lblLon != null) lblLon.Visible = false;
            if (txtLon != null) txtLon.Visible = false;
            if (lblLatG != null) lblLatG.Visible = false;
            if (txtLatG != null) txtLatG.Visible = false;
            if (lblLatM != null) lblLatM.Visible = false;
            if (txtLatM != null) txtLatM.Visible = false;
            if (lblLatS != null) lblLatS.Visible = false;
            if (txtLatS != null) txtLatS.Visible = false;
            if (cmbLatHemisferio != null) cmbLatHemisferio.Visible = false;
            if (lblLonG != null) lblLonG.Visible = false;
            if (txtLonG != null) txtLonG.Visible = false;
            if (lblLonM != null) lblLonM.Visible = false;
            if (txtLonM != null) txtLonM.Visible = false;
            if (lblLonS != null) lblLonS.Visible = false;
            if (txtLonS != null) txtLonS.Visible = false;
            if (cmbLonHemisferio != null) cmbLonHemisferio.Visible = false;

            // Visible solo en modo coordenadas CRTM05
            if (chkConvertirACRTM05 != null)
                chkConvertirACRTM05.Visible = rbCoordenadas != null && rbCoordenadas.Checked && cmbTipoCoord != null && cmbTipoCoord.SelectedIndex == 0;

            // Outside coordinates mode everything stays hidden; only the checkbox line above has
            // already been evaluated.
            if (cmbTipoCoord == null || rbCoordenadas == null || !rbCoordenadas.Checked) 
                return;

            // Altura is optional but shown for all three coordinate types, since every point
            // stores a Z value.
            if (lblAltura != null) lblAltura.Visible = true;
            if (txtAltura != null) txtAltura.Visible = true;

            // Index 0 shows north/east boxes, 1 shows decimal latitude/longitude boxes, 2 shows
            // degree/minute/second boxes with hemisphere combos.
            int selectedIndex = cmbTipoCoord.SelectedIndex;

            if (selectedIndex == 0) // CRTM05 (Norte/Este)
            {
                if (lblNorte != null) lblNorte.Visible = true;
                if (txtNorte != null) txtNorte.Visible = true;
                if (lblEste != null) lblEste.Visible = true;
                if (txtEste != null) txtEste.Visible = true;
            }
            else if (selectedIndex == 1) // Lat/Lon Decimales
            {
                if (lblLat != null) lblLat.Visible = true;
                if (txtLat != null) txtLat.Visible = true;
                if (lblLon != null) lblLon.Visible = true;
                if (txtLon != null) txtLon.Visible = true;
             
            }
            else if (selectedIndex == 2) // Lat/Lon GMS
            {
                if (lblLatG != null) lblLatG.Visible = true;
                if (txtLatG != null) txtLatG.Visible = true;
                if (lblLatM != null) lblLatM.Visible = true;
                if (txtLatM != null) txtLatM.Visible = true;
                if (lblLatS != null) lblLatS.Visible = true;
                if (txtLatS != null) txtLatS.Visible = true;
                if (cmbLatHemisferio != null) cmbLatHemisferio.Visible = true;
                if (lblLonG != null) lblLonG.Visible = true;
                if (txtLonG != null) txtLonG.Visible = true;
                if (lblLonM != null) lblLonM.Visible = true;
                if (txtLonM != null) txtLonM.Visible = true;
                if (lblLonS != null) lblLonS.Visible = true;
                if (txtLonS != null) txtLonS.Visible = true;
                if (cmbLonHemisferio != null) cmbLonHemisferio.Visible = true;
            }
        }
        /// <summary>
        /// Rebuilds the grid for the current input format and empties the grid and all three data
        /// lists, so any format change discards what was entered. Column names act as keys for
        /// CellEndEdit and the checkbox handler, and the column order must match the argument order
        /// of every Rows.Add call.
        /// </summary>
        private void ActualizarColumnasTabla()
        {
            if (dataGridViewTramos == null) return;
            dataGridViewTramos.Rows.Clear();
            dataGridViewTramos.Columns.Clear();
            Tramos.Clear();
            PuntosCoordenadas.Clear();
            PuntosOriginales.Clear();
            if (lblArea != null) lblArea.Text = "";

            // GMS and decimal modes share one layout because both store the same decimal azimuth
            // and show it both ways.
            if (rbGMS.Checked || rbDecimal.Checked) // AZIMUT GMS o DECIMAL
            {
                dataGridViewTramos.Columns.Add("Linea", "Línea");
                dataGridViewTramos.Columns.Add("AzimutDec", "Azimut (Dec)");
                dataGridViewTramos.Columns.Add("AzimutGMS", "Azimut (GMS)");
                dataGridViewTramos.Columns.Add("Distancia", "Distancia (m)");

                dataGridViewTramos.Columns["Linea"].Width = 60;
                dataGridViewTramos.Columns["AzimutDec"].Width = 120;
                dataGridViewTramos.Columns["AzimutDec"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                dataGridViewTramos.Columns["AzimutGMS"].Width = 120;
                dataGridViewTramos.Columns["AzimutGMS"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                dataGridViewTramos.Columns["Distancia"].Width = 110;
                dataGridViewTramos.Columns["Distancia"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            else if (rbRumbo.Checked) // RUMBO
            {
                // In rumbo mode both angle columns receive the same display string, and either one
                // can be edited.
                dataGridViewTramos.Columns.Add("Linea", "Línea");
                dataGridViewTramos.Columns.Add("Rumbo", "Rumbo");
                dataGridViewTramos.Columns.Add("RumboGMS", "Rumbo GMS");
                dataGridViewTramos.Columns.Add("Distancia", "Distancia (m)");

                dataGridViewTramos.Columns["Linea"].Width = 60;
                dataGridViewTramos.Columns["Rumbo"].Width = 120;
                dataGridViewTramos.Columns["Rumbo"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                dataGridViewTramos.Columns["RumboGMS"].Width = 120;
                dataGridViewTramos.Columns["RumboGMS"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                dataGridViewTramos.Columns["Distancia"].Width = 110;
                dataGridViewTramos.Columns["Distancia"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            else if (rbCoordenadas.Checked) // COORDENADAS
            {
                // Order Punto, Latitud, Longitud, Norte, Este, Altura matches the six values
                // passed to Rows.Add in BtnAgregar_Click and in the image import.
                dataGridViewTramos.Columns.Add("Punto", "Punto");
                dataGridViewTramos.Columns.Add("Latitud", "Latitud");
                dataGridViewTramos.Columns.Add("Longitud", "Longitud");
                dataGridViewTramos.Columns.Add("Norte", "Norte");
                dataGridViewTramos.Columns.Add("Este", "Este");
                dataGridViewTramos.Columns.Add("Altura", "Altura");

                dataGridViewTramos.Columns["Punto"].Width = 60;
                dataGridViewTramos.Columns["Latitud"].Width = 130;
                dataGridViewTramos.Columns["Latitud"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                dataGridViewTramos.Columns["Longitud"].Width = 130;
                dataGridViewTramos.Columns["Longitud"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                dataGridViewTramos.Columns["Norte"].Width = 140;
                dataGridViewTramos.Columns["Norte"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                dataGridViewTramos.Columns["Este"].Width = 140;
                dataGridViewTramos.Columns["Este"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                dataGridViewTramos.Columns["Altura"].Width = 90;
                dataGridViewTramos.Columns["Altura"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            // The grid is editable, but the first column holds the generated "Línea n"/"Punto n"
            // labels and is locked.
            dataGridViewTramos.ReadOnly = false;
            if (dataGridViewTramos.Columns.Count > 0) dataGridViewTramos.Columns[0].ReadOnly = true;
        }

        /// <summary>
        /// Reprojects one point from crsCRTM05 (transverse Mercator, central meridian 84° W, false
        /// easting 500000 m, no false northing, GRS80 ellipsoid) to crsWGS84 geographic degrees.
        /// DotSpatial works in x, y order, so east goes in first and longitude comes out first. For
        /// example E = 500000, N = 0 lies on the central meridian at the equator and returns lat 0,
        /// lon -84.
        /// </summary>
        public static void CRTM05toSIRGAS(double norte, double este, out double lat, out double lon)

        {
           
            // 1) Preparo el arreglo (x, y) = (este, norte)
            double[] xy = new double[] { este, norte };
            // DotSpatial needs one z slot per point; it starts at 0 and is not read afterwards, so
            // heights play no part in the result.
            double[] z = new double[1];

            // 2) Hago el “reproject”
            Reproject.ReprojectPoints(xy, z, crsCRTM05, crsWGS84, 0, 1);

            // 3) Asigno a variables de salida:
            //    xy[0] = X final (longitud en ° decimales)
            //    xy[1] = Y final (latitud  en ° decimales)
            lon = xy[0];
            // The arrays are converted in place, so xy now holds longitude then latitude.
            lat = xy[1];
            
        }
        /// <summary>
        /// Second name for the same DotSpatial reprojection, used by the grid editor, by
        /// BtnAgregar_Click and by the image import when conversion is off.
        /// </summary>
        public static void CRTM05toWGS84(double n, double e, out double lat, out double lon)
        {
            CRTM05toSIRGAS(n, e, out lat, out lon);
        }

        /// <summary>
        /// Convierte directamente de WGS84 (lat, lon en °) a CRTM05 (Norte, Este en metros).
        /// </summary>
        public static void SIRGAStoCRTM05(double lat, double lon, out double norte, out double este)
        {
            // 1) Preparo el arreglo en orden (lon, lat) en grados decimales
            double[] xy = new double[] { lon, lat };
            // Same single z slot as the forward conversion; heights are not involved.
            double[] z = new double[1];

            // 2) Reproyecto WGS84 → CRTM05
            Reproject.ReprojectPoints(xy, z, crsWGS84, crsCRTM05, 0, 1);

            // 3) Asigno:
            //    xy[0] = X final = Este (metros)
            //    xy[1] = Y final = Norte (metros)
            este = xy[0];
            // Reverse of the earlier example: lat 0, lon -84 returns este 500000, norte 0.
            norte = xy[1];
        }
        /// <summary>
        /// Keeps the grid and the lists consistent after the user edits a cell. In coordinates
        /// mode, an edit to north/east recomputes latitude/longitude, an edit to latitude/longitude
        /// recomputes north/east, and an edit to height only changes Z. In leg modes the edited
        /// angle or distance is parsed, normalized, written back in canonical form and stored in
        /// the matching TramoAzimut, or the old value is restored. The area label is refreshed at
        /// the end in every mode.
        /// </summary>
        private void dataGridViewTramos_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // Header clicks give RowIndex -1, which would fail as a row index.
            if (e.RowIndex < 0 || dataGridViewTramos == null) return;
            DataGridViewRow row = dataGridViewTramos.Rows[e.RowIndex];
            if (row.IsNewRow) return;

            // --- INICIO LÓGICA DE EDICIÓN ESPECIAL PARA COORDENADAS ---
            if (rbCoordenadas.Checked)
            {
                // Rows without a matching list entry are left alone, so list indexes cannot go out
                // of range.
                if (e.RowIndex >= PuntosCoordenadas.Count || e.RowIndex >= PuntosOriginales.Count) return;

                // These name lookups only work while the coordinate column set built by
                // ActualizarColumnasTabla is in place.
                int colLatIdx = dataGridViewTramos.Columns["Latitud"].Index;
                int colLonIdx = dataGridViewTramos.Columns["Longitud"].Index;
                int colNorteIdx = dataGridViewTramos.Columns["Norte"].Index;
                int colEsteIdx = dataGridViewTramos.Columns["Este"].Index;
                int colAlturaIdx = dataGridViewTramos.Columns["Altura"].Index;

                double altitud;
                // Altitude is read from the row on every edit; an empty or unparsable cell leaves
                // it 0. The comma is swapped for a point so "12,5" reads as 12.5 under the
                // invariant culture.
                double.TryParse(row.Cells[colAlturaIdx].Value?.ToString().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out altitud);

                // Editing a projected value: latitude/longitude are recomputed from the row's
                // current north and east through the DotSpatial path, and both lists are
                // overwritten, so any earlier conversion on this row is replaced by the edited
                // values.
                if (e.ColumnIndex == colNorteIdx || e.ColumnIndex == colEsteIdx) // Editado campo CRTM05
                {
                    double norte, este;
                    double.TryParse(row.Cells[colNorteIdx].Value?.ToString().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out norte);
                    double.TryParse(row.Cells[colEsteIdx].Value?.ToString().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out este);
                    double latG, lonG;
                    CRTM05toWGS84(norte, este, out latG, out lonG);

                    // Degrees are shown with 8 decimals and metres with 3, the same formats used
                    // when rows are added.
                    row.Cells[colLatIdx].Value = latG.ToString("0.00000000", CultureInfo.InvariantCulture);
                    row.Cells[colLonIdx].Value = lonG.ToString("0.00000000", CultureInfo.InvariantCulture);

                    PuntosOriginales[e.RowIndex] = new Autodesk.AutoCAD.Geometry.Point3d(este, norte, altitud);
                    PuntosCoordenadas[e.RowIndex] = new Autodesk.AutoCAD.Geometry.Point3d(este, norte, altitud);
                }
                else if (e.ColumnIndex == colLatIdx || e.ColumnIndex == colLonIdx) // Editado campo Lat/Lon
                {
                    // Editing a geographic value: the row's latitude and longitude are projected
                    // back to CRTM05, and both lists receive the new east/north.
                    double latLeida, lonLeida;
                    double.TryParse(row.Cells[colLatIdx].Value?.ToString().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out latLeida);
                    double.TryParse(row.Cells[colLonIdx].Value?.ToString().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out lonLeida);

                    double n, e_val;
                    SIRGAStoCRTM05(latLeida, lonLeida, out n, out e_val);

                    row.Cells[colNorteIdx].Value = n.ToString("0.000", CultureInfo.InvariantCulture);
                    row.Cells[colEsteIdx].Value = e_val.ToString("0.000", CultureInfo.InvariantCulture);

                    PuntosOriginales[e.RowIndex] = new Autodesk.AutoCAD.Geometry.Point3d(e_val, n, altitud);
                    PuntosCoordenadas[e.RowIndex] = new Autodesk.AutoCAD.Geometry.Point3d(e_val, n, altitud);
                }
                else if (e.ColumnIndex == colAlturaIdx)
                {
                    // Height edits keep X and Y of each list as they are, so a row that holds
                    // converted coordinates in PuntosCoordenadas stays converted.
                    Autodesk.AutoCAD.Geometry.Point3d original = this.PuntosOriginales[e.RowIndex];
                    this.PuntosOriginales[e.RowIndex] = new Autodesk.AutoCAD.Geometry.Point3d(original.X, original.Y, altitud);

                    Autodesk.AutoCAD.Geometry.Point3d coordenada = this.PuntosCoordenadas[e.RowIndex];
                    this.PuntosCoordenadas[e.RowIndex] = new Autodesk.AutoCAD.Geometry.Point3d(coordenada.X, coordenada.Y, altitud);
                }
            }
            // --- FIN LÓGICA DE EDICIÓN ESPECIAL ---
            else if (rbGMS.Checked || rbDecimal.Checked) // AZIMUT GMS o DECIMAL
            {
                // Guards rows that have no leg behind them.
                if (e.RowIndex >= Tramos.Count) return;
                TramoAzimut tramo = this.Tramos[e.RowIndex];
                int colAzDecIdx = dataGridViewTramos.Columns["AzimutDec"].Index;
                int colAzGMSIdx = dataGridViewTramos.Columns["AzimutGMS"].Index;
                int colDistIdx = dataGridViewTramos.Columns["Distancia"].Index;
                double nuevoAzimutDec = 0;
                double nuevaDistancia = 0;
                if (e.ColumnIndex == colAzDecIdx)
                { 
                    if (double.TryParse(row.Cells[colAzDecIdx].Value?.ToString().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out nuevoAzimutDec))
                    { 
                        // C# % keeps the sign of the dividend, so adding 360 and taking % again
                        // maps any value into [0, 360): -30 gives 330, 725 gives 5.
                        nuevoAzimutDec = (nuevoAzimutDec % 360.0 + 360.0) % 360.0;
                        // Writes the normalized value back with up to 4 decimals and refreshes the
                        // GMS column, so both columns show the same angle.
                        row.Cells[colAzDecIdx].Value = nuevoAzimutDec.ToString("0.####", CultureInfo.InvariantCulture);
                        row.Cells[colAzGMSIdx].Value = ConvertDecimalToGMSString(nuevoAzimutDec);
                        // The stored azimuth changes only when it differs by more than 1e-9, so
                        // re-confirming an unchanged cell leaves the leg alone.
                        if (Math.Abs(tramo.AzimutDecimal - nuevoAzimutDec) > 1e-9) tramo.AzimutDecimal = nuevoAzimutDec;
                    }
                    else { row.Cells[colAzDecIdx].Value = tramo.AzimutDecimal.ToString("0.####", CultureInfo.InvariantCulture); }
                }
                else if (e.ColumnIndex == colAzGMSIdx) // El usuario editó la celda AzimutGMS
                { 
                    // A null cell becomes an empty string, which ParseAzimut rejects with
                    // FormatException.
                    string gmsStr = row.Cells[colAzGMSIdx].Value?.ToString() ?? "";
                    try 
                    { 
                        // ParseAzimut accepts degrees with decimal minutes, degree-minute-second
                        // text or a plain number, and throws FormatException otherwise; the catch
                        // then puts back the GMS text of the stored azimuth.
                        nuevoAzimutDec = ParseAzimut(gmsStr);
                        nuevoAzimutDec = (nuevoAzimutDec % 360.0 + 360.0) % 360.0;
                        row.Cells[colAzDecIdx].Value = nuevoAzimutDec.ToString("0.####", CultureInfo.InvariantCulture);
                        row.Cells[colAzGMSIdx].Value = ConvertDecimalToGMSString(nuevoAzimutDec);
                        if (Math.Abs(tramo.AzimutDecimal - nuevoAzimutDec) > 1e-9) tramo.AzimutDecimal = nuevoAzimutDec;
                    } 
                    catch (FormatException) { row.Cells[colAzGMSIdx].Value = ConvertDecimalToGMSString(tramo.AzimutDecimal); }
                }
                else if (e.ColumnIndex == colDistIdx) // Distancia
                { 
                    // A distance must parse and be greater than 0; zero, negative or unreadable
                    // input shows a warning and restores the previous distance.
                    if (double.TryParse(row.Cells[colDistIdx].Value?.ToString().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out nuevaDistancia) && nuevaDistancia > 0)
                    { 
                        tramo.Distancia = nuevaDistancia;
                        row.Cells[colDistIdx].Value = nuevaDistancia.ToString("0.###", CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        MessageBox.Show("Distancia inválida.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        row.Cells[colDistIdx].Value = tramo.Distancia.ToString("0.###", CultureInfo.InvariantCulture);
                    } 
                } 
            }
            else if (rbRumbo.Checked) // RUMBO 
            { 
                // Rumbo mode edits the same TramoAzimut list, storing the bearing as an azimuth.
                if (e.RowIndex >= Tramos.Count) return;
                TramoAzimut tramo = this.Tramos[e.RowIndex];
                int colDistIdx = dataGridViewTramos.Columns["Distancia"].Index;
                int colRumboEditIdx = dataGridViewTramos.Columns["Rumbo"].Index;
                int colRumboGMSIdx = dataGridViewTramos.Columns["RumboGMS"].Index;

                if (e.ColumnIndex == colDistIdx)
                { 
                    double nuevaDistancia;
                    if (double.TryParse(row.Cells[colDistIdx].Value?.ToString().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out nuevaDistancia) && nuevaDistancia > 0)
                    { 
                        tramo.Distancia = nuevaDistancia;
                        row.Cells[colDistIdx].Value = nuevaDistancia.ToString("0.###", CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        MessageBox.Show("Distancia inválida.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        row.Cells[colDistIdx].Value = tramo.Distancia.ToString("0.###", CultureInfo.InvariantCulture);
                    }
                } 
                else if (e.ColumnIndex == colRumboEditIdx || e.ColumnIndex == colRumboGMSIdx)
                { 
                    // Reads whichever rumbo column was edited; both columns always hold the same
                    // text.
                    string rumboInputString = row.Cells[e.ColumnIndex].Value?.ToString();
                    double azimutResultante;
                    // On success the bearing is stored as an azimuth and both cells are rewritten
                    // in canonical form: typing "s 30 e" stores 150 and shows "S 30°0'0" E".
                    if (TryParseRumboStringToAzimut(rumboInputString, out azimutResultante))
                    { 
                        tramo.AzimutDecimal = azimutResultante;
                        string displayString = ConvertAzimutToRumboDisplayString(azimutResultante);
                        row.Cells[colRumboEditIdx].Value = displayString;
                        row.Cells[colRumboGMSIdx].Value = displayString;
                    }
                    else
                    {
                        // On failure the cells go back to the display string rebuilt from the
                        // stored azimuth.
                        MessageBox.Show("Formato de Rumbo inválido. Use N/S G°M'S\" E/O.", "Error Rumbo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        string originalDisplayString = ConvertAzimutToRumboDisplayString(tramo.AzimutDecimal);
                        row.Cells[colRumboEditIdx].Value = originalDisplayString;
                        row.Cells[colRumboGMSIdx].Value = originalDisplayString;
                    } 
                }
            }

            // --- CÁLCULO DE ÁREA (COMÚN AL FINAL) ---
            if (!rbCoordenadas.Checked && Tramos.Count >= 3)
            {
                // An area needs at least three legs or points. Leg modes close the traverse back
                // to its start in CalcularArea, while coordinates mode applies the shoelace
                // formula to the points.
                double area = CalcularArea();
                if (lblArea != null) lblArea.Text = string.Format("ÁREA (aprox.): {0:0.##} m²", area);
            }
            else if (rbCoordenadas.Checked && PuntosCoordenadas.Count >= 3)
            {
                double areaCoords = CalcularAreaCoordenadas();
                if (lblArea != null) lblArea.Text = string.Format("ÁREA (aprox.): {0:0.##} m²", areaCoords);
            }
            else if (lblArea != null) lblArea.Text = "";
        }
        /// <summary>
        /// Parses degree-minute-second text into decimal degrees. The °, ' and " marks become
        /// separators, and then one to three numbers are read as degrees, minutes and seconds, each
        /// allowing a comma decimal. Minutes and seconds must lie in [0, 60), but degrees are not
        /// range-checked. Empty input, a failed number or four or more parts return false with 0.
        /// </summary>
        public static bool TryParseGMS(string gms, out double decimalDegree)
        {
            decimalDegree = 0;
            if (string.IsNullOrEmpty(gms)) return false;
            try
            {
                // For example "45°30'15"" becomes the parts 45, 30 and 15, and "45 30" gives 45
                // and 30; the quote is removed rather than replaced because it is the last mark.
                string[] parts = gms.Replace("°", " ").Replace("'", " ").Replace("\"", "")
                                   .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Only degrees, minutes and seconds exist; a fourth number makes the text invalid.
                if (parts.Length < 1 || parts.Length > 3) return false;
                double degrees;
                if (!double.TryParse(parts[0].Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out degrees))
                    return false;
                double minutes = 0, seconds = 0;
                if (parts.Length > 1 && !double.TryParse(parts[1].Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out minutes)) return false;
                // The range check also runs when minutes were absent, where 0 passes.
                if (minutes < 0 || minutes >= 60) return false;
                // Each part accepts a comma decimal separator.
                if (parts.Length > 2 && !double.TryParse(parts[2].Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out seconds)) return false;
                if (seconds < 0 || seconds >= 60) return false;

                // The minus sign applies to the whole angle: "-10 30" gives -10 - 0.5 = -10.5. The
                // StartsWith test covers "-0 30", where degrees parse as -0, which is not below 0,
                // but the result must still be -0.5.
                if (degrees < 0 || parts[0].StartsWith("-")) decimalDegree = degrees - (minutes / 60.0) - (seconds / 3600.0);
                else decimalDegree = degrees + (minutes / 60.0) + (seconds / 3600.0);
                // The result is not normalized here; ParseAzimut and the rumbo parser apply their
                // own range rules.
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Deletes the selected row together with its list entry, renumbers the label column and
        /// recomputes or clears the area. The list entry is removed before the grid row, while both
        /// still share the same index.
        /// </summary>
        private void BtnEliminar_Click(object sender, EventArgs e)
        {
            if (dataGridViewTramos == null || dataGridViewTramos.SelectedRows.Count == 0)
            {
                MessageBox.Show("Seleccione una fila completa de la tabla para eliminar.", "Ninguna Fila Seleccionada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // MultiSelect is off, so at most one row is selected and the first selected row is the
            // one to delete.
            int selectedRowIndex = dataGridViewTramos.SelectedRows[0].Index;

            // With AllowUserToAddRows off, the IsNewRow part of this test never rejects a row; the
            // index bounds do the work.
            if (selectedRowIndex < 0 || selectedRowIndex >= dataGridViewTramos.Rows.Count ||
                (dataGridViewTramos.AllowUserToAddRows && dataGridViewTramos.Rows[selectedRowIndex].IsNewRow))
            {
                MessageBox.Show("Por favor, seleccione una fila de datos válida.", "Selección Inválida", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Both point lists lose the same index, so the original and displayed coordinates of
            // the remaining points stay paired.
            if (rbCoordenadas.Checked)
            {
                if (selectedRowIndex < PuntosCoordenadas.Count) PuntosCoordenadas.RemoveAt(selectedRowIndex);
                if (selectedRowIndex < PuntosOriginales.Count) PuntosOriginales.RemoveAt(selectedRowIndex);
            }
            else
            {
                if (selectedRowIndex < Tramos.Count) Tramos.RemoveAt(selectedRowIndex);
            }

            dataGridViewTramos.Rows.RemoveAt(selectedRowIndex);

            // Labels are regenerated from the position in the grid, so deleting "Línea 2" of four
            // leaves "Línea 1" to "Línea 3" with no gap.
            for (int i = 0; i < dataGridViewTramos.Rows.Count; i++)
            {
                if (!dataGridViewTramos.AllowUserToAddRows || !dataGridViewTramos.Rows[i].IsNewRow)
                    dataGridViewTramos.Rows[i].Cells[0].Value = rbCoordenadas.Checked ? $"Punto {i + 1}" : $"Línea {i + 1}";
            }

            // The area is recomputed for the current mode; with fewer than three entries left the
            // label is cleared.
            if (!rbCoordenadas.Checked)
            {
                if (Tramos.Count >= 3)
                {
                    double area = CalcularArea();
                    if (lblArea != null) lblArea.Text = string.Format("ÁREA (aprox.): {0:0.##} m²", area);
                }
                else
                {
                    if (lblArea != null) lblArea.Text = "";
                }
            }
            else
            {
                if (PuntosCoordenadas.Count >= 3)
                {
                    double areaCoords = CalcularAreaCoordenadas();
                    if (lblArea != null) lblArea.Text = string.Format("ÁREA (aprox.): {0:0.##} m²", areaCoords);
                }
                else
                {
                    if (lblArea != null) lblArea.Text = "";
                }
            }
        }
        /// <summary>
        /// The button is labelled "Dibujar"; the dialog returns OK when there is at least one leg
        /// or point and Cancel otherwise, and the data stays available in the public lists.
        /// </summary>
        private void BtnCerrar_Click(object sender, EventArgs e)
        {
            this.DialogResult = (Tramos.Count > 0 || (PuntosCoordenadas != null && PuntosCoordenadas.Count > 0)) 
                                ? DialogResult.OK : DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Builds a closure report for legs only. It sums the east (sin) and north (cos)
        /// projections of every leg, takes their resultant as the linear error, and compares the
        /// sum of vertex angles with (n - 2) × 180°. For two legs of 0°/10 m and 180°/9.9 m: east
        /// 0, north 0.1, error 0.1 m, error azimuth 180°, perimeter 19.9 m, relative error 1 : 199.
        /// The text is shown and can be saved to a file.
        /// </summary>
        private void BtnReporteErrorCierre_Click(object sender, EventArgs e)
        { 
            if (rbCoordenadas.Checked)
            { 
                MessageBox.Show("El reporte de error de cierre solo está disponible para entrada por Azimut/Rumbo y Distancia.", "Función no disponible", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            } 

            // Two legs are enough for a linear error; the angular part further down needs three.
            if (Tramos.Count < 2)
            { 
                MessageBox.Show("Debe haber al menos 2 tramos para calcular el error de cierre lineal (3 para angular).", "Insuficientes tramos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            } 

            // Lógica de cálculo del error de cierre lineal
            double sumaEste = 0.0, sumaNorte = 0.0, perimetroTotal = 0.0;
            foreach (var tramoval in Tramos)
            {
                // Azimuths are measured clockwise from north, so east is d·sin and north is d·cos:
                // a 90° leg of 10 m adds 10 to east and 0 to north.
                double azimutRad = tramoval.AzimutDecimal * (Math.PI / 180.0);
                sumaEste += (tramoval.Distancia * Math.Sin(azimutRad));
                sumaNorte += (tramoval.Distancia * Math.Cos(azimutRad));
                perimetroTotal += tramoval.Distancia;
            }
            // A closed traverse sums to zero in both directions; the remaining vector's length is
            // the linear misclosure.
            double errorLineal = Math.Sqrt(sumaEste * sumaEste + sumaNorte * sumaNorte);
            // Negating both sums gives the direction from the traverse's end back to its start; in
            // the example above, atan2(-0, -0.1) gives -180°, which normalizes to 180°.
            double azimutError = (Math.Atan2(-sumaEste, -sumaNorte) * 180.0 / Math.PI + 360.0) % 360.0;
            // Relative precision is the perimeter divided by the error, rounded to a whole number;
            // when either value is under 0.0001, "N/A" is shown instead of dividing by almost
            // zero.
            string errorRelativoStr = (perimetroTotal > 0.0001 && errorLineal > 0.0001) ? $"1 : {perimetroTotal / errorLineal:0}" : "N/A";

            // --- INICIO DEL CÁLCULO DE ERROR ANGULAR (ASUMIENDO POLÍGONO CERRADO) ---
            string reporteAngular = "";

            if (Tramos.Count >= 3) // Mínimo 3 tramos para un cierre angular
            {
                int numTramos = Tramos.Count;
                // The observed sum comes from consecutive azimuths only, so a traverse that does
                // not close linearly still yields a full set of vertex angles.
                double sumaInterioresObservada = CalcularSumaAngulosInteriores(Tramos);
                // The theoretical interior sum of an n-sided polygon: a square gives (4 - 2) × 180
                // = 360°.
                double sumaInterioresTeorica = (numTramos - 2) * 180.0;
                double errorAngularTotal = sumaInterioresObservada - sumaInterioresTeorica;
                // The total error is spread evenly over the vertices: 0.4° over 4 vertices gives
                // 0.1° each.
                double errorAngularPorVertice = errorAngularTotal / numTramos;

                reporteAngular =
                    $"Suma Ángulos Interiores Observados: {ConvertDecimalToGMSString(sumaInterioresObservada)} ({sumaInterioresObservada:0.####}°)\n" +
                    $"Suma Teórica Ángulos Interiores: {ConvertDecimalToGMSString(sumaInterioresTeorica)} ({sumaInterioresTeorica:0.####}°)\n" +
                    $"Error Angular Total: {ConvertDecimalToGMSString(errorAngularTotal)} ({errorAngularTotal:0.####}°)\n" +
                    $"Error Angular por Vértice: {ConvertDecimalToGMSString(errorAngularPorVertice)} ({errorAngularPorVertice:0.####}°)\n";
            }
            else
            {
                reporteAngular = "Error angular no calculable (mínimo 3 tramos).\n";
            }
            // --- FIN DEL CÁLCULO DE ERROR ANGULAR ---

            string reporte =
                $"--- REPORTE DE ERROR DE CIERRE ---\n\n" +
                $"Perímetro Total: {perimetroTotal:0.000} m\n" +
                $"Suma de Proyecciones Este (ΔX): {sumaEste:0.000} m\n" +
                $"Suma de Proyecciones Norte (ΔY): {sumaNorte:0.000} m\n" +
                $"Error Lineal: {errorLineal:0.000} m\n" +
                $"Azimut del Error: {ConvertDecimalToGMSString(azimutError)} ({azimutError:0.####}°)\n" +
                $"Error Relativo: {errorRelativoStr}\n\n" +
                reporteAngular;

            // The dialog shows the report plus a save question; only the report itself is written
            // to the file.
            if (MessageBox.Show(reporte + "\n\n¿Guardar reporte en TXT?", "Reporte Error de Cierre", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                using (SaveFileDialog sfd = new SaveFileDialog { Filter = "Archivo de texto (*.txt)|*.txt", Title = "Guardar Reporte", FileName = "ReporteErrorCierre.txt" })
                {
                    if (sfd.ShowDialog() == DialogResult.OK)
                    {
                        try
                        {
                            // Any write error, for example a file opened elsewhere, is caught and
                            // shown instead of escaping the click handler.
                            File.WriteAllText(sfd.FileName, reporte);
                            MessageBox.Show("Reporte guardado.", "Guardado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        catch (Exception ex) { MessageBox.Show("Error al guardar:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                    }
                }
            }
        }

        /// <summary>
        /// Sums one angle per vertex, measured clockwise from the back-azimuth of the incoming leg
        /// to the azimuth of the outgoing leg: the interior angle of a counter-clockwise traverse.
        /// On a clockwise traverse these are the exterior angles, whose sum exceeds n × 180°, so
        /// the interior sum is then n × 360° minus it. Returns 0 for fewer than 3 legs.
        /// </summary>
        private double CalcularSumaAngulosInteriores(List<TramoAzimut> tramosPoligonal)
        {
            int nTramos = tramosPoligonal.Count;
            if (nTramos < 3) return 0.0;

            double totalSumaInteriores = 0.0;

            for (int i = 0; i < nTramos; i++)
            {
                // Index (i + n - 1) % n wraps around, so vertex 0 pairs the last leg with the
                // first one.
                double azimutAnterior = tramosPoligonal[(i + nTramos - 1) % nTramos].AzimutDecimal;
                double azimutSiguiente = tramosPoligonal[i].AzimutDecimal;
                // The back-azimuth points from the vertex along the incoming leg in reverse: 90°
                // becomes 270°.
                double contraazimutSalida = (azimutAnterior + 180.0) % 360.0;
                double anguloInterno = azimutSiguiente - contraazimutSalida;
                // Counter-clockwise square with legs 0°, 270°, 180°, 90°: at vertex 0 the
                // back-azimuth is 270 and 0 - 270 = -270 normalizes to 90, and every vertex gives
                // 90 for a total of 360.
                anguloInterno = (anguloInterno % 360.0 + 360.0) % 360.0;
                totalSumaInteriores += anguloInterno;
            }
            
            // Clockwise square with legs 0°, 90°, 180°, 270°: each vertex gives 270 for a total of
            // 1080 > 4 × 180 = 720, so 1440 - 1080 = 360 is returned.
            return totalSumaInteriores > nTramos * 180.0 ? nTramos * 360.0 - totalSumaInteriores : totalSumaInteriores;
        }

        /// <summary>
        /// Reads an azimuth typed into a grid cell by trying three forms in order: degrees with
        /// decimal minutes, degree-minute-second text through TryParseGMS, then a plain decimal
        /// number. Anything else throws FormatException, which the caller catches to restore the
        /// old value.
        /// </summary>
        private double ParseAzimut(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) throw new FormatException("Cadena vacía");
            // ° becomes * so the regex can use a plain marker, and typographic quotes become ASCII
            // quotes so both kinds of text parse the same way.
            input = input.Replace("°", "*").Replace("”", "\"").Replace("’", "'").Trim();

            // Matches only 1-3 degree digits, then * and decimal minutes with a closing ':
            // "45°30.5'" gives 45 + 30.5 / 60 = 45.5083.
            var dmsRe = new System.Text.RegularExpressions.Regex(@"^(\d{1,3})\*\s*(\d+(\.\d+)?)'$");
            var dmsMatch = dmsRe.Match(input);
            if (dmsMatch.Success)
            {
                double deg = double.Parse(dmsMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                double min = double.Parse(dmsMatch.Groups[2].Value, CultureInfo.InvariantCulture);
                return (deg % 360 + 360) % 360 + (min / 60.0);
            }

            // The degree sign is restored for TryParseGMS; its result is returned unnormalized,
            // and CellEndEdit normalizes it afterwards.
            if (TryParseGMS(input.Replace("*", "°"), out double gmsVal)) return gmsVal;

            // A plain number such as "123,5" reads as 123.5 and is folded into [0, 360).
            if (double.TryParse(input.Replace(',', '.'), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double decVal))
            {
                return (decVal % 360 + 360) % 360;
            }
            throw new FormatException($"'{input}' no es un formato de ángulo válido.");
        }

        /// <summary>
        /// Builds the traverse from the origin, adding d·sin(az) to X and d·cos(az) to Y for each
        /// leg, then applies the shoelace formula over those vertices. The wrap from the last
        /// vertex to the first closes the polygon even when the legs do not meet. Four legs of 10 m
        /// at 0°, 90°, 180°, 270° give the vertices (0,0), (0,10), (10,10), (10,0), (0,0) and an
        /// area of 100 m².
        /// </summary>
        private double CalcularArea()
        {
            if (Tramos == null || Tramos.Count < 3) return 0.0;
            double sumaFormula = 0.0;
            double cursorX = 0.0, cursorY = 0.0;
            // The start point is arbitrary because the shoelace area does not change when the
            // polygon is moved; the list ends up with one more vertex than there are legs.
            List<Point2d> vertices = new List<Point2d> { new Point2d(0, 0) };

            // Paso 1: Construir la poligonal abierta.
            foreach (var tramo in Tramos)
            {
                double azimutRad = tramo.AzimutDecimal * (Math.PI / 180.0);
                double deltaX = tramo.Distancia * Math.Sin(azimutRad);
                double deltaY = tramo.Distancia * Math.Cos(azimutRad);
                cursorX += deltaX;
                cursorY += deltaY;
                vertices.Add(new Point2d(cursorX, cursorY));
            }

            // Paso 2: Calcular el área de la poligonal cerrada (incluyendo el segmento de cierre).
            for (int i = 0; i < vertices.Count; i++)
            {
                Point2d p1 = vertices[i];
                // The modulo pairs the last vertex with the first, which adds the closing segment.
                Point2d p2 = vertices[(i + 1) % vertices.Count]; // El módulo maneja el cierre automáticamente
                sumaFormula += (p1.X * p2.Y - p2.X * p1.Y);
            }
            // The signed sum is negative for clockwise order, so the absolute value makes both
            // directions give the same area.
            return Math.Abs(sumaFormula / 2.0);
        }
        /// <summary>
        /// Shoelace area of the points in list order, using X = Este and Y = Norte and ignoring
        /// Altura: (0,0), (100,0), (0,50) give 2500 m². The result depends on entry order following
        /// the boundary.
        /// </summary>
        private double CalcularAreaCoordenadas()
        {
            if (PuntosCoordenadas == null || PuntosCoordenadas.Count < 3) return 0.0;
            double sumaFormula = 0.0;
            for (int i = 0; i < PuntosCoordenadas.Count; i++)
            {
                Point3d p1 = PuntosCoordenadas[i];
                Point3d p2 = PuntosCoordenadas[(i + 1) % PuntosCoordenadas.Count];
                sumaFormula += (p1.X * p2.Y - p2.X * p1.Y);
            }
            return Math.Abs(sumaFormula / 2.0);
        }

        /// <summary>
        /// Empties every input box for every mode, not just the visible ones, resets visible
        /// hemisphere combos to their first item, and moves focus to the first box of the active
        /// input group, so the next entry can be typed right away.
        /// </summary>
        private void LimpiarEntradas()
        {
            // Azimut (GMS y Rumbo)
            if (txtDistancia != null) txtDistancia.Clear();
            if (txtGrados != null) txtGrados.Clear();
            if (txtMinutos != null) txtMinutos.Clear();
            if (txtSegundos != null) txtSegundos.Clear();
            if (txtAzimutDecimal != null) txtAzimutDecimal.Clear();
            if (txtGradosRumbo != null) txtGradosRumbo.Clear();
            if (txtMinutosRumbo != null) txtMinutosRumbo.Clear();
            if (txtSegundosRumbo != null) txtSegundosRumbo.Clear();

            // Coordenadas (Norte/Este, Lat/Lon, y GMS)
            if (txtNorte != null) txtNorte.Clear();
            if (txtEste != null) txtEste.Clear();
            if (txtAltura != null) txtAltura.Clear();

            if (txtLat != null) txtLat.Clear();
            if (txtLon != null) txtLon.Clear();

            if (txtLatG != null) txtLatG.Clear();
            if (txtLatM != null) txtLatM.Clear();
            if (txtLatS != null) txtLatS.Clear();

            if (txtLonG != null) txtLonG.Clear();
            if (txtLonM != null) txtLonM.Clear();
            if (txtLonS != null) txtLonS.Clear();

            // Reset hemisferios
            if (cmbLatHemisferio != null && cmbLatHemisferio.Items.Count > 0 && cmbLatHemisferio.Visible)
                cmbLatHemisferio.SelectedIndex = 0;
            // Hemisphere resets apply only while the combo is shown, so values in hidden combos
            // are left as they were.
            if (cmbLonHemisferio != null && cmbLonHemisferio.Items.Count > 0 && cmbLonHemisferio.Visible)
                cmbLonHemisferio.SelectedIndex = 0;

            // Foco a campo relevante visible
            if (rbGMS != null && rbGMS.Checked && txtGrados != null && gbGMS != null && gbGMS.Visible) txtGrados.Focus();
            else if (rbDecimal != null && rbDecimal.Checked && txtAzimutDecimal != null && gbDecimal != null && gbDecimal.Visible) txtAzimutDecimal.Focus();
            else if (rbRumbo != null && rbRumbo.Checked && txtGradosRumbo != null && gbRumbo != null && gbRumbo.Visible) txtGradosRumbo.Focus();
            else if (rbCoordenadas != null && rbCoordenadas.Checked && gbCoordenadas != null && gbCoordenadas.Visible)
            {
                if (cmbTipoCoord != null)
                {
                    // Focus goes to the first field of the selected coordinate type, then to
                    // Altura, then to the distance box.
                    if (cmbTipoCoord.SelectedIndex == 0 && txtNorte != null && txtNorte.Visible) txtNorte.Focus();
                    else if (cmbTipoCoord.SelectedIndex == 1 && txtLat != null && txtLat.Visible) txtLat.Focus();
                    else if (cmbTipoCoord.SelectedIndex == 2 && txtLatG != null && txtLatG.Visible) txtLatG.Focus();
                    else if (txtAltura != null && txtAltura.Visible) txtAltura.Focus();
                    else if (txtDistancia != null && txtDistancia.Enabled) txtDistancia.Focus();
                }
                else
                {
                    if (txtAltura != null && txtAltura.Visible) txtAltura.Focus();
                    else if (txtDistancia != null && txtDistancia.Enabled) txtDistancia.Focus();
                }
            }
            else if (txtDistancia != null && txtDistancia.Enabled) txtDistancia.Focus();
        }
        /// <summary>
        /// Opens OCRForm modally and, on OK, appends its entries as points after any points already
        /// in the table. Norte, Este and Altura arrive as text; entries whose north or east do not
        /// parse are skipped and only counted in the summary. A readable point goes to
        /// PuntosOriginales as read and to PuntosCoordenadas and the grid, after the GeoUtils
        /// conversion when the checkbox is active.
        /// </summary>
        private void BtnCoordenadasImagen_Click(object sender, EventArgs e)
        {
            using (var ocrForm = new OCRForm())
            {
                if (ocrForm.ShowDialog(this) == DialogResult.OK)
                {
                    var coordenadas = ocrForm.CoordenadasAImportar;
                    if (coordenadas != null && coordenadas.Count > 0)
                    {
                        int importedCount = 0;
                        foreach (var coord in coordenadas)
                        {
                            var nortePropVal = coord.Norte;
                            var estePropVal = coord.Este;
                            var alturaPropVal = coord.Altura;

                            double norteNum, esteNum;
                            // A null Norte or Este makes TryParse fail, so such entries are
                            // skipped rather than stored as 0.
                            if (double.TryParse(nortePropVal?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out norteNum) &&
                                double.TryParse(estePropVal?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out esteNum))
                            {
                                double alturaNum = 0.0;
                                // Altura is optional: blank or unreadable text leaves 0.
                                if (!string.IsNullOrWhiteSpace(alturaPropVal))
                                    double.TryParse(alturaPropVal.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out alturaNum);

                                // Añadir a la lista original (Este, Norte, Altura)
                                PuntosOriginales.Add(new Point3d(esteNum, norteNum, alturaNum));

                                double latFinal, lonFinal;       // Coordenadas geográficas finales a mostrar/usar
                                double esteFinalParaMostrar;     // Este final a mostrar/usar en la tabla
                                double norteFinalParaMostrar;    // Norte final a mostrar/usar en la tabla

                                // Conversion applies only while the checkbox is both checked and
                                // shown, that is in coordinates mode with CRTM05 selected.
                                if (this.chkConvertirACRTM05 != null && this.chkConvertirACRTM05.Checked && this.chkConvertirACRTM05.Visible)
                                {
                                    // PASO 1: Las coordenadas leídas (CRTM05) se convierten a CR-SIRGAS 2014.59, como al marcar la casilla.
                                    GeoUtils.CRTM05_Proyectado_a_SIRGAS2014_59(norteNum, esteNum, alturaNum, out norteFinalParaMostrar, out esteFinalParaMostrar, out _);

                                    // PASO 2: Latitud/Longitud de la tabla se calculan de las coordenadas convertidas.
                                    GeoUtils.CRTM05_Proyectadas_a_Geograficas(norteFinalParaMostrar, esteFinalParaMostrar, GeoUtils.a_grs, GeoUtils.f_grs, out latFinal, out lonFinal);
                                }
                                else
                                {
                                    // Las coordenadas leídas ya están en CRTM05; solo se obtiene su equivalente geográfico.
                                    CRTM05toWGS84(norteNum, esteNum, out latFinal, out lonFinal);
                                    // Without conversion, the table and PuntosCoordenadas keep the
                                    // values exactly as read.
                                    esteFinalParaMostrar = esteNum; // El este se muestra según se leyó
                                    norteFinalParaMostrar = norteNum;   // El norte se muestra según se leyó
                                }

                                // Añadir la entrada en PuntosCoordenadas con las coordenadas CRTM05 finales (Este, Norte, Altura)
                                PuntosCoordenadas.Add(new Point3d(esteFinalParaMostrar, norteFinalParaMostrar, alturaNum));


                                // Añadir a la tabla DataGridView (valores geográficos y CRTM05)
                                dataGridViewTramos.Rows.Add(
                                    $"Punto {PuntosCoordenadas.Count}",
                                    latFinal.ToString("0.00000000", CultureInfo.InvariantCulture), // Columna Latitud (geográfica final)
                                    lonFinal.ToString("0.00000000", CultureInfo.InvariantCulture), // Columna Longitud (geográfica final)
                                    norteFinalParaMostrar.ToString("0.000", CultureInfo.InvariantCulture), // Columna Norte (CRTM05 final para mostrar)
                                    esteFinalParaMostrar.ToString("0.000", CultureInfo.InvariantCulture),  // Columna Este (CRTM05 final para mostrar)
                                    alturaNum.ToString("0.000", CultureInfo.InvariantCulture)             // Columna Altura
                                );

                                // Counts only stored points, so the summary can show how many
                                // entries were dropped.
                                importedCount++;
                            }
                        }

                        // For example, four entries with one unreadable north give "Se importaron
                        // 3 de 4".
                        MessageBox.Show(
                            $"Se importaron {importedCount} de {coordenadas.Count} coordenadas desde la imagen.",
                            "OCR Completado",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information
                        );

                        // The area covers all points in the list, including those entered before
                        // the import.
                        if (PuntosCoordenadas.Count >= 3)
                        {
                            double area = CalcularAreaCoordenadas();
                            if (lblArea != null)
                                lblArea.Text = $"ÁREA (aprox.): {area:0.##} m²";
                        }
                        else if (lblArea != null)
                        {
                            lblArea.Text = "";
                        }
                    }
                    else if (coordenadas != null && coordenadas.Count == 0)
                    {
                        // An empty result gets its own message; a null list shows nothing.
                        MessageBox.Show(
                            "No se detectaron coordenadas en la imagen.",
                            "OCR",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Adds one entry from the visible input boxes. Coordinates mode converts between CRTM05
        /// and latitude/longitude so that both appear in the row. Leg modes turn the GMS, decimal
        /// or rumbo input into an azimuth in [0, 360) and pair it with the distance. Every invalid
        /// value shows a warning and returns before any list or row changes, and only a successful
        /// add refreshes the area and clears the inputs.
        /// </summary>
        private void BtnAgregar_Click(object sender, EventArgs e)
        {
            // --- MODO COORDENADAS ---
            if (rbCoordenadas.Checked)
            {
                double alturaNum = 0.0;
                // An empty height box is allowed and means 0; only non-empty text that does not
                // parse is rejected.
                if (!string.IsNullOrWhiteSpace(txtAltura.Text) && !double.TryParse(txtAltura.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out alturaNum))
                {
                    MessageBox.Show("Ingrese un valor numérico válido para Altura (opcional).", "Error de Altura", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtAltura.Focus(); return;
                }

                // --- CRTM05 ---
                if (cmbTipoCoord.SelectedIndex == 0)
                {
                    // Both values must parse before anything is stored; no range check is made on
                    // projected metres.
                    if (!double.TryParse(txtNorte.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double norteUser) ||
                        !double.TryParse(txtEste.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double esteUser))
                    {
                        MessageBox.Show("Norte y Este deben ser valores numéricos válidos.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    double latOut, lonOut;
                    // The geographic values are only for the table; the stored point keeps the
                    // typed north/east.
                    CRTM05toWGS84(norteUser, esteUser, out latOut, out lonOut);

                    // The same typed point goes to both lists, so with conversion off the
                    // displayed and original coordinates start identical.
                    var puntoOriginal = new Point3d(esteUser, norteUser, alturaNum);
                    PuntosOriginales.Add(puntoOriginal);
                    PuntosCoordenadas.Add(puntoOriginal);

                    dataGridViewTramos.Rows.Add(
                        $"Punto {PuntosCoordenadas.Count}",
                        latOut.ToString("0.00000000", CultureInfo.InvariantCulture),
                        lonOut.ToString("0.00000000", CultureInfo.InvariantCulture),
                        norteUser.ToString("0.000", CultureInfo.InvariantCulture),
                        esteUser.ToString("0.000", CultureInfo.InvariantCulture),
                        alturaNum.ToString("0.000", CultureInfo.InvariantCulture)
                    );
                }

                // --- Lat/Lon Decimales O Lat/Lon GMS ---
                else if (cmbTipoCoord.SelectedIndex == 1 || cmbTipoCoord.SelectedIndex == 2)
                {
                    // Both branches below must yield decimal latitude/longitude before the shared
                    // projection step.
                    double nLat, nLon;

                    if (cmbTipoCoord.SelectedIndex == 1)
                    {
                        if (!double.TryParse(txtLat.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out nLat) ||
                            !double.TryParse(txtLon.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out nLon))
                        {
                            MessageBox.Show("Latitud y Longitud deben ser valores numéricos válidos.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }

                        // --- VALIDACIÓN DE RANGO PARA DECIMALES ---
                        if (nLat < -90 || nLat > 90)
                        {
                            MessageBox.Show("La latitud debe estar entre -90 y 90 grados.", "Error de Rango", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            txtLat.Focus(); txtLat.SelectAll();
                            return;
                        }
                        if (nLon < -180 || nLon > 180)
                        {
                            MessageBox.Show("La longitud debe estar entre -180 y 180 grados.", "Error de Rango", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            txtLon.Focus(); txtLon.SelectAll();
                            return;
                        }
                        // --- FIN VALIDACIÓN ---
                    }
                    else // Lat/Lon GMS
                    {
                        // The fallbacks only prevent null text; the check below still rejects a
                        // combo with nothing selected.
                        string latHemFull = cmbLatHemisferio.SelectedItem?.ToString() ?? "N/+";
                        string lonHemFull = cmbLonHemisferio.SelectedItem?.ToString() ?? "W/-";

                        // The fallbacks keep both strings non-empty, so it is the SelectedItem
                        // null tests that reject an unselected combo.
                        if (string.IsNullOrEmpty(latHemFull) || string.IsNullOrEmpty(lonHemFull) || cmbLatHemisferio.SelectedItem == null || cmbLonHemisferio.SelectedItem == null)
                        {
                            MessageBox.Show("Por favor, seleccione los hemisferios para Latitud y Longitud.", "Hemisferio no seleccionado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }

                        // For example 9° 56' 30.5" with N/+ gives 9.94180556, and 84° 5' 0" with
                        // W/- gives -84.08333333.
                        if (!TryConvertirGMSADecimal(txtLatG.Text, txtLatM.Text, txtLatS.Text, latHemFull, out nLat) ||
                            !TryConvertirGMSADecimal(txtLonG.Text, txtLonM.Text, txtLonS.Text, lonHemFull, out nLon))
                        { 
                            MessageBox.Show("Error al convertir Lat/Lon GMS a decimal.", "Error de Conversión GMS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }

                        // --- VALIDACIÓN DE RANGO PARA GMS (DESPUÉS DE CONVERTIR) ---
                        if (nLat < -90 || nLat > 90)
                        {
                            MessageBox.Show("La latitud convertida debe estar entre -90 y 90 grados.", "Error de Rango (GMS)", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        if (nLon < -180 || nLon > 180)
                        {
                            MessageBox.Show("La longitud convertida debe estar entre -180 y 180 grados.", "Error de Rango (GMS)", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        // --- FIN VALIDACIÓN ---
                    }

                    // --- CONVERSIÓN REAL ---
                    double nCRTM05, eCRTM05;
                    // Latitude/longitude are projected to CRTM05 so the stored point uses the same
                    // X = Este, Y = Norte metres as the other modes.
                    SIRGAStoCRTM05(nLat, nLon, out nCRTM05, out eCRTM05);

                    var puntoOriginal = new Point3d(eCRTM05, nCRTM05, alturaNum); // X=Este, Y=Norte
                    PuntosOriginales.Add(puntoOriginal);
                    PuntosCoordenadas.Add(puntoOriginal);

                    dataGridViewTramos.Rows.Add(
                        $"Punto {PuntosCoordenadas.Count}",
                        nLat.ToString("0.00000000", CultureInfo.InvariantCulture),
                        nLon.ToString("0.00000000", CultureInfo.InvariantCulture),
                        nCRTM05.ToString("0.000", CultureInfo.InvariantCulture),
                        eCRTM05.ToString("0.000", CultureInfo.InvariantCulture),
                        alturaNum.ToString("0.000", CultureInfo.InvariantCulture)
                    );
                }
            }
            // --- MODO AZIMUT/RUMBO Y DISTANCIA ---
            else
            {
                double azimutDecimalFinal = 0;
                string rumboDisplayStringParaTabla = "";
                // The distance is checked first, so every leg format shares the rule that it must
                // parse and be greater than 0.
                if (!double.TryParse(txtDistancia.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double distVal) || distVal <= 0)
                {
                    MessageBox.Show("Por favor, ingrese una distancia válida y positiva.", "Entrada Inválida: Distancia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtDistancia.Focus(); txtDistancia.SelectAll(); return;
                }

                if (rbGMS.Checked)
                {
                    // Degrees must lie in [0, 360) and minutes in [0, 60). Minutes are required,
                    // and a decimal comma is read as a decimal point, as in the seconds box.
                    if (!double.TryParse(txtGrados.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double g) || g < 0 || g >= 360 || !double.TryParse(txtMinutos.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double m) || m < 0 || m >= 60)
                    { MessageBox.Show("Valores de Grados (0-359) o Minutos (0-59) inválidos.", "Error GMS", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    // Seconds are optional: an empty box counts as 0.
                    double s = 0;
                    if (!string.IsNullOrWhiteSpace(txtSegundos.Text) && (!double.TryParse(txtSegundos.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out s) || s < 0 || s >= 60))
                    { MessageBox.Show("Segundos (0-59.99) inválidos.", "Error GMS", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    // For example 45, 30, 15 gives 45 + 0.5 + 0.0041667 = 45.50416667; the
                    // normalization leaves values already below 360 unchanged.
                    azimutDecimalFinal = g + (m / 60.0) + (s / 3600.0); azimutDecimalFinal = (azimutDecimalFinal % 360.0 + 360.0) % 360.0;
                }
                else if (rbDecimal.Checked)
                {
                    if (!double.TryParse(txtAzimutDecimal.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double az)) { MessageBox.Show("Azimut decimal inválido.", "Error Decimal", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtAzimutDecimal.Focus(); txtAzimutDecimal.SelectAll(); return; }
                    // Any number is accepted and folded into range: -30 becomes 330 and 370
                    // becomes 10.
                    azimutDecimalFinal = (az % 360.0 + 360.0) % 360.0;
                }
                else if (rbRumbo.Checked)
                {
                    // SelectedItem can be null when nothing is selected, so both letters are
                    // checked before use.
                    string cI = cmbCuadranteInicio.SelectedItem?.ToString(), cF = cmbCuadranteFin.SelectedItem?.ToString();
                    if (string.IsNullOrWhiteSpace(cI) || string.IsNullOrWhiteSpace(cF)) { MessageBox.Show("Seleccione cuadrantes.", "Error Rumbo", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    if (!double.TryParse(txtGradosRumbo.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double gd) || gd < 0 || gd >= 90 || !double.TryParse(txtMinutosRumbo.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double mn) || mn < 0 || mn >= 60)
                    { MessageBox.Show("Valores de Grados (0-89) o Minutos (0-59) de Rumbo inválidos.", "Error Rumbo", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    double sg = 0;
                    if (!string.IsNullOrWhiteSpace(txtSegundosRumbo.Text) && (!double.TryParse(txtSegundosRumbo.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out sg) || sg < 0 || sg >= 60))
                    { MessageBox.Show("Segundos de Rumbo (0-59.99) inválidos.", "Error Rumbo", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    // Each part has been checked on its own; this also rejects a combined angle
                    // that reaches 90°.
                    double rGMS = gd + (mn / 60.0) + (sg / 3600.0); if (rGMS >= 90.0) { MessageBox.Show("El ángulo de rumbo (G+M+S) debe ser menor a 90°.", "Error Rumbo", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    rumboDisplayStringParaTabla = $"{cI} {Convert.ToInt32(gd)}°{Convert.ToInt32(mn)}'{sg.ToString("0.##", CultureInfo.InvariantCulture)}\" {cF}";
                    // The quadrant maps the bearing onto the circle: N 30 E is 30°, S 30 E is
                    // 150°, S 30 O is 210°, N 30 O is 330°.
                    if (cI == "N" && cF == "E") azimutDecimalFinal = rGMS;
                    else if (cI == "S" && cF == "E") azimutDecimalFinal = 180.0 - rGMS;
                    else if (cI == "S" && cF == "O") azimutDecimalFinal = 180.0 + rGMS;
                    else if (cI == "N" && cF == "O") azimutDecimalFinal = 360.0 - rGMS;
                    else { MessageBox.Show("Combinación de cuadrantes inválida.", "Error Rumbo", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    // N 0 O gives 360 - 0 = 360, which folds back to 0.
                    azimutDecimalFinal = (azimutDecimalFinal % 360.0 + 360.0) % 360.0;
                }
                else { MessageBox.Show("Seleccione un formato de entrada (GMS, Decimal o Rumbo).", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                // The leg is added to the list before its row, and both use Tramos.Count for the
                // label, so the row reads "Línea n" for the n-th leg.
                var tramo = new TramoAzimut { AzimutDecimal = azimutDecimalFinal, Distancia = distVal };
                this.Tramos.Add(tramo);

                // Rumbo rows show the bearing text in both angle columns; azimuth rows show
                // decimal and GMS forms of the same value.
                if (rbRumbo.Checked)
                    dataGridViewTramos.Rows.Add($"Línea {Tramos.Count}", rumboDisplayStringParaTabla, rumboDisplayStringParaTabla, distVal.ToString("0.###", CultureInfo.InvariantCulture));
                else
                    dataGridViewTramos.Rows.Add($"Línea {Tramos.Count}", azimutDecimalFinal.ToString("0.####", CultureInfo.InvariantCulture), ConvertDecimalToGMSString(azimutDecimalFinal), distVal.ToString("0.###", CultureInfo.InvariantCulture));
            }

            // --- CÁLCULO DE ÁREA ---
            if (!rbCoordenadas.Checked && Tramos.Count >= 3)
            {
                double area = CalcularArea();
                if (lblArea != null) lblArea.Text = string.Format("ÁREA (aprox.): {0:0.##} m²", area);
            }
            else if (rbCoordenadas.Checked && PuntosCoordenadas.Count >= 3)
            {
                double areaCoords = CalcularAreaCoordenadas();
                if (lblArea != null) lblArea.Text = string.Format("ÁREA (aprox.): {0:0.##} m²", areaCoords);
            }
            else if (lblArea != null) lblArea.Text = "";

            // Inputs are cleared only after a successful add; the early returns above keep the
            // typed values for correction.
            LimpiarEntradas();
        }

        /// <summary>
        /// Converts separate degree, minute and second boxes into signed decimal degrees. Degrees
        /// and minutes must be whole numbers, seconds may be decimal or blank, minutes and seconds
        /// must lie in [0, 60), and degrees must not be negative. The hemisphere's first letter
        /// sets the sign: 9°56'30.5" with "S/-" gives -9.94180556.
        /// </summary>
        public static bool TryConvertirGMSADecimal(string gStr, string mStr, string sStr, string hemisferioCompleto, out double valorDecimal)
        {
            valorDecimal = 0;
            int g = 0, m = 0;
            double s = 0.0;

            // NumberStyles.Integer rejects a degree value such as "9.5"; fractional degrees are
            // not accepted here.
            if (string.IsNullOrWhiteSpace(gStr) || !int.TryParse(gStr.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out g)) return false;
            if (string.IsNullOrWhiteSpace(mStr) || !int.TryParse(mStr.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out m)) return false;
            if (string.IsNullOrWhiteSpace(sStr)) s = 0.0;
            else if (!double.TryParse(sStr.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out s)) return false;

            // Degrees have no upper limit here; BtnAgregar_Click checks the latitude and longitude
            // ranges after conversion.
            if (m < 0 || m >= 60 || s < 0 || s >= 60 || g < 0) return false;

            valorDecimal = Math.Abs(g) + m / 60.0 + s / 3600.0;

            if (!string.IsNullOrEmpty(hemisferioCompleto))
            {
                // Only the first character counts: "N/+" gives N and "W/-" gives W.
                string hemAbrev = hemisferioCompleto.Substring(0, 1).ToUpperInvariant();
                // S, W and the Spanish O make the value negative; a value of exactly 0 stays 0.
                if ((hemAbrev == "S" || hemAbrev == "W" || hemAbrev == "O") && valorDecimal > 0) // 'O' para Oeste en español
                    valorDecimal = -valorDecimal;
            }
            return true;
        }

        /// <summary>
        /// Formats an angle as degrees, minutes and seconds with up to two decimals for seconds,
        /// after folding it into [0, 360): -10.5 gives "349° 30' 0"". NaN or infinity gives
        /// "Inválido".
        /// </summary>
        public static string ConvertDecimalToGMSString(double decimalDegrees)
        {
            if (double.IsNaN(decimalDegrees) || double.IsInfinity(decimalDegrees)) return "Inválido";

            string prefix = ""; // Los azimutes siempre son positivos 0-360
            decimalDegrees = (decimalDegrees % 360.0 + 360.0) % 360.0;

            // 45.5083333 splits into 45°, 30.5 minutes, so 30' and 30".
            int grados = (int)Math.Floor(decimalDegrees);
            double minutosDecimal = (decimalDegrees - grados) * 60.0;
            int minutos = (int)Math.Floor(minutosDecimal);
            double segundos = (minutosDecimal - minutos) * 60.0;

            // Seconds within 1e-7 of 60 become a carry into minutes, and minutes into degrees, so
            // output like 59' 60" is avoided.
            if (segundos >= 59.9999999)
            {
                segundos = 0;
                minutos++;
                if (minutos >= 60)
                {
                    minutos = 0;
                    grados++;
                    if (grados >= 360) 
                    { 
                        grados -= 360; 
                    }
                }
            }
            
            // Rounding to two decimals can still produce 60: 12.999999 gives 59' 59.9964", which
            // prints "60". The second carry turns it into "13° 0' 0.00"".
            string segStr = segundos.ToString("0.##", CultureInfo.InvariantCulture);
            if (double.TryParse(segStr.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double valSeg) && valSeg >= 59.9999999)
            {
                segStr = "0.00"; minutos++;
                if (minutos >= 60)
                {
                    minutos = 0; grados++;
                    if (grados >= 360) 
                    { 
                        grados = 0; 
                    }
                }
            }
            return $"{prefix}{grados}° {minutos}' {segStr}\"";
        }

        /// <summary>
        /// Parses a rumbo typed into the grid. "S 30°15' E" and "N 30 15 0 E" give the quadrant
        /// letters from the first and last tokens and join the tokens between them as the angle. A
        /// single token such as "N45E" is split by its first and last letters. W is accepted as O,
        /// and the angle must lie in [0, 90). The result is the azimuth in [0, 360).
        /// </summary>
        private bool TryParseRumboStringToAzimut(string rumboStr, out double azimutDecimal)
        {
            azimutDecimal = 0.0;
            if (string.IsNullOrWhiteSpace(rumboStr)) return false;
            string[] parts = rumboStr.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Two tokens, such as "N 45", cannot supply both quadrant letters and an angle.
            if (parts.Length == 2) return false;
            string cuadI = parts[0].ToUpperInvariant();
            string cuadF = parts[parts.Length - 1].ToUpperInvariant();
            // Middle tokens are rejoined with spaces: "N 30 15 0 E" gives the angle text "30 15
            // 0".
            string valGMS = string.Join(" ", parts.Skip(1).Take(parts.Length - 2));

            // With one token, if the text between its first and last letters parses as a number,
            // that token supplies both quadrant letters and the value.
            if (parts.Length == 1 && parts[0].Length > 2 && double.TryParse(parts[0].Substring(1, parts[0].Length - 2), NumberStyles.Any, CultureInfo.InvariantCulture, out _))
            { cuadI = parts[0][0].ToString().ToUpperInvariant(); cuadF = parts[0][parts[0].Length - 1].ToString().ToUpperInvariant(); valGMS = parts[0].Substring(1, parts[0].Length - 2); }

            // Any other single token keeps the whole token as both letters and fails this check.
            if ((cuadI != "N" && cuadI != "S") || (cuadF != "E" && cuadF != "O" && cuadF != "W")) return false;
            if (cuadF == "W") cuadF = "O";

            double rGMS;
            // The degree-minute-second parse is tried first, then a plain number with a comma
            // decimal; both must stay below 90.
            if (!TryParseGMS(valGMS, out rGMS) || rGMS < 0 || rGMS >= 90)
            { if (!double.TryParse(valGMS.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out rGMS) || rGMS < 0 || rGMS >= 90) return false; }

            if (cuadI == "N" && cuadF == "E") azimutDecimal = rGMS;
            else if (cuadI == "S" && cuadF == "E") azimutDecimal = 180.0 - rGMS;
            else if (cuadI == "S" && cuadF == "O") azimutDecimal = 180.0 + rGMS;
            else if (cuadI == "N" && cuadF == "O") azimutDecimal = 360.0 - rGMS;
            else return false;
            // The switch above already gives values in [0, 360]; this maps N 0 O from 360 to 0.
            azimutDecimal = (azimutDecimal % 360.0 + 360.0) % 360.0;
            return true;
        }
        /// <summary>
        /// Turns an azimuth into rumbo text: below 90 is N..E, below 180 is S..E with 180 - az,
        /// below 270 is S..O with az - 180, and the rest is N..O with 360 - az. For example 150
        /// gives "S 30°0'0" E" and 300 gives "N 60°0'0" O".
        /// </summary>
        private string ConvertAzimutToRumboDisplayString(double azimutDecimal)
        {
            azimutDecimal = (azimutDecimal % 360.0 + 360.0) % 360.0;
            string cI, cF; double rGMSNum;
            if (azimutDecimal >= 0 && azimutDecimal < 90) { cI = "N"; cF = "E"; rGMSNum = azimutDecimal; }
            else if (azimutDecimal >= 90 && azimutDecimal < 180) { cI = "S"; cF = "E"; rGMSNum = 180.0 - azimutDecimal; }
            else if (azimutDecimal >= 180 && azimutDecimal < 270) { cI = "S"; cF = "O"; rGMSNum = azimutDecimal - 180.0; }
            else { cI = "N"; cF = "O"; rGMSNum = 360.0 - azimutDecimal; }
            int g = (int)Math.Floor(rGMSNum);
            double mDec = (rGMSNum - g) * 60.0;
            int m = (int)Math.Floor(mDec);
            double sFull = (mDec - m) * 60.0;
            if (sFull >= 59.9999999)
            {
                sFull = 0;
                m++;
                if (m >= 60)
                {
                    m = 0;
                    g++;
                    if (g >= 90)
                    {
                        // When the carry pushes degrees to 90 with minutes and seconds at zero,
                        // degrees are held at 89.
                        g = (g == 90 && m == 0 && sFull < 0.0000001) ? 89 : g;
                    }
                }
            }
            string sS = sFull.ToString("0.##", CultureInfo.InvariantCulture);
            // Two-decimal rounding can print "60"; this second carry handles that case just as the
            // GMS formatter does.
            if (double.TryParse(sS.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double vS) && vS >= 59.9999999)
            {
                sS = "0.00"; m++;
                if (m >= 60)
                {
                    m = 0; g++;
                    if (g >= 90)
                    { 
                        g = (g == 90 && m == 0 && sFull < 0.0000001) ? 89 : g; 
                    }
                }
            }
            // There are no spaces inside the angle, so the text splits into three tokens and reads
            // back through TryParseRumboStringToAzimut.
            return $"{cI} {g}°{m}'{sS}\" {cF}";
        }
        /// <summary>
        /// Acts only in coordinates mode with CRTM05 selected and rows present. Checking the box
        /// reads each row's current north, east and height, converts them with GeoUtils, rewrites
        /// the cells and PuntosCoordenadas, and recomputes latitude/longitude. Unchecking restores
        /// each row from PuntosOriginales, which this handler never changes. The area is then
        /// refreshed from PuntosCoordenadas.
        /// </summary>
        private void chkConvertirACRTM05_CheckedChanged(object sender, EventArgs e)
        {
            if (!this.rbCoordenadas.Checked || this.cmbTipoCoord.SelectedIndex != 0 || this.dataGridViewTramos.Rows.Count == 0)
                return;

            int colLatIdx = this.dataGridViewTramos.Columns["Latitud"].Index;
            int colLonIdx = this.dataGridViewTramos.Columns["Longitud"].Index;
            int colNorteIdx = this.dataGridViewTramos.Columns["Norte"].Index;
            int colEsteIdx = this.dataGridViewTramos.Columns["Este"].Index;
            int colAlturaIdx = this.dataGridViewTramos.Columns["Altura"].Index;

            for (int i = 0; i < this.dataGridViewTramos.Rows.Count; i++)
            {
                DataGridViewRow row = this.dataGridViewTramos.Rows[i];
                // The grid has no placeholder new row, so every row here is a data row.
                if (row.IsNewRow) continue;

                if (this.chkConvertirACRTM05.Checked)
                {
                    // Tomar Norte/Este de la tabla y convertir a CR-SIRGAS 2014.59
                    if (double.TryParse(row.Cells[colNorteIdx].Value?.ToString().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double norteTabla) &&
                        double.TryParse(row.Cells[colEsteIdx].Value?.ToString().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double esteTabla))
                    {
                        double altTabla;
                        // A blank or unreadable height converts as 0 and is written back as
                        // "0.000".
                        double.TryParse(row.Cells[colAlturaIdx].Value?.ToString().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out altTabla);
                        double nCRTM05;
                        double eCRTM05;
                        double h;

                        GeoUtils.CRTM05_Proyectado_a_SIRGAS2014_59(norteTabla, esteTabla, altTabla, out nCRTM05, out eCRTM05, out h);

                        row.Cells[colNorteIdx].Value = nCRTM05.ToString("0.000", CultureInfo.InvariantCulture);  // Norte
                        row.Cells[colEsteIdx].Value = eCRTM05.ToString("0.000", CultureInfo.InvariantCulture);  // Este
                        row.Cells[colAlturaIdx].Value = altTabla.ToString("0.000", CultureInfo.InvariantCulture);  // Altura

                        // Recalcular Lat/Lon para mantener consistencia
                        double latOut, lonOut;
                        GeoUtils.CRTM05_Proyectadas_a_Geograficas(nCRTM05, eCRTM05, GeoUtils.a_grs, GeoUtils.f_grs, out latOut, out lonOut);
                        row.Cells[colLatIdx].Value = latOut.ToString("0.00000000", CultureInfo.InvariantCulture);
                        row.Cells[colLonIdx].Value = lonOut.ToString("0.00000000", CultureInfo.InvariantCulture);
                        // The area list follows the converted values, while PuntosOriginales keeps
                        // the pre-conversion ones for a later uncheck.
                        if (i < this.PuntosCoordenadas.Count)
                            this.PuntosCoordenadas[i] = new Point3d(eCRTM05, nCRTM05, altTabla);
                    }
                }
                else
                {
                    // Tomar desde PuntosOriginales (CRTM05 originales) y mostrarlos redondeados
                    if (i < this.PuntosOriginales.Count)
                    {
                        // Restoring from the stored originals rather than undoing the conversion
                        // avoids drift from repeated round trips.
                        Point3d original = this.PuntosOriginales[i];

                        row.Cells[colNorteIdx].Value = original.Y.ToString("0.000", CultureInfo.InvariantCulture);
                        row.Cells[colEsteIdx].Value = original.X.ToString("0.000", CultureInfo.InvariantCulture);
                        row.Cells[colAlturaIdx].Value = original.Z.ToString("0.000", CultureInfo.InvariantCulture);

                        double latOut, lonOut;
                        GeoUtils.CRTM05_Proyectadas_a_Geograficas(original.Y, original.X, GeoUtils.a_grs, GeoUtils.f_grs, out latOut, out lonOut);
                        row.Cells[colLatIdx].Value = latOut.ToString("0.00000000", CultureInfo.InvariantCulture);
                        row.Cells[colLonIdx].Value = lonOut.ToString("0.00000000", CultureInfo.InvariantCulture);

                        // Guardar para coherencia con los objetos del área
                        if (i < this.PuntosCoordenadas.Count)
                            this.PuntosCoordenadas[i] = original;
                    }
                }
            }

            // With fewer than three points the label keeps its previous text.
            if (this.PuntosCoordenadas.Count >= 3)
                this.lblArea.Text = $"ÁREA (aprox.): {CalcularAreaCoordenadas():0.##} m²";
        }

        private void lblLonS_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Standard form disposal: the components container is released when present, then the base
        /// class disposes the controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out every control, fills the coordinate-type and hemisphere lists, and
        /// wires the radio, combo and button handlers; the CellEndEdit and checkbox handlers are
        /// attached in the constructor. EditOnEnter starts a cell edit when the cell is entered,
        /// and AcceptButton makes Enter trigger BtnAgregar_Click.
        /// </summary>
        private void InitializeComponent()
        {
            this.dataGridViewTramos = new DataGridView();
            this.lblArea = new Label();
            this.lblFormatoAzimut = new Label();
            this.rbGMS = new RadioButton();
            this.rbDecimal = new RadioButton();
            this.rbRumbo = new RadioButton();
            this.rbCoordenadas = new RadioButton();
            this.lblTipoCoord = new Label();
            this.cmbTipoCoord = new ComboBox();
            this.gbGMS = new GroupBox();
            this.txtSegundos = new TextBox();
            this.lblSegundos = new Label();
            this.txtMinutos = new TextBox();
            this.lblMinutos = new Label();
            this.txtGrados = new TextBox();
            this.lblGrados = new Label();
            this.gbDecimal = new GroupBox();
            this.txtAzimutDecimal = new TextBox();
            this.lblAzimutDecimalDesc = new Label();
            this.gbRumbo = new GroupBox();
            this.lblCuadranteInicio = new Label();
            this.cmbCuadranteInicio = new ComboBox();
            this.lblCuadranteFin = new Label();
            this.cmbCuadranteFin = new ComboBox();
            this.lblGradosRumbo = new Label();
            this.txtGradosRumbo = new TextBox();
            this.lblMinutosRumbo = new Label();
            this.txtMinutosRumbo = new TextBox();
            this.lblSegundosRumbo = new Label();
            this.txtSegundosRumbo = new TextBox();
            this.gbCoordenadas = new GroupBox();
            this.lblNorte = new Label();
            this.txtNorte = new TextBox();
            this.lblEste = new Label();
            this.txtEste = new TextBox();
            this.lblAltura = new Label();
            this.txtAltura = new TextBox();
            this.lblLat = new Label();
            this.txtLat = new TextBox();
            this.lblLon = new Label();
            this.txtLon = new TextBox();
            this.lblLatG = new Label();
            this.txtLatG = new TextBox();
            this.lblLatM = new Label();
            this.txtLatM = new TextBox();
            this.lblLatS = new Label();
            this.txtLatS = new TextBox();
            this.cmbLatHemisferio = new ComboBox();
            this.lblLonG = new Label();
            this.txtLonG = new TextBox();
            this.lblLonM = new Label();
            this.txtLonM = new TextBox();
            this.lblLonS = new Label();
            this.txtLonS = new TextBox();
            this.cmbLonHemisferio = new ComboBox();
            this.chkConvertirACRTM05 = new CheckBox();
            this.lblDistanciaDesc = new Label();
            this.txtDistancia = new TextBox();
            this.btnAgregar = new Button();
            this.btnEliminar = new Button();
            this.btnCerrar = new Button();
            this.btnReporteErrorCierre = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewTramos)).BeginInit();
            this.gbGMS.SuspendLayout();
            this.gbDecimal.SuspendLayout();
            this.gbRumbo.SuspendLayout();
            this.gbCoordenadas.SuspendLayout();
            this.SuspendLayout();
            // 
            // dataGridViewTramos
            // 
            this.dataGridViewTramos.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewTramos.EditMode = DataGridViewEditMode.EditOnEnter;
            this.dataGridViewTramos.Font = new Font("Segoe UI", 11F);
            this.dataGridViewTramos.Location = new Point(15, 15);
            this.dataGridViewTramos.Name = "dataGridViewTramos";
            this.dataGridViewTramos.RowHeadersVisible = false;
            this.dataGridViewTramos.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.dataGridViewTramos.Size = new Size(760, 470);
            this.dataGridViewTramos.TabIndex = 0;
            // 
            // lblArea
            // 
            this.lblArea.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            this.lblArea.ForeColor = Color.DarkRed;
            this.lblArea.Location = new Point(18, 490);
            this.lblArea.Name = "lblArea";
            this.lblArea.Size = new Size(400, 22);
            this.lblArea.TabIndex = 1;
            // 
            // lblFormatoAzimut
            // 
            this.lblFormatoAzimut.AutoSize = true;
            this.lblFormatoAzimut.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            this.lblFormatoAzimut.Location = new Point(800, 20);
            this.lblFormatoAzimut.Name = "lblFormatoAzimut";
            this.lblFormatoAzimut.Size = new Size(130, 20);
            this.lblFormatoAzimut.TabIndex = 2;
            this.lblFormatoAzimut.Text = "Formato Ingreso:";
            // 
            // rbGMS
            // 
            this.rbGMS.AutoSize = true;
            this.rbGMS.Font = new Font("Segoe UI", 11F);
            this.rbGMS.Location = new Point(803, 50);
            this.rbGMS.Name = "rbGMS";
            this.rbGMS.Size = new Size(109, 24);
            this.rbGMS.TabIndex = 3;
            this.rbGMS.TabStop = true;
            this.rbGMS.Text = "Azimut GMS";
            this.rbGMS.UseVisualStyleBackColor = true;
            this.rbGMS.CheckedChanged += new EventHandler(this.RbFormatoAzimut_CheckedChanged);
            // 
            // rbDecimal
            // 
            this.rbDecimal.AutoSize = true;
            this.rbDecimal.Font = new Font("Segoe UI", 11F);
            this.rbDecimal.Location = new Point(803, 80);
            this.rbDecimal.Name = "rbDecimal";
            this.rbDecimal.Size = new Size(133, 24);
            this.rbDecimal.TabIndex = 4;
            this.rbDecimal.TabStop = true;
            this.rbDecimal.Text = "Azimut Decimal";
            this.rbDecimal.UseVisualStyleBackColor = true;
            this.rbDecimal.CheckedChanged += new EventHandler(this.RbFormatoAzimut_CheckedChanged);
            // 
            // rbRumbo
            // 
            this.rbRumbo.AutoSize = true;
            this.rbRumbo.Font = new Font("Segoe UI", 11F);
            this.rbRumbo.Location = new Point(803, 110);
            this.rbRumbo.Name = "rbRumbo";
            this.rbRumbo.Size = new Size(81, 24);
            this.rbRumbo.TabIndex = 5;
            this.rbRumbo.TabStop = true;
            this.rbRumbo.Text = "Rumbos";
            this.rbRumbo.UseVisualStyleBackColor = true;
            this.rbRumbo.CheckedChanged += new EventHandler(this.RbFormatoAzimut_CheckedChanged);
            // 
            // rbCoordenadas
            // 
            this.rbCoordenadas.AutoSize = true;
            this.rbCoordenadas.Font = new Font("Segoe UI", 11F);
            this.rbCoordenadas.Location = new Point(803, 140);
            this.rbCoordenadas.Name = "rbCoordenadas";
            this.rbCoordenadas.Size = new Size(115, 24);
            this.rbCoordenadas.TabIndex = 6;
            this.rbCoordenadas.TabStop = true;
            this.rbCoordenadas.Text = "Coordenadas";
            this.rbCoordenadas.UseVisualStyleBackColor = true;
            this.rbCoordenadas.CheckedChanged += new EventHandler(this.RbFormatoAzimut_CheckedChanged);
            // 
            // lblTipoCoord
            // 
            this.lblTipoCoord.AutoSize = true;
            this.lblTipoCoord.Font = new Font("Segoe UI", 10.5F);
            this.lblTipoCoord.Location = new Point(950, 143);
            this.lblTipoCoord.Name = "lblTipoCoord";
            this.lblTipoCoord.Size = new Size(117, 19);
            this.lblTipoCoord.TabIndex = 50;
            this.lblTipoCoord.Text = "Tipo Coordenada:";
            // 
            // cmbTipoCoord
            // 
            this.cmbTipoCoord.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbTipoCoord.Font = new Font("Segoe UI", 10.5F);
            this.cmbTipoCoord.Items.AddRange(new object[] { "CRTM05", "Lat/Lon Decimales", "Lat/Lon GMS" });
            this.cmbTipoCoord.Location = new Point(1070, 140);
            this.cmbTipoCoord.Name = "cmbTipoCoord";
            this.cmbTipoCoord.Size = new Size(150, 27);
            this.cmbTipoCoord.TabIndex = 51;
            this.cmbTipoCoord.SelectedIndexChanged += new EventHandler(this.CmbTipoCoord_SelectedIndexChanged);
            // 
            // gbGMS
            // 
            this.gbGMS.Controls.Add(this.txtSegundos);
            this.gbGMS.Controls.Add(this.lblSegundos);
            this.gbGMS.Controls.Add(this.txtMinutos);
            this.gbGMS.Controls.Add(this.lblMinutos);
            this.gbGMS.Controls.Add(this.txtGrados);
            this.gbGMS.Controls.Add(this.lblGrados);
            this.gbGMS.Font = new Font("Segoe UI", 10F);
            this.gbGMS.Location = new Point(803, 170);
            this.gbGMS.Name = "gbGMS";
            this.gbGMS.Size = new Size(240, 60);
            this.gbGMS.TabIndex = 7;
            this.gbGMS.TabStop = false;
            this.gbGMS.Text = "Azimut GMS";
            // 
            // txtSegundos
            // 
            this.txtSegundos.Location = new Point(198, 22);
            this.txtSegundos.Name = "txtSegundos";
            this.txtSegundos.Size = new Size(36, 25);
            this.txtSegundos.TabIndex = 2;
            // 
            // lblSegundos
            // 
            this.lblSegundos.AutoSize = true;
            this.lblSegundos.Location = new Point(170, 25);
            this.lblSegundos.Name = "lblSegundos";
            this.lblSegundos.Size = new Size(19, 19);
            this.lblSegundos.TabIndex = 3;
            this.lblSegundos.Text = "S:";
            // 
            // txtMinutos
            // 
            this.txtMinutos.Location = new Point(118, 22);
            this.txtMinutos.Name = "txtMinutos";
            this.txtMinutos.Size = new Size(40, 25);
            this.txtMinutos.TabIndex = 1;
            // 
            // lblMinutos
            // 
            this.lblMinutos.AutoSize = true;
            this.lblMinutos.Location = new Point(90, 25);
            this.lblMinutos.Name = "lblMinutos";
            this.lblMinutos.Size = new Size(25, 19);
            this.lblMinutos.TabIndex = 4;
            this.lblMinutos.Text = "M:";
            // 
            // txtGrados
            // 
            this.txtGrados.Location = new Point(37, 22);
            this.txtGrados.Name = "txtGrados";
            this.txtGrados.Size = new Size(40, 25);
            this.txtGrados.TabIndex = 0;
            // 
            // lblGrados
            // 
            this.lblGrados.AutoSize = true;
            this.lblGrados.Location = new Point(9, 25);
            this.lblGrados.Name = "lblGrados";
            this.lblGrados.Size = new Size(22, 19);
            this.lblGrados.TabIndex = 5;
            this.lblGrados.Text = "G:";
            // 
            // gbDecimal
            // 
            this.gbDecimal.Controls.Add(this.txtAzimutDecimal);
            this.gbDecimal.Controls.Add(this.lblAzimutDecimalDesc);
            this.gbDecimal.Font = new Font("Segoe UI", 10F);
            this.gbDecimal.Location = new Point(803, 235);
            this.gbDecimal.Name = "gbDecimal";
            this.gbDecimal.Size = new Size(240, 50);
            this.gbDecimal.TabIndex = 8;
            this.gbDecimal.TabStop = false;
            this.gbDecimal.Text = "Azimut Decimal";
            // 
            // txtAzimutDecimal
            // 
            this.txtAzimutDecimal.Location = new Point(70, 20);
            this.txtAzimutDecimal.Name = "txtAzimutDecimal";
            this.txtAzimutDecimal.Size = new Size(150, 25);
            this.txtAzimutDecimal.TabIndex = 0;
            // 
            // lblAzimutDecimalDesc
            // 
            this.lblAzimutDecimalDesc.AutoSize = true;
            this.lblAzimutDecimalDesc.Location = new Point(10, 23);
            this.lblAzimutDecimalDesc.Name = "lblAzimutDecimalDesc";
            this.lblAzimutDecimalDesc.Size = new Size(55, 19);
            this.lblAzimutDecimalDesc.TabIndex = 1;
            this.lblAzimutDecimalDesc.Text = "Azimut:";
            // 
            // gbRumbo
            // 
            this.gbRumbo.Controls.Add(this.lblCuadranteInicio);
            this.gbRumbo.Controls.Add(this.cmbCuadranteInicio);
            this.gbRumbo.Controls.Add(this.lblCuadranteFin);
            this.gbRumbo.Controls.Add(this.cmbCuadranteFin);
            this.gbRumbo.Controls.Add(this.lblGradosRumbo);
            this.gbRumbo.Controls.Add(this.txtGradosRumbo);
            this.gbRumbo.Controls.Add(this.lblMinutosRumbo);
            this.gbRumbo.Controls.Add(this.txtMinutosRumbo);
            this.gbRumbo.Controls.Add(this.lblSegundosRumbo);
            this.gbRumbo.Controls.Add(this.txtSegundosRumbo);
            this.gbRumbo.Font = new Font("Segoe UI", 10F);
            this.gbRumbo.Location = new Point(803, 290);
            this.gbRumbo.Name = "gbRumbo";
            this.gbRumbo.Size = new Size(240, 75);
            this.gbRumbo.TabIndex = 9;
            this.gbRumbo.TabStop = false;
            this.gbRumbo.Text = "Rumbo";
            // 
            // lblCuadranteInicio
            // 
            this.lblCuadranteInicio.AutoSize = true;
            this.lblCuadranteInicio.Location = new Point(10, 22);
            this.lblCuadranteInicio.Name = "lblCuadranteInicio";
            this.lblCuadranteInicio.Size = new Size(44, 19);
            this.lblCuadranteInicio.TabIndex = 0;
            this.lblCuadranteInicio.Text = "Inicio:";
            // 
            // cmbCuadranteInicio
            // 
            this.cmbCuadranteInicio.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbCuadranteInicio.Location = new Point(60, 19);
            this.cmbCuadranteInicio.Name = "cmbCuadranteInicio";
            this.cmbCuadranteInicio.Size = new Size(45, 25);
            this.cmbCuadranteInicio.TabIndex = 1;
            // 
            // lblCuadranteFin
            // 
            this.lblCuadranteFin.AutoSize = true;
            this.lblCuadranteFin.Location = new Point(110, 22);
            this.lblCuadranteFin.Name = "lblCuadranteFin";
            this.lblCuadranteFin.Size = new Size(30, 19);
            this.lblCuadranteFin.TabIndex = 2;
            this.lblCuadranteFin.Text = "Fin:";
            // 
            // cmbCuadranteFin
            // 
            this.cmbCuadranteFin.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbCuadranteFin.Location = new Point(145, 19);
            this.cmbCuadranteFin.Name = "cmbCuadranteFin";
            this.cmbCuadranteFin.Size = new Size(45, 25);
            this.cmbCuadranteFin.TabIndex = 3;
            // 
            // lblGradosRumbo
            // 
            this.lblGradosRumbo.AutoSize = true;
            this.lblGradosRumbo.Location = new Point(10, 48);
            this.lblGradosRumbo.Name = "lblGradosRumbo";
            this.lblGradosRumbo.Size = new Size(22, 19);
            this.lblGradosRumbo.TabIndex = 4;
            this.lblGradosRumbo.Text = "G:";
            // 
            // txtGradosRumbo
            // 
            this.txtGradosRumbo.Location = new Point(37, 45);
            this.txtGradosRumbo.Name = "txtGradosRumbo";
            this.txtGradosRumbo.Size = new Size(36, 25);
            this.txtGradosRumbo.TabIndex = 5;
            // 
            // lblMinutosRumbo
            // 
            this.lblMinutosRumbo.AutoSize = true;
            this.lblMinutosRumbo.Location = new Point(80, 48);
            this.lblMinutosRumbo.Name = "lblMinutosRumbo";
            this.lblMinutosRumbo.Size = new Size(25, 19);
            this.lblMinutosRumbo.TabIndex = 6;
            this.lblMinutosRumbo.Text = "M:";
            // 
            // txtMinutosRumbo
            // 
            this.txtMinutosRumbo.Location = new Point(108, 45);
            this.txtMinutosRumbo.Name = "txtMinutosRumbo";
            this.txtMinutosRumbo.Size = new Size(36, 25);
            this.txtMinutosRumbo.TabIndex = 7;
            // 
            // lblSegundosRumbo
            // 
            this.lblSegundosRumbo.AutoSize = true;
            this.lblSegundosRumbo.Location = new Point(155, 48);
            this.lblSegundosRumbo.Name = "lblSegundosRumbo";
            this.lblSegundosRumbo.Size = new Size(19, 19);
            this.lblSegundosRumbo.TabIndex = 8;
            this.lblSegundosRumbo.Text = "S:";
            // 
            // txtSegundosRumbo
            // 
            this.txtSegundosRumbo.Location = new Point(183, 45);
            this.txtSegundosRumbo.Name = "txtSegundosRumbo";
            this.txtSegundosRumbo.Size = new Size(36, 25);
            this.txtSegundosRumbo.TabIndex = 9;
            // 
            // gbCoordenadas
            // 
            this.gbCoordenadas.Controls.Add(this.lblNorte);
            this.gbCoordenadas.Controls.Add(this.txtNorte);
            this.gbCoordenadas.Controls.Add(this.lblEste);
            this.gbCoordenadas.Controls.Add(this.txtEste);
            this.gbCoordenadas.Controls.Add(this.lblAltura);
            this.gbCoordenadas.Controls.Add(this.txtAltura);
            this.gbCoordenadas.Controls.Add(this.lblLat);
            this.gbCoordenadas.Controls.Add(this.txtLat);
            this.gbCoordenadas.Controls.Add(this.lblLon);
            this.gbCoordenadas.Controls.Add(this.txtLon);
            this.gbCoordenadas.Controls.Add(this.lblLatG);
            this.gbCoordenadas.Controls.Add(this.txtLatG);
            this.gbCoordenadas.Controls.Add(this.lblLatM);
            this.gbCoordenadas.Controls.Add(this.txtLatM);
            this.gbCoordenadas.Controls.Add(this.lblLatS);
            this.gbCoordenadas.Controls.Add(this.txtLatS);
            this.gbCoordenadas.Controls.Add(this.cmbLatHemisferio);
            this.gbCoordenadas.Controls.Add(this.lblLonG);
            this.gbCoordenadas.Controls.Add(this.txtLonG);
            this.gbCoordenadas.Controls.Add(this.lblLonM);
            this.gbCoordenadas.Controls.Add(this.txtLonM);
            this.gbCoordenadas.Controls.Add(this.lblLonS);
            this.gbCoordenadas.Controls.Add(this.txtLonS);
            this.gbCoordenadas.Controls.Add(this.cmbLonHemisferio);
            this.gbCoordenadas.Controls.Add(this.chkConvertirACRTM05);
            this.gbCoordenadas.Font = new Font("Segoe UI", 10F);
            this.gbCoordenadas.Location = new Point(803, 370);
            this.gbCoordenadas.Name = "gbCoordenadas";
            this.gbCoordenadas.Size = new Size(572, 197);
            this.gbCoordenadas.TabIndex = 10;
            this.gbCoordenadas.TabStop = false;
            this.gbCoordenadas.Text = "Coordenadas";
            // 
            // lblNorte
            // 
            this.lblNorte.AutoSize = true;
            this.lblNorte.Location = new Point(11, 62);
            this.lblNorte.Name = "lblNorte";
            this.lblNorte.Size = new Size(47, 19);
            this.lblNorte.TabIndex = 0;
            this.lblNorte.Text = "Norte:";
            // 
            // txtNorte
            // 
            this.txtNorte.Location = new Point(67, 56);
            this.txtNorte.Name = "txtNorte";
            this.txtNorte.Size = new Size(91, 25);
            this.txtNorte.TabIndex = 1;
            // 
            // lblEste
            // 
            this.lblEste.AutoSize = true;
            this.lblEste.Location = new Point(164, 62);
            this.lblEste.Name = "lblEste";
            this.lblEste.Size = new Size(37, 19);
            this.lblEste.TabIndex = 2;
            this.lblEste.Text = "Este:";
            // 
            // txtEste
            // 
            this.txtEste.Location = new Point(198, 56);
            this.txtEste.Name = "txtEste";
            this.txtEste.Size = new Size(85, 25);
            this.txtEste.TabIndex = 3;
            // 
            // lblAltura
            // 
            this.lblAltura.AutoSize = true;
            this.lblAltura.Location = new Point(300, 62);
            this.lblAltura.Name = "lblAltura";
            this.lblAltura.Size = new Size(49, 19);
            this.lblAltura.TabIndex = 4;
            this.lblAltura.Text = "Altura:";
            // 
            // txtAltura
            // 
            this.txtAltura.Location = new Point(352, 56);
            this.txtAltura.Name = "txtAltura";
            this.txtAltura.Size = new Size(60, 25);
            this.txtAltura.TabIndex = 5;
            // 
            // lblLat
            // 
            this.lblLat.AutoSize = true;
            this.lblLat.Location = new Point(11, 62);
            this.lblLat.Name = "lblLat";
            this.lblLat.Size = new Size(55, 19);
            this.lblLat.TabIndex = 6;
            this.lblLat.Text = "Latitud:";
            // 
            // txtLat
            // 
            this.txtLat.Location = new Point(64, 56);
            this.txtLat.Name = "txtLat";
            this.txtLat.Size = new Size(80, 25);
            this.txtLat.TabIndex = 7;
            // 
            // lblLon
            // 
            this.lblLon.AutoSize = true;
            this.lblLon.Location = new Point(147, 62);
            this.lblLon.Name = "lblLon";
            this.lblLon.Size = new Size(67, 19);
            this.lblLon.TabIndex = 8;
            this.lblLon.Text = "Longitud:";
            // 
            // txtLon
            // 
            this.txtLon.Location = new Point(214, 56);
            this.txtLon.Name = "txtLon";
            this.txtLon.Size = new Size(80, 25);
            this.txtLon.TabIndex = 9;
            // 
            // lblLatG
            // 
            this.lblLatG.AutoSize = true;
            this.lblLatG.Location = new Point(20, 21);
            this.lblLatG.Name = "lblLatG";
            this.lblLatG.Size = new Size(45, 19);
            this.lblLatG.TabIndex = 10;
            this.lblLatG.Text = "Lat G:";
            // 
            // txtLatG
            // 
            this.txtLatG.Location = new Point(60, 18);
            this.txtLatG.Name = "txtLatG";
            this.txtLatG.Size = new Size(44, 25);
            this.txtLatG.TabIndex = 11;
            // 
            // lblLatM
            // 
            this.lblLatM.AutoSize = true;
            this.lblLatM.Location = new Point(104, 21);
            this.lblLatM.Name = "lblLatM";
            this.lblLatM.Size = new Size(25, 19);
            this.lblLatM.TabIndex = 12;
            this.lblLatM.Text = "M:";
            // 
            // txtLatM
            // 
            this.txtLatM.Location = new Point(129, 18);
            this.txtLatM.Name = "txtLatM";
            this.txtLatM.Size = new Size(36, 25);
            this.txtLatM.TabIndex = 13;
            // 
            // lblLatS
            // 
            this.lblLatS.AutoSize = true;
            this.lblLatS.Location = new Point(170, 21);
            this.lblLatS.Name = "lblLatS";
            this.lblLatS.Size = new Size(19, 19);
            this.lblLatS.TabIndex = 14;
            this.lblLatS.Text = "S:";
            // 
            // txtLatS
            // 
            this.txtLatS.Location = new Point(189, 18);
            this.txtLatS.Name = "txtLatS";
            this.txtLatS.Size = new Size(40, 25);
            this.txtLatS.TabIndex = 15;
            // 
            // cmbLatHemisferio
            // 
            this.cmbLatHemisferio.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbLatHemisferio.Font = new Font("Segoe UI", 10F);
            this.cmbLatHemisferio.FormattingEnabled = true;
            this.cmbLatHemisferio.Items.AddRange(new object[] { "N/+", "S/-" });
            this.cmbLatHemisferio.Location = new Point(235, 18);
            this.cmbLatHemisferio.Name = "cmbLatHemisferio";
            this.cmbLatHemisferio.Size = new Size(48, 25);
            this.cmbLatHemisferio.TabIndex = 23;
            // 
            // lblLonG
            // 
            this.lblLonG.AutoSize = true;
            this.lblLonG.Location = new Point(285, 21);
            this.lblLonG.Name = "lblLonG";
            this.lblLonG.Size = new Size(49, 19);
            this.lblLonG.TabIndex = 16;
            this.lblLonG.Text = "Lon G:";
            // 
            // txtLonG
            // 
            this.txtLonG.Location = new Point(331, 18);
            this.txtLonG.Name = "txtLonG";
            this.txtLonG.Size = new Size(46, 25);
            this.txtLonG.TabIndex = 17;
            // 
            // lblLonM
            // 
            this.lblLonM.AutoSize = true;
            this.lblLonM.Location = new Point(378, 21);
            this.lblLonM.Name = "lblLonM";
            this.lblLonM.Size = new Size(25, 19);
            this.lblLonM.TabIndex = 18;
            this.lblLonM.Text = "M:";
            // 
            // txtLonM
            // 
            this.txtLonM.Location = new Point(400, 18);
            this.txtLonM.Name = "txtLonM";
            this.txtLonM.Size = new Size(42, 25);
            this.txtLonM.TabIndex = 19;
            // 
            // lblLonS
            // 
            this.lblLonS.AutoSize = true;
            this.lblLonS.Location = new Point(448, 21);
            this.lblLonS.Name = "lblLonS";
            this.lblLonS.Size = new Size(19, 19);
            this.lblLonS.TabIndex = 20;
            this.lblLonS.Text = "S:";
            this.lblLonS.Click += new EventHandler(this.lblLonS_Click);
            // 
            // txtLonS
            // 
            this.txtLonS.Location = new Point(463, 18);
            this.txtLonS.Name = "txtLonS";
            this.txtLonS.Size = new Size(40, 25);
            this.txtLonS.TabIndex = 21;
            // 
            // cmbLonHemisferio
            // 
            this.cmbLonHemisferio.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbLonHemisferio.Font = new Font("Segoe UI", 10F);
            this.cmbLonHemisferio.FormattingEnabled = true;
            this.cmbLonHemisferio.Items.AddRange(new object[] { "W/-", "E/+" });
            this.cmbLonHemisferio.Location = new Point(518, 18);
            this.cmbLonHemisferio.Name = "cmbLonHemisferio";
            this.cmbLonHemisferio.Size = new Size(48, 25);
            this.cmbLonHemisferio.TabIndex = 24;
            // 
            // chkConvertirACRTM05
            // 
            this.chkConvertirACRTM05.AutoSize = true;
            this.chkConvertirACRTM05.Font = new Font("Segoe UI", 10F);
            this.chkConvertirACRTM05.Location = new Point(14, 150);
            this.chkConvertirACRTM05.Name = "chkConvertirACRTM05";
            this.chkConvertirACRTM05.Size = new Size(413, 23);
            this.chkConvertirACRTM05.TabIndex = 22;
            this.chkConvertirACRTM05.Text = "Convertir coordenadas, CRSIRGAS2014.59 EPSG::8908 ";
            this.chkConvertirACRTM05.UseVisualStyleBackColor = true;
            this.chkConvertirACRTM05.Visible = true;
            // 
            // lblDistanciaDesc
            // 
            this.lblDistanciaDesc.AutoSize = true;
            this.lblDistanciaDesc.Font = new Font("Segoe UI", 11F);
            this.lblDistanciaDesc.Location = new Point(800, 570);
            this.lblDistanciaDesc.Name = "lblDistanciaDesc";
            this.lblDistanciaDesc.Size = new Size(100, 20);
            this.lblDistanciaDesc.TabIndex = 11;
            this.lblDistanciaDesc.Text = "Distancia (m):";
            // 
            // txtDistancia
            // 
            this.txtDistancia.Font = new Font("Segoe UI", 11F);
            this.txtDistancia.Location = new Point(803, 595);
            this.txtDistancia.Name = "txtDistancia";
            this.txtDistancia.Size = new Size(150, 27);
            this.txtDistancia.TabIndex = 12;
            // 
            // btnAgregar
            // 
            this.btnAgregar.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            this.btnAgregar.Location = new Point(803, 635);
            this.btnAgregar.Name = "btnAgregar";
            this.btnAgregar.Size = new Size(240, 35);
            this.btnAgregar.TabIndex = 13;
            this.btnAgregar.Text = "Agregar Tramo/Punto";
            this.btnAgregar.UseVisualStyleBackColor = true;
            this.btnAgregar.Click += new EventHandler(this.BtnAgregar_Click);
            // 
            // btnEliminar
            // 
            this.btnEliminar.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            this.btnEliminar.Location = new Point(803, 680);
            this.btnEliminar.Name = "btnEliminar";
            this.btnEliminar.Size = new Size(240, 35);
            this.btnEliminar.TabIndex = 14;
            this.btnEliminar.Text = "Eliminar Seleccionado";
            this.btnEliminar.UseVisualStyleBackColor = true;
            this.btnEliminar.Click += new EventHandler(this.BtnEliminar_Click);
            // 
            // btnCerrar
            // 
            this.btnCerrar.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            this.btnCerrar.Location = new Point(803, 725);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new Size(240, 35);
            this.btnCerrar.TabIndex = 15;
            this.btnCerrar.Text = "Dibujar";
            this.btnCerrar.UseVisualStyleBackColor = true;
            this.btnCerrar.Click += new EventHandler(this.BtnCerrar_Click);
            // 
            // btnReporteErrorCierre
            // 
            this.btnReporteErrorCierre.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            this.btnReporteErrorCierre.Location = new Point(803, 770);
            this.btnReporteErrorCierre.Name = "btnReporteErrorCierre";
            this.btnReporteErrorCierre.Size = new Size(240, 35);
            this.btnReporteErrorCierre.TabIndex = 16;
            this.btnReporteErrorCierre.Text = "Reporte Error de Cierre";
            this.btnReporteErrorCierre.UseVisualStyleBackColor = true;
            this.btnReporteErrorCierre.Click += new EventHandler(this.BtnReporteErrorCierre_Click);
            // 
            // AzimuthForm
            // 
            this.AcceptButton = this.btnAgregar;
            this.AutoScaleDimensions = new SizeF(8F, 20F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1423, 892);
            this.Controls.Add(this.lblTipoCoord);
            this.Controls.Add(this.cmbTipoCoord);
            this.Controls.Add(this.btnReporteErrorCierre);
            this.Controls.Add(this.btnCerrar);
            this.Controls.Add(this.btnEliminar);
            this.Controls.Add(this.btnAgregar);
            this.Controls.Add(this.txtDistancia);
            this.Controls.Add(this.lblDistanciaDesc);
            this.Controls.Add(this.gbCoordenadas);
            this.Controls.Add(this.gbRumbo);
            this.Controls.Add(this.gbDecimal);
            this.Controls.Add(this.gbGMS);
            this.Controls.Add(this.rbCoordenadas);
            this.Controls.Add(this.rbRumbo);
            this.Controls.Add(this.rbDecimal);
            this.Controls.Add(this.rbGMS);
            this.Controls.Add(this.lblFormatoAzimut);
            this.Controls.Add(this.lblArea);
            this.Controls.Add(this.dataGridViewTramos);
            this.Font = new Font("Segoe UI", 11F);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AzimuthForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Ingreso de Tramos y Puntos por Azimut, Rumbo y Coordenadas";
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewTramos)).EndInit();
            this.gbGMS.ResumeLayout(false);
            this.gbGMS.PerformLayout();
            this.gbDecimal.ResumeLayout(false);
            this.gbDecimal.PerformLayout();
            this.gbRumbo.ResumeLayout(false);
            this.gbRumbo.PerformLayout();
            this.gbCoordenadas.ResumeLayout(false);
            this.gbCoordenadas.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
