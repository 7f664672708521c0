/*
 * Holds derrotero settings as static properties. The persisted ones follow one pattern: the
 * nullable backing field stays null until the first get. That get reads the key through LeerIni,
 * parses it, and stores a fixed default when the key is missing or does not parse. A set updates
 * the cache and writes the key through GuardarIni. The plain auto-properties have no ini key, so
 * they keep their initial values unless code assigns them during the session. Once a value is
 * cached, later edits to the file are ignored.
 */
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ALNOTRO
{
    // ===========================================================================================
    // CONTRATO ARQUITECTONICO: DerroteroSettings es FUENTE UNICA DE VERDAD para todos los colores
    // del sistema DERROTERO. PROHIBIDO introducir ACI numerico suelto en cualquier clase Derrotero.
    // Todos los call sites deben referenciar DerroteroSettings.ColorXxx (nunca literal numerico).
    //
    // Los valores se cargan de forma perezosa desde DerroteroSettings.ini en %APPDATA%\ALNOTRO
    // (formato key=value). Si la clave no existe o falla el parseo, se usa el valor por defecto.
    // ===========================================================================================
    public static class DerroteroSettings
    {
        // ---------------------------------------------------------------------------------
        // Escala general (controla FACTOR, OFFSET, ALTURA y GROSOR de todos los elementos gráficos)
        // ---------------------------------------------------------------------------------
        public static double EscalaDerrotero
        {
            get
            {
                if (!_escalaDerrotero.HasValue)
                {
                    double val;
                    // Parsing uses the invariant culture, so the file needs a dot as decimal
                    // separator on any locale. For example, "2500.5" reads as 2500.5, and
                    // unparsable text falls back to 1000.
                    if (double.TryParse(LeerIni("EscalaDerrotero"), NumberStyles.Any, CultureInfo.InvariantCulture, out val))
                        _escalaDerrotero = val;
                    else
                        _escalaDerrotero = 1000.0; // Valor por defecto
                }
                return _escalaDerrotero.Value;
            }
            set
            {
                _escalaDerrotero = value;
                // Writing with the invariant culture lets the value read back exactly under the
                // parse above.
                GuardarIni("EscalaDerrotero", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        // Alias legacy para compatibilidad (ahora ambas propiedades controlan la misma variable)
        public static double EscalaAnotacion
        {
            // Both names share the EscalaDerrotero cache and its single ini key; no
            // EscalaAnotacion key is ever read or written.
            get => EscalaDerrotero;
            set => EscalaDerrotero = value;
        }

        // ---------------------------------------------------------------------------------
        // Tabla de coordenadas: dimensiones, proporciones de columnas, textos y alturas
        // ---------------------------------------------------------------------------------
        public static double AnchoTabla { get; set; } = 70.0;
        /// <summary>
        /// The three column proportions add up to 1 by default; nothing here checks or normalises
        /// them.
        /// </summary>
        public static double ProporcionColumnaPunto { get; set; } = 0.2;
        public static double ProporcionColumnaEste { get; set; } = 0.4;
        public static double ProporcionColumnaNorte { get; set; } = 0.4;
        public static double AltoFilaTitulo { get; set; } = 7.0;
        public static double AltoFilaEncabezado { get; set; } = 4.0;
        public static double AltoFilaDatos { get; set; } = 5.0;
        public static string TituloTabla { get; set; } = "LISTADO DE COORDENADAS";
        public static string EncabezadoColumnaPunto { get; set; } = "PUNTO";
        public static string EncabezadoColumnaEste { get; set; } = "ESTE (m)";
        public static string EncabezadoColumnaNorte { get; set; } = "NORTE (m)";
        public static double AlturaTextoTitulo { get; set; } = 2.0;
        public static double AlturaTextoEncabezado { get; set; } = 2.0;
        public static double AlturaTextoDatos { get; set; } = 2.0;

        // ---------------------------------------------------------------------------------
        // Texto del área del polígono
        // ---------------------------------------------------------------------------------
        public static double AlturaTextoArea { get; set; } = 4.0;
        public static double SeparacionTextoAreaDeTabla { get; set; } = 2.2;
        public static string EstiloTextoArea { get; set; } = "WMA1x";
        public static string PrefijoArea { get; set; } = "";
        public static string SufijoArea { get; set; } = "m\\U+00B2";

        // ---------------------------------------------------------------------------------
        // Decimales de coordenadas, área y azimut
        // ---------------------------------------------------------------------------------
        public static int DecimalesCoordenadas { get; set; } = 2;
        public static int DecimalesArea { get; set; } = 2;
        public static int DecimalesAzimut { get; set; } = 4;

        // ---------------------------------------------------------------------------------
        // Posicion respecto al marco y exportacion
        // ---------------------------------------------------------------------------------
        public static double DistanciaVerticalMarco { get; set; } = 6.014;
        public static double MargenIzquierdoMarco { get; set; } = 0.0;
        public static bool ExportarCsvAutomatico { get; set; } = false;

        /// <summary>
        /// Cache for EscalaDerrotero; null means the ini file has not been read for it yet.
        /// </summary>
        private static double? _escalaDerrotero = null;

        // ---------------------------------------------------------------------------------
        // Color del RELLENO de los símbolos de vértice del derrotero (ACI parametrizable)
        // ---------------------------------------------------------------------------------
        private static short? _colorRellenoVertice = null;
        public static short ColorRellenoVertice
        {
            get
            {
                if (!_colorRellenoVertice.HasValue)
                {
                    short val;
                    // Any short from -32768 to 32767 is accepted with no ACI range check, so a
                    // stored 300 is returned as is.
                    if (short.TryParse(LeerIni("ColorRellenoVertice"), out val))
                        _colorRellenoVertice = val;
                    else
                        _colorRellenoVertice = 251; // Valor por defecto
                }
                return _colorRellenoVertice.Value;
            }
            set
            {
                _colorRellenoVertice = value;
                // The cache changes before the write, so the new value applies this session even
                // if saving fails.
                GuardarIni("ColorRellenoVertice", value.ToString());
            }
        }

        // ---------------------------------------------------------------------------------
        // Color de las LÍNEAS de la tabla de coordenadas (ACI parametrizable)
        // ---------------------------------------------------------------------------------
        private static short? _colorLineasTabla = null;
        public static short ColorLineasTabla
        {
            get
            {
                // The file is opened only on this first access; later gets return the cached value
                // even after another setter rewrites the file.
                if (!_colorLineasTabla.HasValue)
                {
                    short val;
                    if (short.TryParse(LeerIni("ColorLineasTabla"), out val))
                        _colorLineasTabla = val;
                    else
                        _colorLineasTabla = 6; // Valor por defecto
                }
                return _colorLineasTabla.Value;
            }
            set
            {
                // Each assignment reads and rewrites the whole file, even when the value is
                // unchanged.
                _colorLineasTabla = value;
                GuardarIni("ColorLineasTabla", value.ToString());
            }
        }

        // ---------------------------------------------------------------------------------
        // Color de los TEXTOS de la tabla de coordenadas (ACI parametrizable)
        // ---------------------------------------------------------------------------------
        private static short? _colorTextoTabla = null;
        public static short ColorTextoTabla
        {
            get
            {
                if (!_colorTextoTabla.HasValue)
                {
                    short val;
                    if (short.TryParse(LeerIni("ColorTextoTabla"), out val))
                        _colorTextoTabla = val;
                    else
                        _colorTextoTabla = 3; // Valor por defecto
                }
                return _colorTextoTabla.Value;
            }
            set
            {
                _colorTextoTabla = value;
                GuardarIni("ColorTextoTabla", value.ToString());
            }
        }

        // ---------------------------------------------------------------------------------
        // Color del texto del área del polígono (ej. "102,19 m²", ACI parametrizable)
        // ---------------------------------------------------------------------------------
        private static short? _colorTextoArea = null;
        public static short ColorTextoArea
        {
            get
            {
                if (!_colorTextoArea.HasValue)
                {
                    short val;
                    // A key with an empty value, such as "ColorTextoArea=", fails to parse and
                    // yields the default 1.
                    if (short.TryParse(LeerIni("ColorTextoArea"), out val))
                        _colorTextoArea = val;
                    else
                        _colorTextoArea = 1; // Valor por defecto
                }
                return _colorTextoArea.Value;
            }
            set
            {
                _colorTextoArea = value;
                GuardarIni("ColorTextoArea", value.ToString());
            }
        }

        // ---------------------------------------------------------------------------------
        // Color del wipeout insertado bajo cada vértice del derrotero (ACI 4 = cyan por defecto).
        // ---------------------------------------------------------------------------------
        private static short? _colorWipeoutVertice = null;
        public static short ColorWipeoutVertice
        {
            get
            {
                if (!_colorWipeoutVertice.HasValue)
                {
                    short val;
                    // The key is found in any letter case, such as "colorwipeoutvertice=2", but
                    // not with a space before '='.
                    if (short.TryParse(LeerIni("ColorWipeoutVertice"), out val))
                        _colorWipeoutVertice = val;
                    else
                        _colorWipeoutVertice = 4; // Valor por defecto (cyan)
                }
                return _colorWipeoutVertice.Value;
            }
            set
            {
                _colorWipeoutVertice = value;
                GuardarIni("ColorWipeoutVertice", value.ToString());
            }
        }

        // ---------------------------------------------------------------------------------
        // Color del poligono del derrotero (ACI parametrizable).
        // ---------------------------------------------------------------------------------
        private static short? _colorPoligono = null;
        public static short ColorPoligono
        {
            get
            {
                if (!_colorPoligono.HasValue)
                {
                    short val;
                    // The value text is trimmed, so "ColorPoligono= 12 " parses as 12.
                    if (short.TryParse(LeerIni("ColorPoligono"), out val))
                        _colorPoligono = val;
                    else
                        _colorPoligono = 10; // Valor por defecto
                }
                return _colorPoligono.Value;
            }
            set
            {
                _colorPoligono = value;
                GuardarIni("ColorPoligono", value.ToString());
            }
        }

        // ---------------------------------------------------------------------------------
        // Color de los numeros de vertice colocados junto a cada vertice del derrotero.
        // ---------------------------------------------------------------------------------
        private static short? _colorTextoVertice = null;
        public static short ColorTextoVertice
        {
            get
            {
                if (!_colorTextoVertice.HasValue)
                {
                    short val;
                    if (short.TryParse(LeerIni("ColorTextoVertice"), out val))
                        _colorTextoVertice = val;
                    else
                        _colorTextoVertice = 7; // Valor por defecto
                }
                return _colorTextoVertice.Value;
            }
            set
            {
                _colorTextoVertice = value;
                GuardarIni("ColorTextoVertice", value.ToString());
            }
        }

        // ---------------------------------------------------------------------------------
        // Decimales a usar al mostrar distancias en texto (vertices y etiquetas)
        // 2 = cm, 3 = mm
        // ---------------------------------------------------------------------------------
        private static int? _decimalesDistancia = null;
        public static int DecimalesDistancia
        {
            get
            {
                if (!_decimalesDistancia.HasValue)
                {
                    int val;
                    // Any int is accepted, including negatives.
                    if (int.TryParse(LeerIni("DecimalesDistancia"), out val))
                        _decimalesDistancia = val;
                    else
                        _decimalesDistancia = 2; // Valor por defecto
                }
                return _decimalesDistancia.Value;
            }
            set
            {
                _decimalesDistancia = value;
                GuardarIni("DecimalesDistancia", value.ToString());
            }
        }

        // OFFSET_X_TEXTO_VERTICE_FACTOR y OFFSET_Y_TEXTO_VERTICE_FACTOR son constantes
        // definidas en tiempo de compilación en DerroteroCommands.cs

        // ---------------------------------------------------------------------------------
        // Copiar poligono al portapapeles de Windows tras generar el derrotero
        // ---------------------------------------------------------------------------------
        private static bool? _copiarPoligonoPortapapeles = null;
        public static bool CopiarPoligonoPortapapeles
        {
            get
            {
                if (!_copiarPoligonoPortapapeles.HasValue)
                {
                    bool val;
                    // bool.TryParse ignores case, and the setter writes "True" or "False", so
                    // saved values read back.
                    if (bool.TryParse(LeerIni("CopiarPoligonoPortapapeles"), out val))
                        _copiarPoligonoPortapapeles = val;
                    else
                        _copiarPoligonoPortapapeles = false; // Por defecto desactivado
                }
                return _copiarPoligonoPortapapeles.Value;
            }
            set
            {
                _copiarPoligonoPortapapeles = value;
                GuardarIni("CopiarPoligonoPortapapeles", value.ToString());
            }
        }

        // ---------------------------------------------------------------------------------
        // Mostrar medidas del derrotero en azimut (GMS: gradosMinutosSegundos) en vez de distancias
        // ---------------------------------------------------------------------------------
        private static bool? _derroteroEnAzimuth = null;
        public static bool DerroteroEnAzimuth
        {
            get
            {
                if (!_derroteroEnAzimuth.HasValue)
                {
                    bool val;
                    if (bool.TryParse(LeerIni("DerroteroEnAzimuth"), out val))
                        _derroteroEnAzimuth = val;
                    else
                        _derroteroEnAzimuth = false; // Desactivado por defecto
                }
                return _derroteroEnAzimuth.Value;
            }
            set
            {
                _derroteroEnAzimuth = value;
                // GenerarDerroteroAzimut also sets this before and after each run, so the file
                // holds True while that command executes.
                GuardarIni("DerroteroEnAzimuth", value.ToString());
            }
        }

        // ---------------------------------------------------------------------------------
        // Helpers: lee y escribe dentro de %APPDATA%\ALNOTRO\DerroteroSettings.ini.
        // Cada escritura solo reemplaza o añade su propia clave, conservando las demas lineas.
        // ---------------------------------------------------------------------------------
        private static readonly string _iniPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ALNOTRO", "DerroteroSettings.ini");

        private static string LeerIni(string clave)
        {
            try
            {
                // A missing file and any read error both give null, which every caller turns into
                // its default.
                if (!File.Exists(_iniPath)) return null;
                foreach (var linea in File.ReadAllLines(_iniPath))
                {
                    // The first matching line wins. Because the test includes '=', "ColorPoligono"
                    // does not match a line "ColorPoligonoBorde=5".
                    if (linea.Trim().StartsWith(clave + "=", StringComparison.OrdinalIgnoreCase))
                        return linea.Trim().Substring(clave.Length + 1).Trim();
                }
            }
            catch { }
            return null;
        }

        private static void GuardarIni(string clave, string valor)
        {
            try
            {
                // Creates the ALNOTRO folder under the user's application data on the first write.
                string dir = Path.GetDirectoryName(_iniPath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var lineas = new System.Collections.Generic.List<string>();
                if (File.Exists(_iniPath))
                    lineas = File.ReadAllLines(_iniPath).ToList();

                bool found = false;
                for (int i = 0; i < lineas.Count; i++)
                {
                    // Every line holding the key is replaced, so duplicates all get the new value;
                    // other lines stay in their order.
                    if (lineas[i].Trim().StartsWith(clave + "=", StringComparison.OrdinalIgnoreCase))
                    {
                        lineas[i] = clave + "=" + valor;
                        found = true;
                    }
                }
                // A key not yet present is appended at the end of the file.
                if (!found)
                    lineas.Add(clave + "=" + valor);

                // The whole file is rewritten, and any error is swallowed, so a failed save goes
                // unreported.
                File.WriteAllLines(_iniPath, lineas);
            }
            catch (Exception)
            {
            }
        }
    }
}
