/*
 * Implements an AutoCAD command that draws a grid of cross-shaped marks with east and north
 * coordinate labels. It reads the form's values only after the dialog returns OK. It then builds
 * every Line and DBText around the world origin without adding them to the drawing. GridCuadrosJig
 * previews that set while the user picks a base point. The entities are then moved by that offset
 * and appended to the current space in one transaction. The form loads its defaults from
 * SettingsManager and writes them back when accepted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ACGeo = Autodesk.AutoCAD.Geometry;
using AcColors = Autodesk.AutoCAD.Colors; // alias para indicar color de entidades de AutoCAD

namespace ALNOTRO
{
    public class InsertarCuadrosCoordenadas
    {
        [CommandMethod("InsertarCuadrosCoordenadas")]
        public void InsertarCuadrosCoordenadasCommand()
        {
            // Without an active document the command ends silently.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            // Paso 1: Diálogo para parámetros
            using CuadrosCoordenadasForm form = new CuadrosCoordenadasForm();
            // Only the accept button sets OK; closing the window any other way draws nothing.
            if (form.ShowDialog() != DialogResult.OK)
                return;

            // Each form property reparses its text box here, so an unreadable scale gives 1000 and
            // empty start coordinates give 0.
            double escala = form.Escala;
            double esteInicial = form.EsteInicial;
            double norteInicial = form.NorteInicial;
            int numEste = form.NumCuadrosEste;
            int numNorte = form.NumCuadrosNorte;
            // A text size of zero or less falls back to 0.0017; with escala 1000 the height is
            // 0.0017 × 1000 = 1.7 drawing units.
            double baseTexto = (form.TamanoTexto > 0 ? form.TamanoTexto : 0.0017);
            double alturaTexto = baseTexto * escala;
            // Convertir colores de System.Drawing.Color a Autodesk.AutoCAD.Colors.Color.
            var colorTexto = AcColors.Color.FromRgb(
                form.ColorTextoRGB.R,
                form.ColorTextoRGB.G,
                form.ColorTextoRGB.B);
            // Only R, G and B are passed, so any alpha in the form colour is dropped.
            var colorCuadro = AcColors.Color.FromRgb(
                form.ColorCuadroRGB.R,
                form.ColorCuadroRGB.G,
                form.ColorCuadroRGB.B);

            // Paso 2: generar entidades (relativo a origen)
            List<Entity> entidades = new List<Entity>();
            Point3d origenRelativo = Point3d.Origin;

            // All sizes scale linearly. With escala 1000, tamCuadro is 20 (half of a 40-unit
            // mark), intervalo is 20 between centres and printSep is 10. Each mark is then two
            // vertical lines at x ±10 and two horizontal lines at y ±10, each reaching ±20 from
            // the centre.
            double tamCuadro = (0.04 * escala) / 2.0;
            double intervalo = 0.02 * escala;
            double printSep = 0.01 * escala;   // centrado en cada segmento 0.02
            // With alturaTexto 1.7 this pushes the north labels 8.5 units further right.
            double desplazamientoCoordText = alturaTexto * 5.0; // separar número del cuadro

            // 2a: cuadros verticales y horizontales
            for (int fila = 0; fila < numNorte; fila++)
            {
                // Rows advance downward (cy negative) and columns rightward, so the top-left mark
                // is centred on the origin.
                for (int col = 0; col < numEste; col++)
                {
                    double cx = intervalo * col;
                    double cy = -intervalo * fila;
                    Point3d centro = new Point3d(
                        origenRelativo.X + cx,
                        origenRelativo.Y + cy,
                        origenRelativo.Z);

                    // Línea vertical izquierda
                    Line lineaVertIzq = new Line(
                        centro + new Vector3d(-printSep, -tamCuadro, 0),
                        centro + new Vector3d(-printSep, +tamCuadro, 0));
                    lineaVertIzq.Color = colorCuadro;
                    entidades.Add(lineaVertIzq);
                    // Línea vertical derecha
                    Line lineaVertDer = new Line(
                        centro + new Vector3d(+printSep, -tamCuadro, 0),
                        centro + new Vector3d(+printSep, +tamCuadro, 0));
                    lineaVertDer.Color = colorCuadro;
                    entidades.Add(lineaVertDer);

                    // Línea horizontal superior
                    Line lineaHorUp = new Line(
                        centro + new Vector3d(-tamCuadro, +printSep, 0),
                        centro + new Vector3d(+tamCuadro, +printSep, 0));
                    lineaHorUp.Color = colorCuadro;
                    entidades.Add(lineaHorUp);
                    // Línea horizontal inferior
                    Line lineaHorDown = new Line(
                        centro + new Vector3d(-tamCuadro, -printSep, 0),
                        centro + new Vector3d(+tamCuadro, -printSep, 0));
                    lineaHorDown.Color = colorCuadro;
                    entidades.Add(lineaHorDown);
                }
            }

            // 2b: coordenadas ESTE sobre la franja superior
            for (int c = 0; c <= numEste; c++)
            {
                // There are numEste + 1 labels, each on a left vertical line plus one past the
                // last column. With escala 1000 they sit at x = -10, 10, 30…, each adding 1000 to
                // the east value.
                double px = origenRelativo.X - printSep + c * intervalo;
                double coordEste = esteInicial + c * 1000.0;
                DBText t = new DBText();
                t.TextString = coordEste.ToString("F2");
                t.Height = alturaTexto;
                t.Justify = AttachmentPoint.BottomCenter;
                // The baseline sits a quarter text height above the top of the first row of marks:
                // 20 + 0.425 with escala 1000.
                t.AlignmentPoint = new Point3d(
                    px,
                    origenRelativo.Y + tamCuadro + (alturaTexto * 0.25),
                    origenRelativo.Z);
                // With a justification other than the default, AutoCAD places DBText by
                // AlignmentPoint; Position is given the same point too.
                t.Position = t.AlignmentPoint;
                t.Color = colorTexto;
                entidades.Add(t);
            }

            // 2c: coordenadas NORTE a la derecha del cuadrado, alineadas a la izquierda
            for (int f = 0; f <= numNorte; f++)
            {
                // There are numNorte + 1 rows of labels, at y = 10, -10, -30… for escala 1000,
                // with the north value falling 1000 per row as the grid goes down.
                double py = origenRelativo.Y + printSep - f * intervalo;
                double coordNorte = norteInicial - f * 1000.0;
                DBText t = new DBText();
                t.TextString = coordNorte.ToString("F2");
                t.Height = alturaTexto;
                t.Justify = AttachmentPoint.MiddleLeft;
                // X lies just past the right edge of the last column: for numEste 2 and escala
                // 1000, 2 × 20 + 10 + 8.5 = 58.5.
                t.AlignmentPoint = new Point3d(
                    origenRelativo.X + numEste * intervalo + printSep + desplazamientoCoordText,
                    py,
                    origenRelativo.Z);
                t.Position = t.AlignmentPoint;
                t.Color = colorTexto;
                entidades.Add(t);
            }

            // Paso 3: Jig para previsualización y punto base de inserción
            GridCuadrosJig jig = new GridCuadrosJig(entidades, origenRelativo);
            // On cancel the entities were never added to a database, so they are disposed here.
            if (ed.Drag(jig).Status != PromptStatus.OK)
            {
                foreach (var ent in entidades) ent.Dispose();
                return;
            }

            // Paso 4: Trasladar entidades reales a la posición final y añadir al modelo
            Point3d puntoInsercionFinal = jig.InsertedPoint;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Tomar el BlockTableRecord del espacio actual
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(
                    db.CurrentSpaceId,
                    OpenMode.ForWrite);

                // Since origenRelativo is the origin, the displacement equals the picked point's
                // position vector.
                Matrix3d traslacion = Matrix3d.Displacement(puntoInsercionFinal - origenRelativo);
                foreach (Entity ent in entidades)
                {
                    ent.TransformBy(traslacion);
                    btr.AppendEntity(ent);
                    tr.AddNewlyCreatedDBObject(ent, true);
                }

                // Without Commit, disposing the transaction aborts it and discards the appended
                // entities.
                tr.Commit();
            }

            // After commit the entities belong to the drawing; disposing the managed objects does
            // not erase them.
            foreach (var ent in entidades) ent.Dispose();
        }
    }

    /// <summary>
    /// Formulario de configuración para cuadros de coordenadas + botón para escoger color
    /// </summary>
    public class CuadrosCoordenadasForm : Form
    {
        private TextBox txtEscala;
        private TextBox txtEsteInicial;
        private TextBox txtNorteInicial;
        /// <summary>
        /// Limited to 1–100 in InitializeComponent, so the grid always has at least one mark.
        /// </summary>
        private NumericUpDown numCuadrosEste;
        private NumericUpDown numCuadrosNorte;
        private TextBox txtTamanoTexto;
        private Panel panelColorPreview;
        private Button btnEscogerColor;
        private Panel panelColorCuadroPreview;
        private Button btnEscogerColorCuadro;

        public double Escala
        {
            get => double.TryParse(txtEscala.Text, out var v) ? v : 1000.0;
        }
        public double EsteInicial
        {
            get => double.TryParse(txtEsteInicial.Text, out var v) ? v : 0.0;
        }
        public double NorteInicial
        {
            get => double.TryParse(txtNorteInicial.Text, out var v) ? v : 0.0;
        }
        public int NumCuadrosEste
        {
            get => (int)numCuadrosEste.Value;
        }
        public int NumCuadrosNorte
        {
            get => (int)numCuadrosNorte.Value;
        }
        /// <summary>
        /// Set only in BtnAceptar_Click; until then it keeps 0.0017.
        /// </summary>
        public double TamanoTexto { get; private set; } = 0.0017;

        // Colores RGB System.Drawing
        public Color ColorTextoRGB { get; private set; } = Color.Blue;
        public Color ColorCuadroRGB { get; private set; } = Color.Yellow;

        /// <summary>
        /// InitializeComponent must run first because the settings are written into the controls it
        /// creates. The start coordinate boxes are not loaded and begin empty.
        /// </summary>
        public CuadrosCoordenadasForm()
        {
            InitializeComponent();
            // Cargar desde SettingsManager
            txtEscala.Text = SettingsManager.CC_Escala.ToString("0.##");
            txtTamanoTexto.Text = SettingsManager.CC_TamanoTexto.ToString("0.#####");
            // The stored integer is an ARGB value, restored with FromArgb and mirrored in the
            // preview panel.
            ColorTextoRGB = System.Drawing.Color.FromArgb(SettingsManager.CC_ColorTextoArgb);
            panelColorPreview.BackColor = ColorTextoRGB;
            ColorCuadroRGB = System.Drawing.Color.FromArgb(SettingsManager.CC_ColorCuadroArgb);
            panelColorCuadroPreview.BackColor = ColorCuadroRGB;
        }

        /// <summary>
        /// Places every control at fixed pixel positions and wires the three button handlers;
        /// AcceptButton lets Enter take the accept path.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "Insertar Cuadros de Coordenadas";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Width = 390;
            this.Height = 400;

            Label lblEscala = new Label() { Left = 20, Top = 20, Width = 100, Text = "Escala:" };
            txtEscala = new TextBox() { Left = 170, Top = 20, Width = 120, Text = "1000" };

            Label lblEsteInicial = new Label() { Left = 20, Top = 55, Width = 110, Text = "Este inicial:" };
            txtEsteInicial = new TextBox() { Left = 170, Top = 55, Width = 120, Text = "" };

            Label lblNorteInicial = new Label() { Left = 20, Top = 90, Width = 110, Text = "Norte inicial:" };
            txtNorteInicial = new TextBox() { Left = 170, Top = 90, Width = 120, Text = "" };

            Label lblNumEste = new Label() { Left = 20, Top = 125, Width = 120, Text = "N° de cuadros Este:" };
            numCuadrosEste = new NumericUpDown() { Left = 170, Top = 125, Width = 60, Minimum = 1, Maximum = 100, Value = 1 };

            Label lblNumNorte = new Label() { Left = 20, Top = 160, Width = 120, Text = "N° de cuadros Norte:" };
            numCuadrosNorte = new NumericUpDown() { Left = 170, Top = 160, Width = 60, Minimum = 1, Maximum = 100, Value = 1 };

            Label lblTamano = new Label() { Left = 20, Top = 195, Width = 100, Text = "Tamaño texto:" };
            txtTamanoTexto = new TextBox() { Left = 170, Top = 195, Width = 60, Text = "0.0017" };

            // Color TEXTO
            Label lblColorTexto = new Label() { Left = 20, Top = 230, Width = 100, Text = "Color texto:" };
            panelColorPreview = new Panel()
            {
                Left = 170,
                Top = 230,
                Width = 40,
                Height = 25,
                BackColor = ColorTextoRGB,
                BorderStyle = BorderStyle.FixedSingle
            };
            btnEscogerColor = new Button() { Left = 220, Top = 230, Width = 110, Text = "Escoger color texto" };
            btnEscogerColor.Click += BtnEscogerColor_Click;

            // Color CUADRO
            Label lblColorCuadro = new Label() { Left = 20, Top = 270, Width = 120, Text = "Color del cuadro:" };
            panelColorCuadroPreview = new Panel()
            {
                Left = 170,
                Top = 270,
                Width = 40,
                Height = 25,
                BackColor = ColorCuadroRGB,
                BorderStyle = BorderStyle.FixedSingle
            };
            btnEscogerColorCuadro = new Button() { Left = 220, Top = 270, Width = 130, Text = "Escoger color cuadro" };
            btnEscogerColorCuadro.Click += BtnEscogerColorCuadro_Click;

            // BOTONES
            Button btnAceptar = new Button()
            {
                Left = 140,
                Top = 320,
                Width = 120,
                Text = "Insertar Cuadros",
                DialogResult = DialogResult.OK
            };
            btnAceptar.Click += BtnAceptar_Click;

            this.Controls.Add(lblEscala);
            this.Controls.Add(txtEscala);
            this.Controls.Add(lblEsteInicial);
            this.Controls.Add(txtEsteInicial);
            this.Controls.Add(lblNorteInicial);
            this.Controls.Add(txtNorteInicial);
            this.Controls.Add(lblNumEste);
            this.Controls.Add(numCuadrosEste);
            this.Controls.Add(lblNumNorte);
            this.Controls.Add(numCuadrosNorte);
            this.Controls.Add(lblTamano);
            this.Controls.Add(txtTamanoTexto);
            this.Controls.Add(lblColorTexto);
            this.Controls.Add(panelColorPreview);
            this.Controls.Add(btnEscogerColor);
            this.Controls.Add(lblColorCuadro);
            this.Controls.Add(panelColorCuadroPreview);
            this.Controls.Add(btnEscogerColorCuadro);
            this.Controls.Add(btnAceptar);

            this.AcceptButton = btnAceptar;
        }

        /// <summary>
        /// Only text that parses is saved, so a bad entry leaves the previous setting; both colours
        /// are always saved.
        /// </summary>
        private void BtnAceptar_Click(object sender, EventArgs e)
        {
            // Guardar settings
            if (double.TryParse(txtEscala.Text, out var esc))
                SettingsManager.CC_Escala = esc;
            if (double.TryParse(txtTamanoTexto.Text, out var tam))
                SettingsManager.CC_TamanoTexto = tam;
            SettingsManager.CC_ColorTextoArgb = ColorTextoRGB.ToArgb();
            SettingsManager.CC_ColorCuadroArgb = ColorCuadroRGB.ToArgb();

            // Actualizar propiedades públicas
            TamanoTexto = double.TryParse(txtTamanoTexto.Text, out var tam2) ? tam2 : 0.0017;
            // DialogResult plus Close ends ShowDialog with OK, which the command checks before
            // reading the properties.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// The dialog opens on the current text colour; cancelling leaves the property and the
        /// preview unchanged.
        /// </summary>
        private void BtnEscogerColor_Click(object sender, EventArgs e)
        {
            using (ColorDialog cd = new ColorDialog())
            {
                cd.Color = ColorTextoRGB;
                if (cd.ShowDialog() == DialogResult.OK)
                {
                    ColorTextoRGB = cd.Color;
                    panelColorPreview.BackColor = ColorTextoRGB;
                }
            }
        }

        /// <summary>
        /// Same flow as the text colour, for the line colour of the marks.
        /// </summary>
        private void BtnEscogerColorCuadro_Click(object sender, EventArgs e)
        {
            using (ColorDialog cd = new ColorDialog())
            {
                cd.Color = ColorCuadroRGB;
                if (cd.ShowDialog() == DialogResult.OK)
                {
                    ColorCuadroRGB = cd.Color;
                    panelColorCuadroPreview.BackColor = ColorCuadroRGB;
                }
            }
        }
    }
}
