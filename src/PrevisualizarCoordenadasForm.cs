/*
 * Shows detected coordinates in an editable grid and returns a confirmed copy of them. The
 * constructor binds the caller's list through a BindingSource. Invertir swaps the first two cells
 * of each data row. Aceptar copies every row into new CoordenadaDetectada objects in
 * CoordenadasConfirmadas and closes with OK. Cancelar closes with Cancel and does not touch that
 * list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ALNOTRO
{
    public class PrevisualizarCoordenadasForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private DataGridView dataGridView1;
        private Button btnAceptar;
        private Button btnCancelar;
        private Button btnInvertir;
        /// <summary>
        /// Starts empty and is filled only by btnAceptar_Click, so after Cancel the caller reads an
        /// empty list.
        /// </summary>
        public List<CoordenadaDetectada> CoordenadasConfirmadas { get; private set; } = new List<CoordenadaDetectada>();

        public PrevisualizarCoordenadasForm(List<CoordenadaDetectada> lista)
        {
            InitializeComponent();
            // The grid builds its columns from the bound type's properties, and the handlers read
            // cells 0, 1 and 2 as Norte, Este and Altura.
            dataGridView1.DataSource = new BindingSource { DataSource = lista };
        }

        private void btnAceptar_Click(object sender, EventArgs e)
        {
            CoordenadasConfirmadas.Clear();
            foreach (DataGridViewRow row in dataGridView1.Rows)
            {
                // Skips the blank placeholder row the grid shows for adding entries.
                if (!row.IsNewRow)
                {
                    // An empty cell becomes the string "0" rather than null.
                    CoordenadasConfirmadas.Add(new CoordenadaDetectada
                    {
                        Norte = row.Cells[0].Value?.ToString() ?? "0",
                        Este = row.Cells[1].Value?.ToString() ?? "0",
                        Altura = row.Cells[2].Value?.ToString() ?? "0"
                    });
                }
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void btnInvertir_Click(object sender, EventArgs e)
        {
            foreach (DataGridViewRow row in dataGridView1.Rows)
            {
                if (!row.IsNewRow)
                {
                    // Swaps the Norte and Este cells of one row: Norte 100 and Este 200 become
                    // Norte 200 and Este 100, and a second click restores them.
                    var swap = row.Cells[0].Value;
                    row.Cells[0].Value = row.Cells[1].Value;
                    row.Cells[1].Value = swap;
                }
            }
        }

        private void btnCancelar_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.btnAceptar = new System.Windows.Forms.Button();
            this.btnCancelar = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // dataGridView1
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Location = new System.Drawing.Point(12, 12);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.Size = new System.Drawing.Size(400, 300);
            this.dataGridView1.TabIndex = 0;
            // btnAceptar
            this.btnAceptar.Location = new System.Drawing.Point(100, 320);
            this.btnAceptar.Name = "btnAceptar";
            this.btnAceptar.Size = new System.Drawing.Size(100, 35);
            this.btnAceptar.TabIndex = 1;
            this.btnAceptar.Text = "Aceptar";
            this.btnAceptar.UseVisualStyleBackColor = true;
            this.btnAceptar.Click += new System.EventHandler(this.btnAceptar_Click);
            // btnCancelar
            this.btnCancelar.Location = new System.Drawing.Point(220, 320);
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new System.Drawing.Size(100, 35);
            this.btnCancelar.TabIndex = 2;
            this.btnCancelar.Text = "Cancelar";
            this.btnCancelar.UseVisualStyleBackColor = true;
            this.btnCancelar.Click += new System.EventHandler(this.btnCancelar_Click);
            // PrevisualizarCoordenadasForm
            this.ClientSize = new System.Drawing.Size(424, 370);
            this.Controls.Add(this.btnCancelar);
            this.Controls.Add(this.btnAceptar);
            this.Controls.Add(this.dataGridView1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PrevisualizarCoordenadasForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Previsualización de Coordenadas Detectadas";
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);

            // btnInvertir
            this.btnInvertir = new System.Windows.Forms.Button();
            this.btnInvertir.Location = new System.Drawing.Point(12, 320);
            this.btnInvertir.Name = "btnInvertir";
            this.btnInvertir.Size = new System.Drawing.Size(75, 35);
            this.btnInvertir.TabIndex = 3;
            this.btnInvertir.Text = "Invertir";
            this.btnInvertir.UseVisualStyleBackColor = true;
            this.btnInvertir.Click += new System.EventHandler(this.btnInvertir_Click);
            this.Controls.Add(this.btnInvertir);
        }
    }
}
