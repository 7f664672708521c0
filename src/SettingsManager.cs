/*
 * Keeps the add-in's settings in a case-insensitive key/value dictionary that mirrors a key=value
 * text file in the user's roaming application data folder. The static constructor loads that file
 * once. Typed properties then read through GetSetting and fall back to a default when a key is
 * missing or does not parse; they write through SetSetting, which updates the dictionary and
 * rewrites the file on every change. A separate group of plan-sheet properties are plain in-memory
 * values: LoadSettings fills them, only SaveSettings writes them, and ResetPlanoSettings derives
 * the session's scaled sheet size, colours and line widths from them. Numbers are stored in
 * invariant culture, so a file reads back the same under any regional setting.
 */
using Autodesk.AutoCAD.Runtime;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Globalization;
using System.Reflection;
using Microsoft.Win32; // Necesario para leer el registro

namespace ALNOTRO
 {
    /// <summary>
    /// Every member is static and shares configValues. The first access to any member runs the
    /// static constructor, which loads the file.
    /// </summary>
    public static class SettingsManager
     {
        // --- Nombre del Archivo INI ---
        private static readonly string _settingsFileName = "ALNOTRO_Config.ini"; // AHORA ES .INI

        // --- Claves (Constantes) ---
        private const string KEY_AbrirAutoStart = "AbrirAutoStart";
        /// <summary>
        /// Keys are matched without regard to case, both in memory and when SetSetting searches the
        /// file, so keys differing only in case name the same entry.
        /// </summary>
        private const string KEY_BuscarActualizacionesAuto = "BuscarActualizacionesAuto";
        private const string KEY_TipoMenu = "TipoMenu";
        private const string KEY_ExportarCsvAutomatico = "ExportarCsvAutomatico";
        private const string KEY_Suavizado = "SuavizadoCurvas";
        private const string KEY_ColorCurvaNivel = "ColorCurvaNivel";
        private const string KEY_EnableRefineSurface = "EnableRefineSurface";
        private const string KEY_RefineBorderSpacing = "RefineBorderSpacing";
        private const string KEY_NotasUsuario = "NotasUsuario";
        private const string KEY_NotasSeleccionadas = "NotasSeleccionadas";
        private const string KEY_FuenteNotas = "NotasFuente"; // Nombre corto
        private const string KEY_TamanoNotas = "NotasTamano"; // Nombre corto
        private const string KEY_EstiloNotas = "NotasEstilo"; // Nombre corto
        private const string KEY_ColorNotasAci = "NotasColorAci"; // Nombre corto
        private const string KEY_CC_TamanoTexto = "CC_TamanoTexto";
        private const string KEY_CC_ColorTexto = "CC_ColorTexto";
        private const string KEY_CC_Escala = "CC_Escala";
        private const string KEY_CC_ColorCuadro = "CC_ColorCuadro";
        private const string KEY_ImportarCsv_TextHeight = "ImportarCsv_TextHeight";

        // --- Valores predeterminados originales (para "Reset" y "No encontrado") ---
        private const double ESCALA_DEFAULT_INICIAL = 1000.0;
        /// <summary>
        /// ResetPlanoSettings parses paper text as width x height in centimetres, and uses this
        /// value when the saved text does not parse.
        /// </summary>
        private const string PAPEL_DEFAULT_INICIAL = "32cm x 44cm";
        private const string ORIENTACION_DEFAULT_INICIAL = "Vertical";
        private const short COLOR_MARCO_DEFAULT_INICIAL = 1;
        private const short COLOR_CAJETIN_DEFAULT_INICIAL = 5;
        private const double GROSOR_MARCO_CM_DEFAULT_INICIAL = 0.1;
        private const double GROSOR_CAJETIN_CM_DEFAULT_INICIAL = 0.06;
        private const double TAMANO_TEXTO_ETIQUETA_DEFAULT_INICIAL = 1.0;
        private const short COLOR_TEXTO_ETIQUETA_DEFAULT_INICIAL = 3;
        private const short COLOR_CURVA_NIVEL_DEFAULT_INICIAL = 30;
        private const double INTERVALO_ETIQUETA_COLOR_DEFAULT_INICIAL = 5.0;
        private const bool REFINE_SURFACE_DEFAULT = false;
        private const double REFINE_SPACING_DEFAULT = 1.0;

        // --- Diccionario para guardar la configuración en memoria ---
        private static readonly Dictionary<string, string> configValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // Case-insensitive

        // --- Propiedad para Concave Hull ---
        public static int ConcaveHullKMin { get; set; } = 10; // Default K value

        // --- Propiedades de Planos (Default y Selección Temporal) ---
        public static double EscalaPredeterminadaPlano { get; set; } = ESCALA_DEFAULT_INICIAL;
        /// <summary>
        /// These plan-sheet properties are not backed by configValues. Assigning them changes only
        /// memory; LoadSettings refills them from the file, and only SaveSettings writes them back.
        /// </summary>
        public static string LastUsedPaperSize { get; set; } = PAPEL_DEFAULT_INICIAL;
        public static string LastUsedOrientation { get; set; } = ORIENTACION_DEFAULT_INICIAL;
        public static short ColorMarcoPredeterminado { get; set; } = COLOR_MARCO_DEFAULT_INICIAL; // Red
        public static short ColorCajetinPredeterminado { get; set; } = COLOR_CAJETIN_DEFAULT_INICIAL; // Blue
        public static double GrosorMarcoPredeterminadoCm { get; set; } = GROSOR_MARCO_CM_DEFAULT_INICIAL;
        public static double GrosorCajetinPredeterminadoCm { get; set; } = GROSOR_CAJETIN_CM_DEFAULT_INICIAL;
        public static double TamanoTextoEtiqueta { get; set; } = TAMANO_TEXTO_ETIQUETA_DEFAULT_INICIAL;
        public static short ColorTextoEtiqueta { get; set; } = COLOR_TEXTO_ETIQUETA_DEFAULT_INICIAL; // Green
        public static double IntervaloEtiquetaColor { get; set; } = INTERVALO_ETIQUETA_COLOR_DEFAULT_INICIAL;
        // --- Propiedad para indicar si el plano fue definido por PaletaPlanos ---
        public static bool DefinidoPorPaleta { get; set; } = false;

        // --- Constructor Estático o Método Inicializador ---
        static SettingsManager()
        {
            // Static initializers run before this body, so configValues already exists and the
            // plan defaults are already set when LoadSettings overwrites them.
            LoadSettings(); // Cargar configuración al iniciar
        }

        // --- Propiedades públicas para leer/escribir valores guardados ---

        // Propiedad para la configuración de AutoStart (Booleano)
        public static bool AbrirAutoStart
        {
            // A key absent from the file reads as false here, but LoadSettings writes true on the
            // first run, when it creates the file.
            get { return GetBool(KEY_AbrirAutoStart, false); }
            set { SetBool(KEY_AbrirAutoStart, value); }
        }

        // NUEVA Propiedad para el tipo de menú (Enum)
        public static TipoMenu ModoMenu
        {
            get
            {
                string val = GetSetting(KEY_TipoMenu) ?? "Grafico";
                // Only the text Ribbon, ignoring case and surrounding spaces, selects the ribbon;
                // any other stored text falls back to the graphic menu.
                return val.Trim().Equals("Ribbon", StringComparison.OrdinalIgnoreCase) ? TipoMenu.Ribbon : TipoMenu.Grafico;
            }
            set { SetSetting(KEY_TipoMenu, value == TipoMenu.Ribbon ? "Ribbon" : "Grafico"); }
        }

        // Propiedad para el lado del menú gráfico (string)
        public static string LadoMenu
        {
            get { return GetSetting("LadoMenu") ?? "Izquierda"; }
            // A null assignment stores the default side instead of an empty value.
            set { SetSetting("LadoMenu", value ?? "Izquierda"); }
        }

        // Propiedad para el menú estrecho (booleano)
        public static bool MenuEstrecho
        {
            get { return GetBool("MenuEstrecho", false); }
            set { SetBool("MenuEstrecho", value); }
        }

        // Propiedad para la distancia del texto al punto de curva nivel en metros (double)
        public static double DistanciaTextoEtiqueta
        {
            get { return GetDouble("DistanciaTextoEtiqueta", 1.5); }
            set { SetDouble("DistanciaTextoEtiqueta", value); }
        }

        // Dirección del servicio de reconocimiento de texto que usa OCRForm
        public static string OcrUrl
        {
            // Assigning null stores null in memory, so the getter returns the built-in default for
            // now. The file, however, gets OcrUrl= with nothing after it, and after the next load
            // the getter returns an empty string.
            get { return GetSetting("OcrUrl") ?? "https://vision.googleapis.com/v1/images:annotate"; }
            set { SetSetting("OcrUrl", value); }
        }

        // Carpeta del servicio de actualizaciones (version.txt y el instalador) que usan AUTOMATICOUPDATE y MenuConfiguracionForm
        public static string ActualizacionesUrl
        {
            // Behaves like OcrUrl when null is assigned: the default in memory, an empty value
            // after a reload.
            get { return GetSetting("ActualizacionesUrl") ?? "https://updates.example/descargar/"; }
            set { SetSetting("ActualizacionesUrl", value); }
        }

        // Propiedad para exportar CSV al generar Curva de Nivel (Booleano)
        public static bool ExportarCsvAutomatico
        {
            get { return GetBool(KEY_ExportarCsvAutomatico, false); }
            set { SetBool(KEY_ExportarCsvAutomatico, value); }
        }

        // Propiedad para el Color de la Curva de Nivel (short)
        public static short ColorCurvaNivel
        {
            get { return (short)GetInt(KEY_ColorCurvaNivel, COLOR_CURVA_NIVEL_DEFAULT_INICIAL); }
            set { SetInt(KEY_ColorCurvaNivel, value); }
        }

        // Propiedad para el Suavizado (int)
        public static int NivelSuavizadoCurvas
        {
            get { return GetInt(KEY_Suavizado, 0); }
            set { SetInt(KEY_Suavizado, value); }
        }

        // Propiedades para Notas Técnicas
        public static string NotasUsuarioSerializadas
        {
            // Each serialized note list is held as one value. LoadSettings splits a line at its
            // first '=' and SetSetting writes the value as is, so the text may contain '=' but not
            // line breaks.
            get { return GetSetting(KEY_NotasUsuario) ?? ""; }
            set { SetSetting(KEY_NotasUsuario, value ?? ""); }
        }

        public static string NotasSeleccionadasSerializadas
        {
            get { return GetSetting(KEY_NotasSeleccionadas) ?? ""; }
            set { SetSetting(KEY_NotasSeleccionadas, value ?? ""); }
        }

        public static string NotasFuente
        {
            get { return GetSetting(KEY_FuenteNotas) ?? "RomanT"; }
            set { SetSetting(KEY_FuenteNotas, value ?? "RomanT"); }
        }

        public static float NotasTamano
        {
            get
            {
                string val = GetSetting(KEY_TamanoNotas) ?? "2.0";
                // A zero, negative or unparsable size falls back to 2.0; for example
                // NotasTamano=-1 reads as 2.
                if (float.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out float n) && n > 0)
                {
                    return n;
                }
                return 2.0f;
            }
            set { SetSetting(KEY_TamanoNotas, value.ToString(CultureInfo.InvariantCulture)); }
        }

        public static System.Drawing.FontStyle NotasEstilo
        {
            get
            {
                // The style is stored as the integer of the FontStyle flags enum, so Bold plus
                // Italic is saved as 3. Any integer that parses is cast directly to FontStyle.
                string val = GetSetting(KEY_EstiloNotas) ?? ((int)System.Drawing.FontStyle.Italic).ToString();
                if (int.TryParse(val, out int n))
                {
                    return (System.Drawing.FontStyle)n;
                }
                return System.Drawing.FontStyle.Italic;
            }
            set { SetSetting(KEY_EstiloNotas, ((int)value).ToString()); }
        }

        public static int NotasColorAci
        {
            get { return GetInt(KEY_ColorNotasAci, 7); }
            set { SetInt(KEY_ColorNotasAci, value); }
        }

        // Propiedad para controlar si se realiza la búsqueda de actualizaciones automática (Booleano)
        public static bool BuscarActualizacionesAuto
        {
            get { return GetBool(KEY_BuscarActualizacionesAuto, false); }
            set { SetBool(KEY_BuscarActualizacionesAuto, value); }
        }

        // Propiedad para el Índice Inflacionario (double)
        public static double IndiceInflacionario
        {
            get { return GetDouble("IndiceInflacionario", 33.426); }
            set { SetDouble("IndiceInflacionario", value); }
        }

        public static double ImportarCsvTextHeight
        {
            get { return GetDouble(KEY_ImportarCsv_TextHeight, 1.0); }
            set { SetDouble(KEY_ImportarCsv_TextHeight, value); }
        }

        // Propiedad para activar el refinado de superficie en la triangulación (Booleano)
        public static bool EnableRefineSurface
        {
            get { return GetBool(KEY_EnableRefineSurface, REFINE_SURFACE_DEFAULT); }
            set { SetBool(KEY_EnableRefineSurface, value); }
        }

        // Propiedad para el espaciado de la malla de refinado (double)
        public static double RefineBorderSpacing
        {
            get { return GetDouble(KEY_RefineBorderSpacing, REFINE_SPACING_DEFAULT); }
            set { SetDouble(KEY_RefineBorderSpacing, value); }
        }

        // Propiedades para Cuadro de Construcción
        public static double CC_TamanoTexto
        {
            get { return GetDouble(KEY_CC_TamanoTexto, 0.0017); }
            set { SetDouble(KEY_CC_TamanoTexto, value); }
        }

        public static int CC_ColorTextoArgb
        {
            // Colours are stored as packed ARGB integers. An opaque colour has 255 in the alpha
            // byte, which sets the sign bit, so the stored number is negative; GetInt reads it
            // back unchanged.
            get { return GetInt(KEY_CC_ColorTexto, System.Drawing.Color.Blue.ToArgb()); }
            set { SetInt(KEY_CC_ColorTexto, value); }
        }

        public static double CC_Escala
        {
            // Starts from the same default as the plan scale but is stored under its own key, so
            // the two scales can differ.
            get { return GetDouble(KEY_CC_Escala, ESCALA_DEFAULT_INICIAL); }
            set { SetDouble(KEY_CC_Escala, value); }
        }

        public static int CC_ColorCuadroArgb
        {
            get { return GetInt(KEY_CC_ColorCuadro, System.Drawing.Color.Yellow.ToArgb()); }
            set { SetInt(KEY_CC_ColorCuadro, value); }
        }

        // Lógica Setting (re-escrita para INI)
        public static string GetSetting(string key)
        {
            // Returns null both for a missing key and for a key that SetSetting set to null in
            // memory. Values loaded from the file are never null, though they may be empty.
            if (configValues.TryGetValue(key, out string value))
            {
                return value;
            }
            return null;
        }

        // Guarda un valor y lo escribe en el archivo .INI (MÉTODO MODIFICADO)
        public static void SetSetting(string key, string value)
        {
            // Actualizar valor en diccionario para tener config en vivo
            configValues[key] = value;

            // The whole file is read and rewritten on each call, so every typed setter costs one
            // file read and one file write.
            string settingsFilePath = GetSettingsFilePath();
            var lines = new List<string>();
            bool found = false;

            if (File.Exists(settingsFilePath))
            {
                lines = File.ReadAllLines(settingsFilePath).ToList();
                for (int i = 0; i < lines.Count; i++)
                {
                    string trimmedLine = lines[i].TrimStart();
                    // Blank lines and lines starting with # are skipped here and kept unchanged in
                    // the rewritten file, so section comments written by SaveSettings survive.
                    if (string.IsNullOrWhiteSpace(lines[i]) || trimmedLine.StartsWith("#")) continue;

                    var parts = lines[i].Split(new[] { '=' }, 2);
                    // Keys are compared after trimming and ignoring case, and only the first
                    // matching line is replaced.
                    if (parts.Length == 2 && parts[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        // The line is rebuilt with the key spelled as the caller passed it, so a
                        // key cased differently in the file takes on the caller's casing.
                        lines[i] = $"{key}={value}"; // Actualizar la línea
                        found = true;
                        break;
                    }
                }
            }

            if (!found)
            {
                // A key not yet in the file is appended after every existing line, below the last
                // section, until SaveSettings rewrites the file.
                lines.Add($"{key}={value}");
            }
            // There is no exception handling here. If the write fails, the exception reaches the
            // caller while the dictionary already holds the new value.
            File.WriteAllLines(settingsFilePath, lines);
        }

        // Auxiliares para los tipos de datos
        private static double GetDouble(string key, double defaultValue)
        {
            string val = GetSetting(key);
            // NumberStyles.Any with invariant culture takes a point as the decimal separator and a
            // comma as the thousands separator, so a hand-written 1,5 reads as 15.
            if (double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out double result))
                return result;
            return defaultValue;
        }
        private static void SetDouble(string key, double value)
        {
            // Invariant formatting always writes a point as the decimal separator, whatever the
            // Windows regional settings are.
            SetSetting(key, value.ToString(CultureInfo.InvariantCulture));
        }

        private static int GetInt(string key, int defaultValue)
        {
            string val = GetSetting(key);
            if (int.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out int result))
                return result;
            return defaultValue;
        }
        private static void SetInt(string key, int value)
        {
            SetSetting(key, value.ToString(CultureInfo.InvariantCulture));
        }

        private static bool GetBool(string key, bool defaultValue)
        {
            string val = GetSetting(key);
            if (val == null) return defaultValue;
            // Only true, yes or si in any case, or exactly 1, count as true. Any other value that
            // is present, including an empty one, gives false instead of the default.
            return val.Equals("true", StringComparison.OrdinalIgnoreCase) || val.Equals("1") || val.Equals("yes", StringComparison.OrdinalIgnoreCase) || val.Equals("si", StringComparison.OrdinalIgnoreCase);
        }
        private static void SetBool(string key, bool value)
        {
            // Writes lowercase true or false, which GetBool reads back.
            SetSetting(key, value ? "true" : "false");
        }

        // --- Métodos de Parseo y Creación del Archivo INI ---

        // Carga todos los valores del archivo a la memoria
        public static void LoadSettings()
        {
            // Clearing first makes a reload reflect only what the file holds now, not keys left
            // over from an earlier load.
            configValues.Clear();
            
            string settingsFilePath = GetSettingsFilePath();

            // Si no existe el archivo, crearlo con los valores predeterminados
            if (!File.Exists(settingsFilePath))
            {
                // On the first run these two calls create the file, and then SaveSettings rewrites
                // it in full. The getters it reads see Ribbon and true in the dictionary and their
                // defaults for every other key.
                SetSetting(KEY_TipoMenu, "Ribbon");
                SetSetting(KEY_AbrirAutoStart, "true");
                SaveSettings();
            }

            try
            {
                var lines = File.ReadAllLines(settingsFilePath);
                // Lines without '=' are skipped. If a key appears more than once, the last
                // occurrence wins because each one overwrites the dictionary entry.
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#")) continue;

                    // Splitting at the first '=' only lets a value contain '='.
                    var parts = line.Split(new[] { '=' }, 2);
                    if (parts.Length == 2)
                    {
                        // Key and value are both trimmed, so spaces around '=' or at the end of a
                        // value are not kept.
                        string key = parts[0].Trim();
                        string val = parts[1].Trim();
                        configValues[key] = val;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is only shown. Execution continues into finally, so the plan
                // properties still get values.
                MessageBox.Show($"Error al cargar configuración desde '{settingsFilePath}':\n{ex.Message}", "Error de Configuración", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // This runs even when reading failed. Each plan property takes its file value or,
                // when the key is missing or does not parse, its initial constant.
                EscalaPredeterminadaPlano = GetDouble("EscalaPredeterminadaPlano", ESCALA_DEFAULT_INICIAL);
                LastUsedPaperSize = GetSetting("LastUsedPaperSize") ?? PAPEL_DEFAULT_INICIAL;
                LastUsedOrientation = GetSetting("LastUsedOrientation") ?? ORIENTACION_DEFAULT_INICIAL;
                ColorMarcoPredeterminado = (short)GetInt("ColorMarcoPredeterminado", COLOR_MARCO_DEFAULT_INICIAL);
                ColorCajetinPredeterminado = (short)GetInt("ColorCajetinPredeterminado", COLOR_CAJETIN_DEFAULT_INICIAL);
                GrosorMarcoPredeterminadoCm = GetDouble("GrosorMarcoPredeterminadoCm", GROSOR_MARCO_CM_DEFAULT_INICIAL);
                GrosorCajetinPredeterminadoCm = GetDouble("GrosorCajetinPredeterminadoCm", GROSOR_CAJETIN_CM_DEFAULT_INICIAL);
                TamanoTextoEtiqueta = GetDouble("TamanoTextoEtiqueta", TAMANO_TEXTO_ETIQUETA_DEFAULT_INICIAL);
                ColorTextoEtiqueta = (short)GetInt("ColorTextoEtiqueta", COLOR_TEXTO_ETIQUETA_DEFAULT_INICIAL);
                IntervaloEtiquetaColor = GetDouble("IntervaloEtiquetaColor", INTERVALO_ETIQUETA_COLOR_DEFAULT_INICIAL);
                // Must follow the assignments above, because it computes the scaled sheet from
                // LastUsedPaperSize, LastUsedOrientation and EscalaPredeterminadaPlano.
                ResetPlanoSettings();
            }
        }
        // Datos del machote actual (en memoria)
        public static SettingsManager.MachoteData MachoteActual { get; set; }

        // Guarda toda la configuración al archivo .INI
        // MÉTODO MODIFICADO PARA FORMATO INI
        public static void SaveSettings()
        {
            // Builds the whole file from the current values, so comments, blank lines and key
            // order from the old file are replaced by this layout.
            string settingsFilePath = GetSettingsFilePath();
            try
            {
                // An entry with a null value is a section header whose key is the comment text.
                // Values come from the getters, so a key missing from memory is written with its
                // getter default; for example, an empty dictionary yields NotasTamano=2 and
                // TipoMenu=Grafico.
                var content = new Dictionary<string, string?>
                {
                    { "# --- Planos ---", null },
                    { "EscalaPredeterminadaPlano", EscalaPredeterminadaPlano.ToString(CultureInfo.InvariantCulture) },
                    { "LastUsedPaperSize", LastUsedPaperSize },
                    { "LastUsedOrientation", LastUsedOrientation },
                    { "ColorMarcoPredeterminado", ColorMarcoPredeterminado.ToString() },
                    { "ColorCajetinPredeterminado", ColorCajetinPredeterminado.ToString() },
                    { "GrosorMarcoPredeterminadoCm", GrosorMarcoPredeterminadoCm.ToString(CultureInfo.InvariantCulture) },
                    { "GrosorCajetinPredeterminadoCm", GrosorCajetinPredeterminadoCm.ToString(CultureInfo.InvariantCulture) },
                    { KEY_ExportarCsvAutomatico, ExportarCsvAutomatico.ToString().ToLowerInvariant() },
                    
                    { "# --- Curvas de Nivel ---", null },
                    { "TamanoTextoEtiqueta", TamanoTextoEtiqueta.ToString(CultureInfo.InvariantCulture) },
                    { "ColorTextoEtiqueta", ColorTextoEtiqueta.ToString() },
                    { "IntervaloEtiquetaColor", IntervaloEtiquetaColor.ToString(CultureInfo.InvariantCulture) },
                    { KEY_Suavizado, NivelSuavizadoCurvas.ToString() },
                    { KEY_ColorCurvaNivel, ColorCurvaNivel.ToString() },
                    { "DistanciaTextoEtiqueta", DistanciaTextoEtiqueta.ToString(CultureInfo.InvariantCulture) },
                    { KEY_EnableRefineSurface, EnableRefineSurface.ToString().ToLowerInvariant() },
                    { KEY_RefineBorderSpacing, RefineBorderSpacing.ToString(CultureInfo.InvariantCulture) },

                    { "# --- Modo de Menú y Actualizaciones ---", null },
                    { KEY_TipoMenu, ModoMenu == TipoMenu.Ribbon ? "Ribbon" : "Grafico" },
                    { "LadoMenu", LadoMenu },
                    { "MenuEstrecho", MenuEstrecho.ToString().ToLowerInvariant() },
                    { KEY_AbrirAutoStart, AbrirAutoStart.ToString().ToLowerInvariant() },
                    { KEY_BuscarActualizacionesAuto, BuscarActualizacionesAuto.ToString().ToLowerInvariant() },
                    { "OcrUrl", OcrUrl },
                    { "ActualizacionesUrl", ActualizacionesUrl },
                    { "IndiceInflacionario", IndiceInflacionario.ToString(CultureInfo.InvariantCulture) },

                    { "# --- Cajetín Manual ---", null },
                    { "Cajetin_ResponsableNombre", Cajetin_ResponsableNombre },
                    { "Cajetin_NombreTopografo", Cajetin_NombreTopografo },
                    { "Cajetin_InfoAdicional", Cajetin_InfoAdicional },
                    { "Cajetin_InfoRegistro", Cajetin_InfoRegistro },
                    { "Cajetin_Propietario", Cajetin_Propietario },
                    { "Cajetin_Cita_Plano", Cajetin_Cita_Plano },
                    { "Cajetin_Elaborado_por", Cajetin_Elaborado_por },
                    { "Cajetin_ColorTextoAci", Cajetin_ColorTextoAci.ToString() },
                    { "Cajetin_TextStyleName", Cajetin_TextStyleName },

                    { "# --- Notas Técnicas ---", null },
                    { KEY_NotasUsuario, NotasUsuarioSerializadas },
                    { KEY_NotasSeleccionadas, NotasSeleccionadasSerializadas },
                    { KEY_FuenteNotas, NotasFuente },
                    { KEY_TamanoNotas, NotasTamano.ToString(CultureInfo.InvariantCulture) },
                    { KEY_EstiloNotas, ((int)NotasEstilo).ToString() },
                    { KEY_ColorNotasAci, NotasColorAci.ToString() },

                    { "# --- Cuadro de Construcción ---", null },
                    { KEY_CC_TamanoTexto, CC_TamanoTexto.ToString(CultureInfo.InvariantCulture) },
                    { KEY_CC_ColorTexto, CC_ColorTextoArgb.ToString() },
                    { KEY_CC_Escala, CC_Escala.ToString(CultureInfo.InvariantCulture) },
                    { KEY_CC_ColorCuadro, CC_ColorCuadroArgb.ToString() },

                    { "# --- Importar CSV ---", null },
                    { KEY_ImportarCsv_TextHeight, ImportarCsvTextHeight.ToString(CultureInfo.InvariantCulture) }
                };
                // Keys stored with SetSetting that the list above does not name keep the value
                // they hold, so this rewrite of the file does not drop them.
                foreach (var kvp in configValues)
                    if (!content.Keys.Contains(kvp.Key, StringComparer.OrdinalIgnoreCase)) content[kvp.Key] = kvp.Value;

                // The timestamp header line starts with #, so LoadSettings ignores it.
                var linesToWrite = new List<string>
                {
                    "# Configuración ALNOTRO",
                    "# Fecha: " + DateTime.Now.ToString("o", CultureInfo.InvariantCulture),
                    ""
                };

                foreach (var kvp in content)
                {
                    // A null value becomes a blank line followed by the key text. A merged-in key
                    // whose in-memory value is null also takes this branch: it is written as a
                    // bare line without '=', which LoadSettings skips.
                    if (kvp.Value == null)
                    {
                        linesToWrite.Add("");
                        linesToWrite.Add(kvp.Key);
                    }
                    else
                    {
                        linesToWrite.Add($"{kvp.Key}={kvp.Value}");
                    }
                }

                // WriteAllLines replaces the file contents in one call. An error is caught below
                // and only shown.
                File.WriteAllLines(settingsFilePath, linesToWrite);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al guardar configuración en '{settingsFilePath}':\n{ex.Message}", "Error de Configuración", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        // Obtiene la versión instalada leyendo el version.txt escrito por el instalador
        public static string VersionActual
        {
            get
            {
                // Any failure, whether a missing install path, a missing file or a read error,
                // yields the placeholder text instead of an exception.
                try
                {
                    string exeDir = ObtenerRutaInstalacion();
                    string vFile = Path.Combine(exeDir, "version.txt");
                    if (File.Exists(vFile))
                        return File.ReadAllText(vFile).Trim();
                }
                catch { }
                return "(desconocida)";
            }
        }


        // Lee la ruta de instalación desde el registro de Windows
        public static string ObtenerRutaInstalacion()
        {
            try
            {
                // The machine-wide registry value is tried first. A missing key, a missing value
                // or an access error falls through to the folder of the loaded assembly, and an
                // empty string is returned only if that lookup throws too.
                using (RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ALNOTRO\AGRIMESURA COSTA RICA CAD"))
                {
                    // GetValue returns object, and 'as string' turns a non-string value into null,
                    // so the fallback applies.
                    string? val = key?.GetValue("InstallPath") as string;
                    if (val != null) return val;
                }
            }
            catch { }

            // Si falla el registro, usar la ruta del ensamblado actual
            try
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
            catch { return ""; }
        }

        // Función auxiliar para parsear valores en CM
        private static double ParseCmValue(string cmString)
        {
            // Lowercasing before removing the unit makes "32CM" parse as 32. A parse failure
            // returns 0, which ResetPlanoSettings rejects through its checks for positive values.
            if (double.TryParse(cmString.ToLowerInvariant().Replace("cm", "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double value))
            {
                return value;
            }
            return 0;
        }


        // --- MÉTODO RESET para recargar defaults en memoria ---
        public static void ResetPlanoSettings()
        {
            // Calcula dimensiones iniciales basadas en default
            string[] sizeParts = LastUsedPaperSize.Replace("cm", "").Replace(" ", "").Split('x');
            // Example: "32cm x 44cm" loses the unit and the spaces to become "32x44", which splits
            // into 32 and 44. Only a lowercase x separates the two, so "32X44" gives one part and
            // the default size is used.
            double widthCm, heightCm;

            // Both parts must parse to positive numbers. Otherwise, as with "A4" or "0x44", the
            // default paper string is parsed instead.
            if (sizeParts.Length == 2 && ParseCmValue(sizeParts[0]) > 0 && ParseCmValue(sizeParts[1]) > 0)
            {
                widthCm = ParseCmValue(sizeParts[0]);
                heightCm = ParseCmValue(sizeParts[1]);
            }
            else
            {
                sizeParts = PAPEL_DEFAULT_INICIAL.Replace("cm", "").Replace(" ", "").Split('x');
                widthCm = ParseCmValue(sizeParts[0]);
                heightCm = ParseCmValue(sizeParts[1]);
            }

            // The comparison is exact and case-sensitive. Only Horizontal swaps the sides, so a 32
            // x 44 sheet becomes 44 wide and 32 high; any other text keeps the unswapped sizes.
            if (LastUsedOrientation == "Horizontal")
            {
                (heightCm, widthCm) = (widthCm, heightCm);
            }

            // Centimetres become metres and are then multiplied by the scale denominator: 32 cm at
            // 1000 gives 0.32 * 1000 = 320 units wide, and 44 cm gives 440 high.
            AnchoPlanoEscalado = (widthCm / 100.0) * EscalaPredeterminadaPlano;
            AltoPlanoEscalado = (heightCm / 100.0) * EscalaPredeterminadaPlano;
            EscalaDenominadorSeleccionada = EscalaPredeterminadaPlano;

            // The current colours and line widths restart from the saved defaults, dropping any
            // choice made earlier in the session.
            ColorMarcoActual = ColorMarcoPredeterminado;
            ColorCajetinActual = ColorCajetinPredeterminado;
            GrosorMarcoActualCm = GrosorMarcoPredeterminadoCm;
            GrosorCajetinActualCm = GrosorCajetinPredeterminadoCm;

            // Every reset clears DefinidoPorPaleta.
            DefinidoPorPaleta = false;
        }


        // --- Propiedades temporales para la configuración seleccionada en esta sesión ---
        public static double AnchoPlanoEscalado { get; set; }
        /// <summary>
        /// These session values have public setters and are never written to the file by
        /// SaveSettings.
        /// </summary>
        public static double AltoPlanoEscalado { get; set; }
        public static double EscalaDenominadorSeleccionada { get; set; }

        public static short ColorMarcoActual { get; set; }
        public static short ColorCajetinActual { get; set; }
        public static double GrosorMarcoActualCm { get; set; }
        public static double GrosorCajetinActualCm { get; set; }

        // --- Helper: obtiene la ruta del archivo de configuración (AppData/ALNOTRO/) ---
        private static string GetSettingsFilePath()
        {
            // Called by every load, save and SetSetting. The folder is created when missing, so
            // the first write needs no prior setup.
            try
            {
                string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string settingsDir = Path.Combine(appDataFolder, "ALNOTRO");
                if (!Directory.Exists(settingsDir)) Directory.CreateDirectory(settingsDir);
                return Path.Combine(settingsDir, _settingsFileName);
            }
            catch (Exception ex)
            {
                // On failure a warning box appears each time the path is requested. The assembly's
                // folder is then used, and as a last resort the bare file name, which resolves
                // against the process's current directory.
                MessageBox.Show($"Advertencia: No se pudo acceder a AppData. Usando carpeta del plugin.\nError: {ex.Message}", "Configuración", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                try { return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".", _settingsFileName); }
                catch { return _settingsFileName; }
            }
        }

        // --- Licencia ---
        public static string NombreLicencia
        {
            get { return GetSetting("Licencia_NombreUsuario") ?? ""; }
            // A null name is stored as an empty value.
            set { SetSetting("Licencia_NombreUsuario", value ?? ""); }
        }

        public static DateTime? LicenciaExpira
        {
            get
            {
                string val = GetSetting("Licencia_FechaExpiracion");
                // INTENTAR FORMATOS MIXTOS
                if (DateTime.TryParse(val, out DateTime f)) return f;
                // The first parse uses the current culture, so an ambiguous day/month string is
                // read in that culture's order before this day-first pattern is tried. The
                // yyyy-MM-dd text written by the setter is accepted by the first attempt, and a
                // missing key fails both attempts and gives null.
                if (DateTime.TryParseExact(val, "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out f)) return f;
                return null;
            }
            set
            {
                // SIEMPRE GUARDAR EN FORMATO ISO
                string valStr = value.HasValue ? value.Value.ToString("yyyy-MM-dd") : "";
                // A null expiry is stored as an empty value, which the getter reads back as null.
                SetSetting("Licencia_FechaExpiracion", valStr);
            }
        }

        /// <summary>
        /// Lee la clave de licencia guardada localmente.
        /// </summary>
        public static string? CargarLicenciaLocal()
        {
            try
            {
                // Reads a separate file in the same app-data subfolder. The path is built here
                // directly, not through GetSettingsFilePath, so that method's fallback folders are
                // not used. The content is trimmed, and any error returns null.
                string licPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALNOTRO", "licencia.dat");
                return File.Exists(licPath) ? File.ReadAllText(licPath).Trim() : null;
            }
            catch { return null; }
        }

        // --- Cajetín ---
        public static string Cajetin_Situado
        {
            // SaveSettings does not name the keys from here through Cajetin_Escala, so they
            // survive a full rewrite only through its merge of the remaining dictionary keys.
            get => GetSetting("Cajetin_Situado") ?? "";
            set => SetSetting("Cajetin_Situado", value);
        }
        public static string Cajetin_Distrito
        {
            get => GetSetting("Cajetin_Distrito") ?? "";
            set => SetSetting("Cajetin_Distrito", value);
        }
        public static string Cajetin_Canton
        {
            get => GetSetting("Cajetin_Canton") ?? "";
            set => SetSetting("Cajetin_Canton", value);
        }
        public static string Cajetin_Provincia
        {
            get => GetSetting("Cajetin_Provincia") ?? "";
            set => SetSetting("Cajetin_Provincia", value);
        }
        public static string Cajetin_Responsable
        {
            get => GetSetting("Cajetin_Responsable") ?? "";
            set => SetSetting("Cajetin_Responsable", value);
        }
        public static string Cajetin_ResponsableOpcional
        {
            get => GetSetting("Cajetin_ResponsableOpcional") ?? "";
            set => SetSetting("Cajetin_ResponsableOpcional", value);
        }
        public static string Cajetin_ParaRectificar
        {
            get => GetSetting("Cajetin_ParaRectificar") ?? "";
            set => SetSetting("Cajetin_ParaRectificar", value);
        }
        public static string Cajetin_Escala
        {
            get => GetSetting("Cajetin_Escala") ?? "";
            set => SetSetting("Cajetin_Escala", value);
        }
        /// <summary>
        /// SaveSettings names the keys from here through Cajetin_TextStyleName and writes them in
        /// its Cajetín Manual section.
        /// </summary>
        public static string Cajetin_ResponsableNombre
        {
            get => GetSetting("Cajetin_ResponsableNombre") ?? "";
            set => SetSetting("Cajetin_ResponsableNombre", value);
        }
        public static string Cajetin_NombreTopografo
        {
            get => GetSetting("Cajetin_NombreTopografo") ?? "";
            set => SetSetting("Cajetin_NombreTopografo", value);
        }
        public static string Cajetin_InfoAdicional
        {
            get => GetSetting("Cajetin_InfoAdicional") ?? "";
            set => SetSetting("Cajetin_InfoAdicional", value);
        }
        public static string Cajetin_InfoRegistro
        {
            get => GetSetting("Cajetin_InfoRegistro") ?? "";
            set => SetSetting("Cajetin_InfoRegistro", value);
        }
        public static string Cajetin_Propietario
        {
            get => GetSetting("Cajetin_Propietario") ?? "";
            set => SetSetting("Cajetin_Propietario", value);
        }
        public static string Cajetin_Cita_Plano
        {
            get => GetSetting("Cajetin_Cita_Plano") ?? "";
            set => SetSetting("Cajetin_Cita_Plano", value);
        }
        public static string Cajetin_Elaborado_por
        {
            get => GetSetting("Cajetin_Elaborado_por") ?? "";
            set => SetSetting("Cajetin_Elaborado_por", value);
        }
        public static short Cajetin_ColorTextoAci
        {
            get => (short)GetInt("Cajetin_ColorTextoAci", 7);
            // A value outside 1 to 255 is stored as 7, so assigning 0 or 300 saves 7. The getter
            // does not apply this check to a value edited by hand in the file.
            set => SetInt("Cajetin_ColorTextoAci", (value > 0 && value <= 255) ? value : 7);
        }
        public static string Cajetin_TextStyleName
        {
            get => GetSetting("Cajetin_TextStyleName") ?? "Arial";
            set => SetSetting("Cajetin_TextStyleName", value);
        }

        /// <summary>
        /// Data holder for MachoteActual. Nothing in this class loads or saves it, so it lasts only
        /// for the session.
        /// </summary>
        public class MachoteData
        {
            /// <summary>
            /// A packed ARGB integer, in the same form as the CC colour settings.
            /// </summary>
            public int ColorTextoArgb { get; set; }

            // --- Localización administrativa ---
            public string? SituadoEn { get; set; }
            public int DistritoNum { get; set; }
            public string? DistritoNombre { get; set; }
            public int CantonNum { get; set; }
            public string? CantonNombre { get; set; }
            public int ProvinciaNum { get; set; }
            public string? ProvinciaNombre { get; set; }

            // --- Datos del bien ---
            /// <summary>"Propiedad Horizontal :" o "Propiedad en Derechos"</summary>
            public string? TipoInscripcion { get; set; }
            /// <summary>Número del folio real, ej: "02222"</summary>
            public string? FolioRealNum { get; set; }
            public string? AreaSegunRegistro { get; set; }
            public string? IdentificadorPredial { get; set; }

            // --- Profesional ---
            public string? ProfesionalResponsable { get; set; }
            public string? InfoAdicionalProfesional { get; set; }

            // --- Escala y archivo ---
            public string? EscalaTextoMachote { get; set; }
            public string? NombreArchivoDWG { get; set; }

            // --- Fecha y protocolo ---
            public string? FechaTexto { get; set; }
            public string? ProtocoloTomo { get; set; }
            public string? ProtocoloFolio { get; set; }
        }
    }
}
