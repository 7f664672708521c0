// Stand-in for the update service that AUTOMATICOUPDATE and MenuConfiguracionForm read: answers GET
// with the files of one folder (version.txt and Instalador_Agrimesura_CAD_Costa_Rica.exe).
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace UpdateService
{
    public static class Servidor
    {
        /// <summary>Uso: UpdateService.exe carpeta [prefijo], por defecto http://127.0.0.1:8766/</summary>
        public static void Main(string[] args)
        {
            if (args.Length < 1) { Console.Error.WriteLine("Uso: mono UpdateService.exe <carpeta> [prefijo]"); return; }
            var listener = Iniciar(args[0], args.Length > 1 ? args[1] : "http://127.0.0.1:8766/");
            Console.WriteLine("Actualizaciones de " + Path.GetFullPath(args[0]) + " en " + listener.Prefixes.First() + " (Enter para terminar)");
            Console.ReadLine();
            listener.Stop();
        }

        /// <summary>Starts serving the folder's files under the prefix (e.g. http://127.0.0.1:8766/) on pool threads.</summary>
        public static HttpListener Iniciar(string carpeta, string prefijo)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefijo);
            listener.Start();
            string raiz = Path.GetFullPath(carpeta);
            AsyncCallback recibir = null;
            recibir = ar =>
            {
                HttpListenerContext ctx;
                try { ctx = listener.EndGetContext(ar); listener.BeginGetContext(recibir, null); }
                catch (Exception) { return; } // detenido
                string archivo = Path.Combine(raiz, Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath.Substring(new Uri(prefijo).AbsolutePath.Length)));
                if (ctx.Request.HttpMethod == "GET" && Path.GetDirectoryName(archivo) == raiz && File.Exists(archivo))
                {
                    var bytes = File.ReadAllBytes(archivo);
                    ctx.Response.ContentType = "application/octet-stream";
                    ctx.Response.ContentLength64 = bytes.Length;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            };
            listener.BeginGetContext(recibir, null);
            return listener;
        }
    }
}
