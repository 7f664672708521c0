/*
 * Lets the user pick an image, sends it to a text-detection endpoint whose base address comes from
 * SettingsManager.OcrUrl, and turns the returned text into Este/Norte coordinate pairs. The click
 * handler runs the steps in order: file dialog, OCR call, extraction, then a
 * PrevisualizarCoordenadasForm where the user confirms the pairs. Only when that preview returns
 * OK does the form store the confirmed list in CoordenadasAImportar and close itself with
 * DialogResult.OK, so a caller should check the dialog result before reading that property. Every
 * OCR failure is reported in a message box and reduced to an empty string.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows.Forms;
using System.Text;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.Drawing;

namespace ALNOTRO
{
    public class OCRForm : Form
    {
        private System.ComponentModel.IContainer components;
        private Button btnCargarImagen;
        private Button btnCancelar;
        private ListBox listBoxPreview;

        /// <summary>
        /// Starts as an empty list, so a caller that reads it after Cancel gets zero items rather
        /// than null. A successful preview replaces the whole list rather than appending to it.
        /// </summary>
        public List<CoordenadaDetectada> CoordenadasAImportar { get; private set; } = new List<CoordenadaDetectada>();
        public OCRForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The handler is async void because it is an event handler. The awaited OCR call resumes
        /// on the UI thread, which the later MessageBox and ShowDialog calls rely on.
        /// </summary>
        private async void btnCargarImagen_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Filter = "Archivos de imagen|*.jpg;*.jpeg;*.png;*.bmp;*.tiff;*.tif";
                openFileDialog.Title = "Seleccionar imagen con coordenadas";

                if (openFileDialog.ShowDialog(this) != DialogResult.OK)
                    return;

                string imagePath = openFileDialog.FileName;

                // Restoring the cursor right after the await works because RealizarOCRGoogleAsync
                // catches its own exceptions and always returns a string.
                this.Cursor = Cursors.WaitCursor;

                string textoOCR = await RealizarOCRGoogleAsync(imagePath);

                this.Cursor = Cursors.Default;

                // An empty result covers both "no text" and errors. In the error case the user has
                // already seen a specific message box before this one.
                if (string.IsNullOrWhiteSpace(textoOCR))
                {
                    MessageBox.Show("No se detectó texto en la imagen o hubo un error en el OCR.", "OCR", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var coordenadasDetectadas = ExtraerCoordenadasDeTextoOCR(textoOCR);

                if (coordenadasDetectadas.Count == 0)
                {
                    // At most the first 500 characters of the OCR text are shown, so the warning
                    // box stays readable.
                    MessageBox.Show("No se detectaron coordenadas con el formato esperado.\nTexto extraído:\n" + textoOCR.Substring(0, Math.Min(textoOCR.Length, 500)), "OCR", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                using (var previsualizarForm = new PrevisualizarCoordenadasForm(coordenadasDetectadas))
                {
                    if (previsualizarForm.ShowDialog() == DialogResult.OK)
                    {
                        CoordenadasAImportar = previsualizarForm.CoordenadasConfirmadas;
                        MessageBox.Show($"Se han preparado {CoordenadasAImportar.Count} coordenadas para importar.", "OCR", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        this.DialogResult = DialogResult.OK;
                        this.Close();
                    }
                    else
                    {
                        MessageBox.Show("Importación de coordenadas cancelada por el usuario.", "OCR", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
        }

        private void btnCancelar_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }
        
        /// <summary>
        /// Reads the whole file into memory, Base64-encodes it and posts one request with a single
        /// TEXT_DETECTION feature. Returns the full detected text, or "" on a non-success status,
        /// an error entry in the first response, missing text, or any thrown exception from the
        /// file read, the network call or JSON handling.
        /// </summary>
        private async System.Threading.Tasks.Task<string> RealizarOCRGoogleAsync(string imagePath)
        {
            string apiKey = "YOUR_GOOGLE_VISION_API_KEY";
            string url = SettingsManager.OcrUrl + "?key=" + apiKey;

            try
            {
                // Leer bytes de la imagen
                byte[] imageBytes = System.IO.File.ReadAllBytes(imagePath);
                string base64Image = Convert.ToBase64String(imageBytes);

                // Construir el JSON petición
                var request = new
                {
                    requests = new[]
                    {
                        new
                        {
                            image = new {
                                content = base64Image
                            },
                            features = new[]
                            {
                                new { type = "TEXT_DETECTION" }
                            }
                        }
                    }
                };

                using (HttpClient client = new HttpClient())
                {
                    string jsonRequest = Newtonsoft.Json.JsonConvert.SerializeObject(request);
                    var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    string jsonResponse = await response.Content.ReadAsStringAsync();

                    // The body is read before the status check so the error box can include the
                    // server's details.
                    if (!response.IsSuccessStatusCode)
                    {
                        MessageBox.Show($"Error de Google Vision API: {response.ReasonPhrase}\nDetalles: {jsonResponse}", "Error OCR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return "";
                    }

                    // Parsear la respuesta JSON
                    dynamic json = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonResponse);
                    // El texto detectado está en json.responses[0].fullTextAnnotation.text
                    if (json.responses != null && json.responses.Count > 0 && json.responses[0].fullTextAnnotation != null)
                    {
                        // Only the first response is read, which matches the single image sent in
                        // the request.
                        return (string)json.responses[0].fullTextAnnotation.text;
                    }
                    else if (json.responses != null && json.responses.Count > 0 && json.responses[0].error != null)
                    {
                        MessageBox.Show(string.Format("Error en la respuesta de Google Vision API: {0}", json.responses[0].error.message), "Error OCR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return "";
                    }
                    else
                    {
                        return ""; // No se detectó texto
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Excepción durante el proceso de OCR: {ex.Message}", "Error OCR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return "";
            }
        }

        // Extraer pares de coordenadas (6-8 dígitos) del texto OCR
        public static List<CoordenadaDetectada> ExtraerCoordenadasDeTextoOCR(string textoOCR)
        {
            var lista = new List<CoordenadaDetectada>();
            // A match needs 6 to 8 digits with an optional 1 to 3 decimals, bounded by word
            // boundaries. A 9-digit run such as 123456789 yields no match at all, because no
            // sub-run both starts and ends on a boundary.
            var regex = new Regex(@"\b(\d{6,8}(?:[.,]\d{1,3})?)\b");

            // Commas become dots first, so a decimal like 4500000,25 matches as one value and
            // parses under the invariant culture below.
            MatchCollection matches = regex.Matches(textoOCR.Replace(",", "."));

            // Matches are paired strictly by order: 0 with 1, 2 with 3, and so on. An odd final
            // match is dropped, and one stray number shifts every later pair.
            for (int i = 0; i + 1 < matches.Count; i += 2)
            {
                string valor1 = matches[i].Value;
                string valor2 = matches[i + 1].Value;

                if (double.TryParse(valor1, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double norte) &&
                    double.TryParse(valor2, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double este))
                {
                    // For example, matches "4500000.5" then "300000.2" give norte 4500000.5 > este
                    // 300000.2, so the strings swap and Este becomes "300000.2", Norte
                    // "4500000.5". If either value fails to parse, the pair is kept in reading
                    // order.
                    if (norte > este)
                    {
                        // Intercambiar para que el valor menor quede como Este
                        var temp = valor1;
                        valor1 = valor2;
                        valor2 = temp;
                    }
                }

                // Values stay as the matched strings, with dots as the decimal separator. Height
                // is not read from the text and is always "0".
                lista.Add(new CoordenadaDetectada
                {
                    Este = valor1,
                    Norte = valor2,
                    Altura = "0"
                });
            }

            return lista;
        }

        /// <summary>
        /// Releases the designer container, if one exists, before the base form disposes its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a fixed-size dialog centered on its parent, with the two buttons wired to their
        /// handlers. The preview list box is created hidden.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnCargarImagen = new Button();
            this.btnCancelar = new Button();
            this.listBoxPreview = new ListBox();
            this.SuspendLayout();
            // 
            // btnCargarImagen
            // 
            this.btnCargarImagen.Location = new Point(20, 20);
            this.btnCargarImagen.Name = "btnCargarImagen";
            this.btnCargarImagen.Size = new Size(160, 38);
            this.btnCargarImagen.TabIndex = 0;
            this.btnCargarImagen.Text = "Cargar Imagen OCR";
            this.btnCargarImagen.UseVisualStyleBackColor = true;
            this.btnCargarImagen.Click += new EventHandler(this.btnCargarImagen_Click);
            // 
            // btnCancelar
            // 
            this.btnCancelar.Location = new Point(200, 20);
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new Size(110, 38);
            this.btnCancelar.TabIndex = 1;
            this.btnCancelar.Text = "Cancelar";
            this.btnCancelar.UseVisualStyleBackColor = true;
            this.btnCancelar.Click += new EventHandler(this.btnCancelar_Click);
            // 
            // listBoxPreview
            // 
            this.listBoxPreview.FormattingEnabled = true;
            this.listBoxPreview.ItemHeight = 18;
            this.listBoxPreview.Location = new Point(20, 70);
            this.listBoxPreview.Name = "listBoxPreview";
            this.listBoxPreview.Size = new Size(400, 184);
            this.listBoxPreview.TabIndex = 2;
            this.listBoxPreview.Visible = false;
            // 
            // OCRForm
            // 
            this.AutoScaleDimensions = new SizeF(9F, 18F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(440, 270);
            this.Controls.Add(this.btnCargarImagen);
            this.Controls.Add(this.btnCancelar);
            this.Controls.Add(this.listBoxPreview);
            this.Font = new Font("Segoe UI", 10F);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "OCRForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Importar coordenadas por OCR";
            this.ResumeLayout(false);
        }
    }
}
