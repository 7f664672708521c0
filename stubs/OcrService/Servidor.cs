// Stand-in for the Google Cloud Vision text detection (POST /v1/images:annotate) that OCRForm calls:
// answers the same request and reply shape, reading each image's text with Debian's tesseract-ocr.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OcrService
{
    public static class Servidor
    {
        /// <summary>Uso: OcrService.exe [prefijo], por defecto http://127.0.0.1:8765/</summary>
        public static void Main(string[] args)
        {
            var listener = Iniciar(args.Length > 0 ? args[0] : "http://127.0.0.1:8765/");
            Console.WriteLine("Servicio OCR en " + listener.Prefixes.First() + "v1/images:annotate (Enter para terminar)");
            Console.ReadLine();
            listener.Stop();
        }

        /// <summary>Starts answering on the prefix (e.g. http://127.0.0.1:8765/) on pool threads.</summary>
        public static HttpListener Iniciar(string prefijo)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefijo);
            listener.Start();
            listener.BeginGetContext(Recibir, listener);
            return listener;
        }

        static void Recibir(IAsyncResult ar)
        {
            var listener = (HttpListener)ar.AsyncState;
            HttpListenerContext ctx;
            try { ctx = listener.EndGetContext(ar); listener.BeginGetContext(Recibir, listener); }
            catch (Exception) { return; } // detenido
            int codigo = 200;
            JObject respuesta;
            try
            {
                if (ctx.Request.HttpMethod != "POST" || !ctx.Request.Url.AbsolutePath.EndsWith("/images:annotate"))
                    throw new ArgumentException("Solo POST /v1/images:annotate");
                string cuerpo;
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) cuerpo = r.ReadToEnd();
                var peticiones = (JArray)JObject.Parse(cuerpo)["requests"] ?? throw new ArgumentException("Falta requests");
                respuesta = new JObject { ["responses"] = new JArray(peticiones.Select(p => Anotar((string)p["image"]?["content"]))) };
            }
            catch (Exception ex)
            {
                codigo = 400;
                respuesta = new JObject { ["error"] = new JObject { ["code"] = 400, ["message"] = ex.Message } };
            }
            var bytes = Encoding.UTF8.GetBytes(respuesta.ToString(Formatting.None));
            ctx.Response.StatusCode = codigo;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>One image's reply: fullTextAnnotation.text, nothing when no text is read, or error.message.</summary>
        static JObject Anotar(string base64)
        {
            string archivo = Path.GetTempFileName();
            try
            {
                if (string.IsNullOrEmpty(base64)) throw new ArgumentException("Falta image.content");
                File.WriteAllBytes(archivo, Convert.FromBase64String(base64));
                var psi = new ProcessStartInfo("tesseract", $"\"{archivo}\" stdout")
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                using (var p = Process.Start(psi))
                {
                    var errores = p.StandardError.ReadToEndAsync();
                    string texto = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode != 0) throw new InvalidOperationException("tesseract: " + errores.Result.Trim());
                    texto = texto.Trim();
                    return texto.Length == 0 ? new JObject()
                        : new JObject { ["fullTextAnnotation"] = new JObject { ["text"] = texto + "\n" } };
                }
            }
            catch (Exception ex)
            {
                return new JObject { ["error"] = new JObject { ["code"] = 3, ["message"] = ex.Message } };
            }
            finally { File.Delete(archivo); }
        }
    }
}
