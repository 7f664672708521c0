using Autodesk.AutoCAD.Runtime;
using System;
using System.IO;
using System.Diagnostics; // Necesario para abrir el proceso del instalador
using System.Net; // Necesario para WebClient
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ALNOTRO
{
    /// <summary>
    /// Background update check: reads a remote version string, asks the user, downloads and starts
    /// the installer, then asks AutoCAD to quit. Each step stops quietly on failure.
    /// </summary>
    public class AUTOMATICOUPDATE : IExtensionApplication
    {
        // URLs Oficiales
        private readonly string urlVersion = SettingsManager.ActualizacionesUrl + "version.txt";
        private readonly string urlExe = SettingsManager.ActualizacionesUrl + "Instalador_Agrimesura_CAD_Costa_Rica.exe";

        // Carga versión dinámica desde SettingsManager
        private readonly string versionLocal = SettingsManager.VersionActual;

        /// <summary>
        /// Nothing runs on load; the check starts only through ChequearYActualizarAlIniciar.
        /// </summary>
        public void Initialize() { }
        public void Terminate() { }

        public static void ChequearYActualizarAlIniciar()
        {
            // Checked on the calling thread, so no task is started when automatic checks are off.
            if (!SettingsManager.BuscarActualizacionesAuto) return;

            try
            {
                // Ejecución totalmente segura en un hilo paralelo (Task)
                Task.Run(() =>
                {
                    try
                    {
                        // Field URLs and versionLocal are read from SettingsManager when this
                        // instance is built, on the pool thread.
                        new AUTOMATICOUPDATE().VerificarYActualizar();
                    }
                    catch { /* Silenciamos cualquier error para proteger AutoCAD */ }
                });
            }
            catch { }
        }

        private void VerificarYActualizar()
        {
            // Stays empty unless a download returns non-blank text. Empty means no update;
            // otherwise any text that differs from versionLocal by exact string comparison counts
            // as new.
            string versionRemota = "";
            
            // Intento de conexión con 2 reintentos y espera entre ellos
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        versionRemota = client.DownloadString(urlVersion).Trim();
                    }
                    
                    // A blank response is not an exception, so it uses the next attempt without
                    // the 2-second wait.
                    if (!string.IsNullOrWhiteSpace(versionRemota))
                        break;
                }
                catch
                {
                    Thread.Sleep(2000); // Espera 2 segundos antes de reintentar
                }
            }

            // Si no hay internet, o los servidores están caídos, o la versión coincide, no hacemos nada
            if (string.IsNullOrWhiteSpace(versionRemota) || versionRemota == versionLocal)
                return;

            // Si hay versión nueva, preguntamos al usuario mediante un MessageBox seguro en el hilo UI
            DialogResult respuesta = DialogResult.No;
            try
            {
                if (System.Windows.Forms.Application.OpenForms.Count > 0)
                {
                    // Invoke blocks this pool thread until the dialog closes on the thread that
                    // owns the first open form, so respuesta is set before it is read below.
                    System.Windows.Forms.Application.OpenForms[0].Invoke(new Action(() =>
                    {
                        respuesta = MessageBox.Show(
                            "Hay una nueva versión disponible: " + versionRemota + "\n" +
                            "¿Desea descargar e instalar ahora?\n\n" +
                            "Se cerrará AutoCAD/Civil 3D automáticamente.",
                            "Actualización disponible",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question);
                    }));
                }
                else
                {
                    respuesta = MessageBox.Show(
                        "Hay una nueva versión disponible: " + versionRemota + "\n" +
                        "¿Desea descargar e instalar ahora?\n\n" +
                        "Se cerrará AutoCAD/Civil 3D automáticamente.",
                        "Actualización disponible",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question);
                }
            }
            catch { return; }

            // Si el usuario selecciona NO, detenemos y no hacemos nada
            if (respuesta != DialogResult.Yes)
                return;

            // Si pulsó Sí, procedemos a bajar el Instalador
            string rutaTemp = Path.Combine(Path.GetTempPath(), "ALNOTRO_Update.exe");
            bool descargaExitosa = false;

            try
            {
                using (WebClient client = new WebClient())
                {
                    // Aseguramos que no exista una copia vieja en la carpeta TEMP de Windows
                    if (File.Exists(rutaTemp)) File.Delete(rutaTemp);

                    // Descargamos el archivo .exe
                    client.DownloadFile(urlExe, rutaTemp);
                    descargaExitosa = true;
                }
            }
            catch
            {
                descargaExitosa = false;
            }

            if (!descargaExitosa)
            {
                try
                {
                    // Throws when no drawing is active; the dialog below is still shown.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                        .MdiActiveDocument.Editor
                        .WriteMessage("\nError: No se pudo descargar la actualización. Intente de nuevo más tarde.");
                }
                catch { }
                
                try
                {
                    MessageBox.Show("Ocurrió un error al descargar la actualización. Por favor, intente de nuevo más tarde.", "Error en actualización", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch { }
                return;
            }

            // Lanzamos el instalador en una ventana independiente para no bloquear a AutoCAD
            try
            {
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = rutaTemp;
                // Shell execution starts the installer as its own process, so it keeps running
                // after Quit closes AutoCAD.
                info.UseShellExecute = true;
                Process.Start(info);
            }
            catch
            {
                // This call has no try of its own; a failure here is caught in
                // ChequearYActualizarAlIniciar.
                MessageBox.Show("Ocurrió un error al ejecutar el instalador de la actualización.", "Error en actualización", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Forzamos el cierre total de AutoCAD/Civil 3D. Esta tarea corre en un hilo del pool:
            // el cierre se pide en el siguiente Idle, que AutoCAD levanta en su hilo principal.
            EventHandler cerrar = null;
            // The handler unsubscribes itself before calling Quit, so Quit is requested at most
            // once even though Idle keeps firing.
            cerrar = (s, e) =>
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= cerrar;
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Quit();
                }
                catch { }
            };
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += cerrar;
        }
    }
}
