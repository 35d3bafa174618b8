// Stand-in for the Brivelix sync server and its update channel, which cannot be had here. It keeps
// its installations in memory and answers only the calls that MineRa.exe makes:
//   mono SyncServer.exe PREFIX COMPANY_CODE ACTIVATION_CODE CHANNEL_FOLDER
// for example "http://127.0.0.1:3002/ 1234 ABCD channel", as stubs/MineRa.exe.config expects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Brivelix.Sync.Stubs
{
    class Installation
    {
        public int SyncId;
        public string Digest;
        public int Count;
        public string LastSuccess;
    }

    class Refusal : Exception
    {
        internal readonly int Status;
        internal readonly string Code;
        internal Refusal(int status, string code, string message) : base(message) { Status = status; Code = code; }
    }

    static class SyncServer
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        static readonly Dictionary<string, Installation> installations = new Dictionary<string, Installation>();
        static string company, activation, channel;

        static void Main(string[] args)
        {
            company = args[1]; activation = args[2]; channel = args[3];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Servidor substituto em " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try { Answer(context); }
                catch (Refusal refusal) { Send(context, refusal.Status, new { code = refusal.Code, message = refusal.Message }); }
                catch (Exception error) { Send(context, 500, new { code = "ERRO_INTERNO", message = error.Message }); }
            }
        }

        static void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (context.Request.HttpMethod == "GET" && path.StartsWith("/site-assets/downloads/"))
            {
                Channel(context, path.Substring("/site-assets/downloads/".Length));
                return;
            }
            // An unknown route gets 404 with no body, as from a web server in front of the service.
            if (context.Request.HttpMethod != "POST" || !path.StartsWith("/product-sync/"))
            {
                Write(context, 404, "text/plain", new byte[0]);
                return;
            }
            Dictionary<string, object> body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()) ?? new Dictionary<string, object>();
            string route = path.Substring("/product-sync/".Length);
            if (route == "pair") { Send(context, 200, new { syncId = Pair(body) }); return; }
            Installation installation = Caller(context.Request);
            if (route == "contact")
                Send(context, 200, new { syncId = installation.SyncId, digest = installation.Digest, count = installation.Count, lastSuccess = installation.LastSuccess });
            else if (route == "load")
            {
                Load(installation, Convert.FromBase64String(Convert.ToString(body["file"])));
                Send(context, 200, new { syncId = installation.SyncId, digest = installation.Digest, count = installation.Count });
            }
            else Write(context, 404, "text/plain", new byte[0]);
        }

        static int Pair(Dictionary<string, object> body)
        {
            object given, code, credential;
            body.TryGetValue("companyCode", out given);
            body.TryGetValue("activationCode", out code);
            body.TryGetValue("credential", out credential);
            if (!company.Equals(given) || !activation.Equals(code))
                throw new Refusal(403, "CODIGOS_INVALIDOS", "Código da empresa ou do sincronizador inválido.");
            if (String.IsNullOrEmpty(credential as string))
                throw new Refusal(400, "CREDENCIAL_AUSENTE", "Credencial ausente.");
            lock (installations)
            {
                Installation installation = new Installation { SyncId = installations.Count + 1 };
                installations[(string)credential] = installation;
                return installation.SyncId;
            }
        }

        static Installation Caller(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            Installation installation;
            lock (installations)
                if (header.StartsWith("Bearer ") && installations.TryGetValue(header.Substring(7), out installation))
                    return installation;
            throw new Refusal(401, "NAO_AUTORIZADO", "Credencial desconhecida.");
        }

        static void Load(Installation installation, byte[] file)
        {
            string text;
            // A product file is UTF-8 text with one product on each non-blank line.
            try { text = new UTF8Encoding(false, true).GetString(file); }
            catch (DecoderFallbackException) { throw new Refusal(422, "INVALID_PRODUCT_FILE", "Arquivo de produtos não é texto UTF-8."); }
            int count = 0;
            foreach (string line in text.Split('\n'))
                if (line.Trim().Length > 0) count++;
            if (count == 0) throw new Refusal(422, "INVALID_PRODUCT_FILE", "Arquivo de produtos sem nenhum produto.");
            installation.Digest = Sha256(file);
            installation.Count = count;
            installation.LastSuccess = DateTime.Now.ToString("g");
        }

        static void Channel(HttpListenerContext context, string name)
        {
            // The channel serves the one staged package of the folder and its catalog.
            string[] packages = Directory.GetFiles(channel, "Brivelix-Sincronizador-*-x64.exe");
            if (packages.Length != 1) throw new Refusal(404, "NAO_ENCONTRADO", "Nenhuma versão publicada.");
            string file = Path.GetFileName(packages[0]);
            byte[] bytes = File.ReadAllBytes(packages[0]);
            if (name == "sincronizador-windows-x64.json")
            {
                string version = file.Substring("Brivelix-Sincronizador-".Length, file.Length - "Brivelix-Sincronizador-".Length - "-x64.exe".Length);
                Send(context, 200, new { version = version, platform = "windows-x64", sha256 = Sha256(bytes), bytes = bytes.Length });
            }
            else if (name == file) Write(context, 200, "application/octet-stream", bytes);
            else throw new Refusal(404, "NAO_ENCONTRADO", "Arquivo não publicado.");
        }

        static string Sha256(byte[] bytes)
        {
            using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        static void Send(HttpListenerContext context, int status, object body)
        {
            Write(context, status, "application/json", Encoding.UTF8.GetBytes(Json.Serialize(body)));
        }

        static void Write(HttpListenerContext context, int status, string type, byte[] bytes)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
