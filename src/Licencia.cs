/*
 * Stores a licence key for the current Windows user, checks it against a remote HTTP endpoint, and
 * records when the last successful check happened. The key is encrypted with DPAPI in CurrentUser
 * scope when saved and decrypted when loaded. The validation time goes as plain text into a second
 * file in the same roaming application-data folder. EsLicenciaValida ties these together: it loads
 * the saved key, asks the server through ValidarOnlineCompleta, repeats on Retry, and accepts the
 * licence offline when the online check throws but an earlier successful check was recorded.
 */
using System;
using System.Net;
using System.IO;
using System.Net.NetworkInformation;
using System.Management;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text;

namespace ALNOTRO
{
    public static class Licencia
    {
        /// <summary>
        /// Both paths share one folder, so each save method creates that folder first when it is
        /// missing.
        /// </summary>
        private static readonly string RutaLicenciaLocal = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ALNOTRO", "licencia.dat");
        /// <summary>
        /// Only whether this file holds a parseable date matters to EsLicenciaValida, not how old
        /// that date is.
        /// </summary>
        private static readonly string RutaFechaValidacion = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ALNOTRO", "ultima_validacion.txt");
        private static readonly byte[] ClaveCifrado = Encoding.UTF8.GetBytes("clave-secreta-32bytes-aqui-1234567890");
        private const string LicenciaUrl = "https://alnotro.example/validar_licencia.php";

        public static string ObtenerIdPC()
        {
            try
            {
                // The WMI query asks only for drive C:, and the first row found is returned. A
                // missing row, a null serial (whose ToString throws inside the try) or a WMI
                // failure all fall back to the machine name.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_LogicalDisk WHERE DeviceID = 'C:'");
                foreach (ManagementObject obj in searcher.Get())
                { string serial = obj["SerialNumber"].ToString(); return serial; }
            }
            catch { }
            return Environment.MachineName;
        }
        public static void GuardarLicenciaLocal(string licencia)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RutaLicenciaLocal));
            // CurrentUser scope ties the bytes to this Windows account, so another account cannot
            // decrypt them and CargarLicenciaLocal returns null for it.
            byte[] datos = ProtectedData.Protect(Encoding.UTF8.GetBytes(licencia), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(RutaLicenciaLocal, datos);
        }
        public static string CargarLicenciaLocal()
        {
            try
            {
                // A missing file, unreadable bytes or failed decryption all become null, which
                // EsLicenciaValida treats as having no licence.
                if (!File.Exists(RutaLicenciaLocal)) return null;
                byte[] datos = File.ReadAllBytes(RutaLicenciaLocal);
                byte[] sinCifrar = ProtectedData.Unprotect(datos, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(sinCifrar);
            }
            catch { return null; }
        }
        public static void GuardarFechaUltimaValidacion(DateTime fecha)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RutaFechaValidacion));
            // The "o" round-trip format keeps the DateTimeKind and the fractional seconds, so
            // DateTime.Parse reads back the same instant.
            File.WriteAllText(RutaFechaValidacion, fecha.ToString("o"));
        }
        public static DateTime? CargarFechaUltimaValidacion()
        {
            try
            {
                // A missing file and an unparseable date both end in null.
                if (File.Exists(RutaFechaValidacion))
                { string fecha = File.ReadAllText(RutaFechaValidacion); return DateTime.Parse(fecha); }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Sends the key and the machine id as query parameters in a GET request. GetResponse
        /// throws on network errors and on error status codes, and JObject.Parse throws when the
        /// body is not a JSON object. Callers must handle these exceptions. A missing "ok" counts
        /// as false, and a missing device count becomes -1.
        /// </summary>
        public static ResultadoLicenciaOnline ValidarOnlineCompleta(string claveLicencia)
        {
            string pc_id = ObtenerIdPC();
            string url = $"{LicenciaUrl}?clave={claveLicencia}&pc={pc_id}";
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = 4000;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string result = reader.ReadToEnd();
                var json = JObject.Parse(result);
                return new ResultadoLicenciaOnline
                {
                    Ok = json["ok"] != null && json["ok"].Value<bool>(),
                    Mensaje = json["msg"]?.ToString(),
                    Expira = json["expira"]?.ToString(),
                    Usuario = json["usuario"]?.ToString(),
                    DispositivosRestantes = json["dispositivos_restantes"] != null ? json["dispositivos_restantes"].Value<int>() : -1
                };
            }
        }
        public static bool EsLicenciaValida()
        {
            string licLocal = CargarLicenciaLocal();
            if (string.IsNullOrEmpty(licLocal)) return false;

            // Each Retry waits 2 s and then repeats the whole online check. The loop ends only on
            // success, Cancel or the offline fallback.
            while (true)
            {
                try
                {
                    var resultado = ValidarOnlineCompleta(licLocal);
                    if (resultado.Ok)
                    {
                        // Validar expiración
                        if (resultado.Expira != null && DateTime.TryParse(resultado.Expira, out DateTime fechaExp))
                        {
                            if (fechaExp < DateTime.Now)
                            {
                                var reintentar = MessageBox.Show($"La licencia ha expirado. Fecha de expiración: {fechaExp.ToString("dd/MM/yyyy")}\n\n¿Desea intentar nuevamente?", "Licencia expirada", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
                                if (reintentar == DialogResult.Retry) { System.Threading.Thread.Sleep(2000); continue; }
                                return false;
                            }
                        }
                        // The time is written only after a successful check, so it refreshes the
                        // permission for later offline starts.
                        GuardarFechaUltimaValidacion(DateTime.Now);
                        return true;
                    }
                    else
                    {
                        var reintentar = MessageBox.Show($"Licencia rechazada:\n\n{resultado.Mensaje ?? "Clave no válida o límite alcanzado."}\n\n¿Desea intentar nuevamente?", "Error de licencia", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
                        if (reintentar == DialogResult.Retry) { System.Threading.Thread.Sleep(2000); continue; }
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the check, including timeouts and malformed JSON, reaches
                    // this point. A previously stored time grants access, however old that time
                    // is.
                    if (CargarFechaUltimaValidacion() != null)
                    {
                        // Permitir acceso offline si ya hubo una validación previa
                        return true;
                    }

                    var reintentar = MessageBox.Show(
"No se pudo conectar al servidor de licencias.\n" +
"Es posible que tu firewall o antivirus esté bloqueando la conexión.\n\n" +
"• Intenta desactivar temporalmente el firewall o agregar una excepción para ALNOTRO.\n" +
"• Si el problema persiste, contáctanos directamente por WhatsApp (+506 5555 0100).\n\n" +
"¿Qué deseas hacer?\n\n" +
"Selecciona 'Reintentar' para volver a intentar, 'WhatsApp' para abrir la conversación y 'Cancelar' para salir.\n\nDetalles técnicos: " + ex.Message,
                        "Error de conexión al servidor",
                        MessageBoxButtons.RetryCancel,
                        MessageBoxIcon.Exclamation);
                    // Only Retry loops; every other dialog result returns false.
                    if (reintentar == DialogResult.Retry) { System.Threading.Thread.Sleep(2000); continue; }
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the button the user chose. Retry is the default button, so pressing Enter picks
        /// it.
        /// </summary>
        private static DialogResult ShowCustomConnectionError(string mensaje)
        {
            return MessageBox.Show(
                mensaje,
                "Error de conexión al servidor",
                MessageBoxButtons.RetryCancel,
                MessageBoxIcon.Exclamation,
                MessageBoxDefaultButton.Button1
            );
        }
    }
}
