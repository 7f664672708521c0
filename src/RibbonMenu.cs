/*
 * Builds one AutoCAD ribbon tab whose buttons either open modal WinForms dialogs or queue named
 * commands into the active drawing. CrearRibbon checks the licence, drops any tab already carrying
 * TAB_ID, builds seven panels from buttons made by CrearBoton, and appends the tab last.
 * QuitarRibbon takes the tab out again. Both are reached through the shared Instance, so the
 * ribbonTab field records whether this object has built a tab. Most command buttons go through
 * EjecutarComandoLicenciado, while the dialog buttons and some command buttons repeat the same
 * licence check inline, and a failed check at click time ends in BloquearPorLicencia.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using System;
using System.Windows.Forms;

namespace ALNOTRO
{
    /// <summary>
    /// Builds and removes the ALNOTRO ribbon tab. Each button re-checks the licence when clicked, so
    /// a licence that lapses after the tab was built still blocks every action.
    /// </summary>
    public class RibbonMenu
    {
        /// <summary>
        /// Both CrearRibbon and QuitarRibbon use this id to find the tab in ribbon.Tabs rather than
        /// relying on an object reference, so a tab added by an earlier call can still be found.
        /// </summary>
        private const string TAB_ID = "ALNOTRO_RIBBON_TAB";
        /// <summary>
        /// Holds the tab this instance last built. It is null before the first successful
        /// CrearRibbon and after QuitarRibbon, and QuitarRibbon only searches the ribbon when it is
        /// non-null.
        /// </summary>
        private RibbonTab ribbonTab;
        private static RibbonMenu _instance;
        /// <summary>
        /// The instance is created on first access and reused afterwards, so the ALNOTRO command
        /// and any other caller of Instance share one ribbonTab field.
        /// </summary>
        public static RibbonMenu Instance =>
            _instance ?? (_instance = new RibbonMenu());

        /// <summary>
        /// Crea el Ribbon solo si la licencia es válida.
        /// </summary>
        public void CrearRibbon()
        {
            // === Valida la licencia antes de crear el Ribbon ===
            if (!Licencia.EsLicenciaValida())
            {
                // A failed check returns before the ribbon is touched, so a tab built earlier
                // stays in place and ribbonTab keeps its value.
                MessageBox.Show(
                    "Debe activar su licencia para usar ALNOTRO.\n" +
                    "Contacte a soporte si ya posee una licencia.",
                    "Licencia requerida", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                // No se crea el Ribbon
                return;
            }

            var ribbon = ComponentManager.Ribbon;
            // When no ribbon is available yet, the method returns without a message and builds
            // nothing, so the tab only appears if CrearRibbon is called again later.
            if (ribbon == null) return;

            // Elimina si ya existe un tab previo
            RibbonTab existenteTab = null;
            // The loop takes the first tab whose Id matches and the break stops there, so each
            // call removes at most one matching tab.
            foreach (var tab in ribbon.Tabs)
                if (tab.Id == TAB_ID) { existenteTab = tab; break; }
            if (existenteTab != null)
            {
                // The old tab is removed before the new one is built, so calling this method twice
                // leaves exactly one ALNOTRO tab.
                ribbon.Tabs.Remove(existenteTab);
                ribbonTab = null;
            }

            // Crea el tab principal
            ribbonTab = new RibbonTab
            {
                Title = "ALNOTRO",
                Id = TAB_ID
            };

            // ===================== PLANOS Y CAJETÍN =====================
            var planosPanelSource = new RibbonPanelSource { Title = "Planos" };
            // CrearBoton puts its first argument in Text and its second in ToolTip, so the visible
            // label is the emoji and the Spanish phrase is the hover text.
            planosPanelSource.Items.Add(CrearBoton("📄", "Insertar Plano/Cajetín", "PLANO_CAJETIN", o =>
            {
                // The licence is checked on each click rather than relying on the check made when
                // the tab was built.
                if (!Licencia.EsLicenciaValida())
                {
                    BloquearPorLicencia();
                    return;
                }
                try
                {
                    // ShowDialog blocks until the form closes, and using disposes it afterwards.
                    // The bare catch covers the constructor and the whole time the dialog is open,
                    // so any exception thrown while the form is in use also ends in this message.
                    using (var form = new PlanosForm())
                        form.ShowDialog();
                }
                catch
                {
                    MessageBox.Show("No se pudo abrir el formulario de Plano/Cajetín.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }));
            planosPanelSource.Items.Add(CrearBoton("📏", "Insertar Derrotero", "INSERTAR_DERROTERO", o =>
            {
                if (!Licencia.EsLicenciaValida())
                {
                    BloquearPorLicencia();
                    return;
                }
                // Unlike EjecutarComandoLicenciado, this handler tests for a missing active
                // drawing itself and shows a warning instead of relying on a caught exception.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The trailing space acts as Enter so the command starts, and the flags ask
                // AutoCAD to activate the document and not echo the string. SendStringToExecute
                // only queues the command, so this handler returns before the command runs.
                if (doc != null)
                    doc.SendStringToExecute("GenerarDerrotero ", true, false, false);
                else
                    MessageBox.Show("No hay ningún dibujo activo en AutoCAD.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }));
            planosPanelSource.Items.Add(CrearBoton("⚙️", "Configuración Derrotero", "CONFIG_DERROTERO", o =>
            {
                if (!Licencia.EsLicenciaValida())
                {
                    BloquearPorLicencia();
                    return;
                }
                try
                {
                    using (var form = new SettingsForm())
                        form.ShowDialog();
                }
                catch
                {
                    MessageBox.Show("No se pudo abrir la configuración de derrotero.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }));
            planosPanelSource.Items.Add(CrearBoton("🗂️", "Insertar Datos Cajetín", "INSERTAR_DATOS_CAJETIN", o =>
            {
                if (!Licencia.EsLicenciaValida())
                {
                    BloquearPorLicencia();
                    return;
                }
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    doc.SendStringToExecute("InsertarDatosCajetin ", true, false, false);
                else
                    MessageBox.Show("No hay ningún dibujo activo en AutoCAD.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }));
            planosPanelSource.Items.Add(CrearBoton("📝", "Insertar Notas", "INSERTAR_NOTAS", o =>
            {
                if (!Licencia.EsLicenciaValida())
                {
                    BloquearPorLicencia();
                    return;
                }
                try
                {
                    using (var form = new NotasPlanoForm())
                        form.ShowDialog();
                }
                catch
                {
                    MessageBox.Show("No se pudo abrir el formulario de Notas.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }));
            planosPanelSource.Items.Add(CrearBoton("🌎", "Ubicación Geográfica", "UBICACION_GEO", o =>
            {
                if (!Licencia.EsLicenciaValida())
                {
                    BloquearPorLicencia();
                    return;
                }
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    doc.SendStringToExecute("InsertarCuadrosCoordenadas ", true, false, false);
                else
                    MessageBox.Show("No hay ningún dibujo activo en AutoCAD.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }));
            planosPanelSource.Items.Add(CrearBoton("📍", "Añadir Puntos de Referencia", "ADD_REF_POINTS", o =>
            {
                if (!Licencia.EsLicenciaValida())
                {
                    BloquearPorLicencia();
                    return;
                }
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    doc.SendStringToExecute("GenerarDerroteroDesdeReferencias ", true, false, false);
                else
                    MessageBox.Show("No hay ningún dibujo activo en AutoCAD.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }));
            planosPanelSource.Items.Add(CrearBoton("↔️", "Distancia Frente Calle", "DISTANCIA_FRENTE_CALLE", o =>
            {
                // The shared helper runs the licence check itself, so this handler needs no inline
                // check of its own.
                EjecutarComandoLicenciado("CHECKDERROTEROS");
            }));

            // Panels appear in the order they are added, so Planos is the first panel on the tab.
            ribbonTab.Panels.Add(new RibbonPanel { Source = planosPanelSource });

            // ===================== FLECHAS Y POLIGONOS =====================
            var flechasPanelSource = new RibbonPanelSource { Title = "Flechas y Polígonos" };
            // These one-line handlers pass the command name without a trailing space because
            // EjecutarComandoLicenciado appends it.
            flechasPanelSource.Items.Add(CrearBoton("↕", "Flecha Recta", "FLECHA_RECTA", o => EjecutarComandoLicenciado("FlechaRecta")));
            flechasPanelSource.Items.Add(CrearBoton("➝", "Flecha Simple", "FLECHA_SIMPLE", o => EjecutarComandoLicenciado("FlechaSimple")));
            flechasPanelSource.Items.Add(CrearBoton("↭", "Flecha Torcida", "FLECHA_TORCIDA", o => EjecutarComandoLicenciado("FlechaTorcida")));
            flechasPanelSource.Items.Add(CrearBoton("📐", "Distancias/Área Polígono", "AREA_POLIGONO", o => EjecutarComandoLicenciado("DistanciaAreaPoligono")));
            flechasPanelSource.Items.Add(CrearBoton("➖", "Distancias Línea Abierta", "LINEA_ABIERTA", o => EjecutarComandoLicenciado("DistanciasLineaAbierta")));
            flechasPanelSource.Items.Add(CrearBoton("🔀", "Dividir Parcelas", "DIVIDIR_PARCELAS", o => EjecutarComandoLicenciado("DividirParcelas")));
            ribbonTab.Panels.Add(new RibbonPanel { Source = flechasPanelSource });

            // ===================== IMPORTAR / EXPORTAR =====================
            var importarExportarPanelSource = new RibbonPanelSource { Title = "Importar / Exportar" };
            importarExportarPanelSource.Items.Add(CrearBoton("🌐", "Exportar SHP", "EXPORTAR_SHP", o => EjecutarComandoLicenciado("ExportarSHP")));
            importarExportarPanelSource.Items.Add(CrearBoton("📥", "Importar CSV", "IMPORTAR_CSV", o => EjecutarComandoLicenciado("ImportarCSV")));
            importarExportarPanelSource.Items.Add(CrearBoton("🖨️", "Exportar Planos PDF", "EXPORTAR_PLANOS_PDF", o => EjecutarComandoLicenciado("ABRIRPLOTDIALOGMARCO")));
            importarExportarPanelSource.Items.Add(CrearBoton("📤", "Exportar Polilínea a CSV", "EXPORTAR_POLCSV", o => EjecutarComandoLicenciado("ExportarPolCSV")));
            ribbonTab.Panels.Add(new RibbonPanel { Source = importarExportarPanelSource });

            // ===================== CURVAS Y SUPERFICIES =====================
            var curvasPanelSource = new RibbonPanelSource { Title = "Curvas y Superficies" };
            curvasPanelSource.Items.Add(CrearBoton("🌄", "Curvas y Superficies", "CURVAS_SUPERFICIES", o => EjecutarComandoLicenciado("CIVILTOOLSMENU")));
            ribbonTab.Panels.Add(new RibbonPanel { Source = curvasPanelSource });

            // ===================== AZIMUTH Y COORDENADAS =====================
            var azimuthPanelSource = new RibbonPanelSource { Title = "Azimuth / Coordenadas" };
            azimuthPanelSource.Items.Add(CrearBoton("🧭", "Azimuth y Coordenadas", "AZIMUTH", o => EjecutarComandoLicenciado("AzimuthPut")));
            ribbonTab.Panels.Add(new RibbonPanel { Source = azimuthPanelSource });

            // ===================== CALCULADORA =====================
            var calcPanelSource = new RibbonPanelSource { Title = "Calculadora" };
            calcPanelSource.Items.Add(CrearBoton("💰", "Calculadora de Honorarios", "HONORARIOS", o =>
            {
                if (!Licencia.EsLicenciaValida())
                {
                    BloquearPorLicencia();
                    return;
                }
                try
                {
                    using (var form = new CalculoHonorariosMenu())
                        form.ShowDialog();
                }
                catch
                {
                    MessageBox.Show("No se pudo abrir la calculadora de honorarios.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }));
            ribbonTab.Panels.Add(new RibbonPanel { Source = calcPanelSource });

            // ===================== CONFIGURACIÓN GENERAL =====================
            var panelConfig = new RibbonPanelSource { Title = "Configuración" };
            panelConfig.Items.Add(CrearBoton("🔧", "Configuración General", "CONFIGURACION", o =>
            {
                if (!Licencia.EsLicenciaValida())
                {
                    BloquearPorLicencia();
                    return;
                }
                try
                {
                    using (var menu = new MenuConfiguracionForm())
                        menu.ShowDialog();
                }
                catch
                {
                    MessageBox.Show("No se pudo abrir la configuración.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }));
            ribbonTab.Panels.Add(new RibbonPanel { Source = panelConfig });

            // === MUY IMPORTANTE: siempre agrega el tab al Ribbon (en el último lugar) ===
            ribbon.Tabs.Add(ribbonTab);
        }

        /// <summary>
        /// Elimina el Ribbon de la interfaz (puedes restaurarlo con CrearRibbon()).
        /// </summary>
        public void QuitarRibbon()
        {
            var ribbon = ComponentManager.Ribbon;
            if (ribbon == null) return;

            // If ribbonTab is null, for example because CrearRibbon stopped at the licence or
            // ribbon check, nothing is removed even when a tab with TAB_ID is present.
            if (ribbonTab != null)
            {
                RibbonTab existenteTab = null;
                foreach (var tab in ribbon.Tabs)
                    if (tab.Id == TAB_ID) { existenteTab = tab; break; }
                if (existenteTab != null)
                    ribbon.Tabs.Remove(existenteTab);
            }
            // This line is only reached when the ribbon exists. Afterwards a second QuitarRibbon
            // removes nothing until CrearRibbon builds a tab again.
            ribbonTab = null;
        }

        // Helper para crear botones Ribbon conectados a acción
        private RibbonButton CrearBoton(string texto, string tooltip, string id, Action<object> onClick)
        {
            // Every button is large and uses vertical orientation. The onClick delegate is wrapped
            // in RelayCommand and set as the button's CommandHandler, which is the ribbon's route
            // from a click to the delegate.
            return new RibbonButton
            {
                Text = texto,
                ShowText = true,
                Id = id,
                ToolTip = tooltip,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                Size = RibbonItemSize.Large,
                CommandHandler = new RelayCommand(onClick)
            };
        }

        // Ejecuta comandos AutoCAD desde el Ribbon con validación de licencia
        private void EjecutarComandoLicenciado(string comando)
        {
            // All command buttons except four (Insertar Derrotero, Insertar Datos Cajetín,
            // Ubicación Geográfica and Añadir Puntos de Referencia) use this check, so it is the
            // single gate for them at click time.
            if (!Licencia.EsLicenciaValida())
            {
                BloquearPorLicencia();
                return;
            }
            try
            {
                // For example, comando "FlechaRecta" is sent as "FlechaRecta " with Enter. With no
                // active drawing, MdiActiveDocument is null, the member access throws, and the
                // catch turns that into the error message below.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
                    .SendStringToExecute(comando + " ", true, false, false);
            }
            catch
            {
                // comando is shown as passed in, without the added space.
                MessageBox.Show($"No se pudo ejecutar el comando {comando}.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Muestra advertencia si la licencia no está activada
        private void BloquearPorLicencia()
        {
            // This message is shown on each blocked click, and its wording differs from the one
            // CrearRibbon shows when it refuses to build the tab.
            MessageBox.Show(
                "Debe activar su licencia para utilizar las funciones del Ribbon ALNOTRO.\n" +
                "Contacte a soporte si ya posee una licencia.",
                "Licencia requerida", MessageBoxButtons.OK, MessageBoxIcon.Stop);
        }
    }
}
