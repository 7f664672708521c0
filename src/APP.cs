/*
 * Sets up the plugin when AutoCAD loads it. A valid licence is required first, and the activation
 * dialog is offered once. Settings are then loaded and the update check runs. Depending on the
 * menu mode, either the ribbon is built or the tool palette is shown. Both are deferred to the
 * application's Idle event, whose handlers remove themselves after they act, so each runs at most
 * once per Initialize. The palette set and the MainPalette control it hosts live in static fields
 * shared by the idle handler, the MENUCR command and the close and terminate paths; wherever the
 * palette is disposed, both fields are cleared so the next create call builds a new one.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.EditorInput;

[assembly: ExtensionApplication(typeof(ALNOTRO.App))]

namespace ALNOTRO
{
    /// <summary>
    /// The assembly-level ExtensionApplication attribute registers this class, so AutoCAD creates
    /// it, calls Initialize on load and calls Terminate on unload.
    /// </summary>
    public class App : IExtensionApplication
    {
        /// <summary>
        /// The session's single palette set. It is null until first created and is reset to null
        /// whenever it is disposed, which makes CrearYMostrarPaleta build a fresh one.
        /// </summary>
        private static PaletteSet _paleta;
        /// <summary>
        /// Constant identity passed to the PaletteSet constructor, so the palette set is recognised
        /// as the same one on every load.
        /// </summary>
        private static readonly Guid PaletaGuid = new Guid("a12e2d8b-4e15-49d7-b10f-9c3f06c3f712");
        /// <summary>
        /// One-shot flag, set once the palette has been seen visible, either automatically or
        /// through MENUCR. After that the auto-show idle handler detaches without doing anything.
        /// </summary>
        private static bool _paletaAutoMostradaEnSesion = false;
        private const string PaletaNombreUnico = "ALNOTRO_HerramientasPrincipales";
        /// <summary>
        /// The control hosted in the palette, kept so that a reused palette can have its content
        /// width readjusted through AcomodarAncho.
        /// </summary>
        public static MainPalette MiMainPaletteInstance;
        
        /// <summary>
        /// Read from settings on every access rather than cached, so the idle handler also sees a
        /// change made after Initialize.
        /// </summary>
        public static bool AutoAbrirPaleta => SettingsManager.AbrirAutoStart;

        public void Initialize()
        {
            // Declared outside the try so the catch can write to the command line if an editor was
            // already obtained. Otherwise, for example when no drawing is open or the failure came
            // earlier, it falls back to a message box.
            Editor editor = null;
            try
            {
                // =========================
                // 1) LICENCIA (una sola vez)
                // =========================
                if (!Licencia.EsLicenciaValida())
                {
                    // The activation form is modal, and any result other than OK stops loading.
                    using (var f = new LicenciaForm())
                    {
                        if (f.ShowDialog() != DialogResult.OK)
                        {
                            MessageBox.Show(
                                "Debe activar la licencia para utilizar ALNOTRO. El programa no puede continuar.",
                                "Licencia requerida", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            // Returning here leaves settings unloaded and no idle handler
                            // attached, so neither ribbon nor palette appears this session. MENUCR
                            // still checks the licence itself when used.
                            return; // no inicializar UI
                        }
                    }

                    // Verificación adicional post-activación
                    if (!Licencia.EsLicenciaValida())
                    {
                        // An OK result from the form is not enough on its own: if the licence
                        // still fails validation, loading stops the same way.
                        MessageBox.Show(
                            "Licencia no válida o vencida. El programa no puede continuar.",
                            "Licencia requerida", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }

                // =========================
                // 2) SETTINGS
                // =========================
                SettingsManager.LoadSettings();

                // =========================
                // 3) UPDATE CHECK
                // =========================
                AUTOMATICOUPDATE.ChequearYActualizarAlIniciar();

                // Obtained after settings and the update check. The null-conditional is needed
                // because no drawing may be open at load time.
                editor = Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.MdiActiveDocument?.Editor;

                // =========================
                // 4) MODO RIBBON O PALETA
                // =========================
                if (SettingsManager.ModoMenu == TipoMenu.Ribbon)
                {
                    // Ribbon mode closes any palette left over and removes an existing ribbon
                    // before recreating it, so the ribbon is not added twice.
                    CerrarPaleta();
                    RibbonMenu.Instance.QuitarRibbon();
                    
                    // Building the ribbon is deferred to the first Idle event, and the handler
                    // unsubscribes itself there.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle +=
                        AplicacionIdle_MostrarRibbonSiNecesario;
                }
                else
                {
                    // Palette mode only removes the ribbon. The palette is shown automatically
                    // only when auto-open is on; otherwise it appears only through MENUCR.
                    RibbonMenu.Instance.QuitarRibbon();

                    if (AutoAbrirPaleta)
                    {
                        // Reset so that the idle handler actually attempts the auto-show.
                        _paletaAutoMostradaEnSesion = false;
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle +=
                            AplicacionIdle_ManejarAutoShowPaleta;
                    }
                }
            }
            catch (System.Exception ex)
            {
                string errorMsg = "\nError durante la inicialización del plugin ALNOTRO_HerramientasPrincipales: " + ex.Message;

                if (editor != null)
                    editor.WriteMessage(errorMsg);
                else
                    MessageBox.Show("Error en Initialize del plugin: " + ex.Message,
                        "Error ALNOTRO_HerramientasPrincipales", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs on the first Idle event in ribbon mode. Whether the licence check fails, creation
        /// succeeds or creation throws, the handler unsubscribes, so the ribbon is attempted
        /// exactly once.
        /// </summary>
        private static void AplicacionIdle_MostrarRibbonSiNecesario(object sender, EventArgs e)
        {
            // Verificar licencia antes de mostrar el Ribbon
            if (!Licencia.EsLicenciaValida())
            {
                // Si la licencia no es válida, no mostrar el Ribbon
                // y detener el evento Idle para evitar múltiples intentos
                MessageBox.Show(
                    "Debe activar la licencia para utilizar ALNOTRO.",
                    "Licencia requerida", MessageBoxButtons.OK, MessageBoxIcon.Error);
                
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= 
                    AplicacionIdle_MostrarRibbonSiNecesario;
                return;
            }

            try
            {
                RibbonMenu.Instance.CrearRibbon();
            }
            catch (System.Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                    .MdiActiveDocument?.Editor?.WriteMessage("\nError al crear el Ribbon: " + ex.Message);
            }
            finally
            {
                // Placed in finally so that a throwing CrearRibbon is not retried on every idle
                // tick.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= 
                    AplicacionIdle_MostrarRibbonSiNecesario;
            }
        }

        /// <summary>
        /// Idle handler for palette mode with auto-open. It stays subscribed while there is no
        /// active, writable document with a database, and makes one attempt as soon as such a
        /// document exists. It detaches after that attempt, on an invalid licence, when auto-open
        /// has been switched off, or when the palette was already shown.
        /// </summary>
        private static void AplicacionIdle_ManejarAutoShowPaleta(object sender, EventArgs e)
        {
            // Covers two cases: MENUCR already showed the palette, or auto-open was turned off
            // after Initialize subscribed this handler.
            if (_paletaAutoMostradaEnSesion || !SettingsManager.AbrirAutoStart)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= 
                    AplicacionIdle_ManejarAutoShowPaleta;
                return;
            }

            // Verificar licencia antes de mostrar la paleta
            if (!Licencia.EsLicenciaValida())
            {
                // Si la licencia no es válida, no mostrar la paleta
                // y detener el evento Idle
                MessageBox.Show(
                    "Debe activar la licencia para utilizar ALNOTRO.",
                    "Licencia requerida", MessageBoxButtons.OK, MessageBoxIcon.Error);
                
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= 
                    AplicacionIdle_ManejarAutoShowPaleta;
                return;
            }

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // If these conditions fail, nothing is detached and the check repeats on the next idle
            // tick, for example until a drawing is opened or becomes writable.
            if (doc != null && doc.Database != null && !doc.IsReadOnly && !_paletaAutoMostradaEnSesion)
            {
                try
                {
                    CrearYMostrarPaleta();
                    // The one-shot flag is set only once the palette is actually visible; the
                    // handler is detached after any attempt, because a create call that leaves the
                    // palette hidden has already shown its own message and would show it again on
                    // every idle tick.
                    if (_paleta != null && _paleta.Visible)
                    {
                        _paletaAutoMostradaEnSesion = true;
                    }
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= 
                        AplicacionIdle_ManejarAutoShowPaleta;
                }
                catch (System.Exception ex)
                {
                    doc?.Editor?.WriteMessage(
                        "\nError al intentar mostrar la paleta automáticamente vía Idle: " + ex.Message);
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= 
                        AplicacionIdle_ManejarAutoShowPaleta;
                }
            }
        }

        /// <summary>
        /// Removing a handler that was never added has no effect, so both are removed regardless of
        /// which menu mode was chosen.
        /// </summary>
        public void Terminate()
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= 
                AplicacionIdle_MostrarRibbonSiNecesario;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= 
                AplicacionIdle_ManejarAutoShowPaleta;
            // Disposes the palette and clears both static fields, as CerrarPaleta does.
            _paleta?.Dispose();
            _paleta = null;
            MiMainPaletteInstance = null;
            RibbonMenu.Instance.QuitarRibbon();
        }

        /// <summary>
        /// MENUCR command. It shows the palette on demand, and only in graphic-menu mode.
        /// </summary>
        [CommandMethod("MENUCR")]
        public static void MostrarPaletaManual()
        {
            // Verificar licencia antes de ejecutar
            if (!Licencia.EsLicenciaValida())
            {
                MessageBox.Show(
                    "Debe activar la licencia para utilizar ALNOTRO.",
                    "Licencia requerida", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (SettingsManager.ModoMenu != TipoMenu.Grafico)
            {
                MessageBox.Show(
                    "El menú gráfico está desactivado. Cambia a menú gráfico desde Configuración.",
                    "Modo de menú", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            CrearYMostrarPaleta();
            // Once the palette is visible, the pending auto-show is cancelled so the idle handler
            // does not try again later in the session.
            if (_paleta != null && _paleta.Visible)
            {
                _paletaAutoMostradaEnSesion = true;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= 
                    AplicacionIdle_ManejarAutoShowPaleta;
            }
        }


        /// <summary>
        /// Runs the licence and menu-mode checks, then reuses the existing palette if there is one
        /// or builds it on first call. Minimum height is 450 and the initial height of a new
        /// palette is 600.
        /// </summary>
        public static void CrearYMostrarPaleta()
        {
            // Verificar licencia antes de crear/mostrar la paleta
            if (!Licencia.EsLicenciaValida())
            {
                MessageBox.Show(
                    "Debe activar la licencia para utilizar ALNOTRO.",
                    "Licencia requerida", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (SettingsManager.ModoMenu != TipoMenu.Grafico)
            {
                MessageBox.Show(
                    "El menú gráfico está desactivado. Cambia a menú gráfico desde Configuración.",
                    "Modo de menú", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Worked example: with MenuEstrecho true, anchoReal = 130 and anchoTotalPaleta = 130 +
            // 40 = 170. Otherwise it is 260 + 40 = 300. The 40 covers the palette frame around the
            // content width handed to AcomodarAncho.
            int anchoReal = SettingsManager.MenuEstrecho ? 130 : 260;
            int bordeW = 40;
            int anchoTotalPaleta = anchoReal + bordeW;

            // An existing palette is reused: only its width (and minimum width) is refreshed to
            // follow the current narrow setting, keeping the height the user set, and it is shown
            // and brought forward.
            if (_paleta != null && !_paleta.IsDisposed)
            {
                _paleta.MinimumSize = new System.Drawing.Size(anchoTotalPaleta, 450);
                _paleta.Size = new System.Drawing.Size(anchoTotalPaleta, _paleta.Size.Height);

                if (MiMainPaletteInstance != null)
                {
                    // Keeps the hosted control's layout in step with the new frame width.
                    MiMainPaletteInstance.AcomodarAncho(anchoReal);
                }

                if (!_paleta.Visible)
                {
                    _paleta.Visible = true;
                }

                try
                {
                    // Activate(0) selects the palette at index 0, the only one added here. A
                    // failure is only reported on the command line, and the palette stays visible.
                    _paleta.Activate(0);
                }
                catch (System.Exception ex)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                        .MdiActiveDocument?.Editor?.WriteMessage(
                            "\nError al activar paleta existente: " + ex.Message);
                }
                return;
            }

            // First creation. Docking is limited to the left and right sides, and the palette
            // offers a properties menu, snapping and a close button.
            _paleta = new PaletteSet("ALNOTRO Herramientas", PaletaNombreUnico, PaletaGuid)
            {
                Style = PaletteSetStyles.ShowPropertiesMenu |
                        PaletteSetStyles.Snappable |
                        PaletteSetStyles.ShowCloseButton,

                DockEnabled = DockSides.Right | DockSides.Left,
                MinimumSize = new System.Drawing.Size(anchoTotalPaleta, 450),
                Size = new System.Drawing.Size(anchoTotalPaleta, 600)
            };

            try
            {
                // The icon is looked up next to the plugin assembly. A missing file or a load
                // error only produces a command-line warning, and the palette is still built
                // without the icon.
                string dllFolder = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (dllFolder != null)
                {
                    string iconPathPaleta = System.IO.Path.Combine(dllFolder, "icono_alnotro.ico");

                    if (System.IO.File.Exists(iconPathPaleta))
                    {
                        _paleta.Icon = new System.Drawing.Icon(iconPathPaleta);
                    }
                    else
                    {
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                            .MdiActiveDocument?.Editor?.WriteMessage(
                                "\nAdvertencia: Ícono de paleta no encontrado en '" + iconPathPaleta + "'.");
                    }
                }
            }
            catch (System.Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                    .MdiActiveDocument?.Editor?.WriteMessage(
                        "\nAdvertencia al cargar ícono de paleta: " + ex.Message);
            }

            try
            {
                // If building the control, adding it or activating it throws, the half-built
                // palette is disposed and both fields cleared, so the next call starts over.
                MiMainPaletteInstance = new MainPalette();
                MiMainPaletteInstance.Dock = System.Windows.Forms.DockStyle.Fill;

                MiMainPaletteInstance.AcomodarAncho(anchoReal);

                _paleta.Add("Herramientas", MiMainPaletteInstance);
                _paleta.Visible = true;
                _paleta.Activate(0);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("No se pudo cargar el contenido de la paleta:\n" + ex.ToString(),
                    "Error Paleta ALNOTRO_HerramientasPrincipales", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _paleta?.Dispose();
                _paleta = null;
                MiMainPaletteInstance = null;
            }
        }

        /// <summary>
        /// Hides and then disposes the palette, swallowing any exception from either step so that
        /// the fields are still cleared. Initialize calls it in ribbon mode, so a later create
        /// builds a fresh palette.
        /// </summary>
        public static void CerrarPaleta()
        {
            if (_paleta != null)
            {
                try
                {
                    _paleta.Visible = false;
                    _paleta.Dispose();
                }
                catch { }
                _paleta = null;
                MiMainPaletteInstance = null;
            }
        }
    }
}
