/*
 * Holds the service's persistence and HTTP helpers. Settings live in HKLM under Root\Config as
 * JSON protected with DPAPI at machine scope, and reading them gives a five-minute default when
 * nothing is stored. Post sends a JSON body with an optional bearer secret and, when asked,
 * reports upload progress in tenths. It turns an HTTP error response into ApiError with status,
 * message and reason, and a failure with no response into a plain IOException. Hex, the SHA-256
 * fingerprint and NewSecret all give lower-case hexadecimal strings.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace Brivelix.Sync
{
    static class Store
    {
        internal const string Root = @"SOFTWARE\Brivelix\ProductSync";
        /// <summary>
        /// The limit also applies to serializing a load request: a 10 MB file becomes 13,981,016
        /// base64 characters, within the 16,777,216 allowed here.
        /// </summary>
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };

        internal static Settings Read()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Root + @"\Config"))
            {
                byte[] protectedBytes = key == null ? null : key.GetValue("Settings") as byte[];
                // A missing key or value gives unpaired settings with a 5-minute interval and
                // every other property at its default.
                if (protectedBytes == null) return new Settings { Minutes = 5 };
                // Machine scope ties the blob to this computer, so a copy of the registry value
                // does not decrypt on another machine.
                byte[] bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.LocalMachine);
                return Json.Deserialize<Settings>(Encoding.UTF8.GetString(bytes));
            }
        }

        internal static void Save(Settings s)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(s));
            // The Config key must already exist, because the returned handle is used without a
            // null check.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Root + @"\Config", true))
                key.SetValue("Settings", ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine), RegistryValueKind.Binary);
        }

        /// <summary>
        /// BitConverter gives "0A-FF"; removing the dashes and lower-casing gives "0aff".
        /// </summary>
        internal static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// The installation id stored as "SyncInstallation": the SHA-256 of the secret.
        /// </summary>
        internal static string InstallationFingerprint(string secret)
        {
            using (SHA256 hash = SHA256.Create()) return Hex(hash.ComputeHash(Encoding.UTF8.GetBytes(secret)));
        }

        internal static string NewSecret()
        {
            // 32 random bytes give a 64-character hexadecimal secret.
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Hex(bytes);
        }

        internal static Dictionary<string, object> Post(string path, object body, string secret,
                                                        Action<string> progress = null)
        {
            // The SyncServer app setting replaces the default base address; the route is appended
            // directly, so the base must end with a slash.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create((System.Configuration.ConfigurationManager.AppSettings["SyncServer"] ?? "https://sync.example:3002/product-sync/") + path);
            request.Method = "POST";
            request.ContentType = "application/json";
            // Redirects are not followed, so the request and its bearer secret go only to the
            // configured address.
            request.AllowAutoRedirect = false;
            // Two minutes apply both to getting the response and to each read or write on the
            // streams.
            request.Timeout = 120000;
            request.ReadWriteTimeout = 120000;
            if (secret != null) request.Headers["Authorization"] = "Bearer " + secret;
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(body));
            request.ContentLength = bytes.Length;
            try
            {
                // Without write buffering, bytes go straight to the connection, so the percentages
                // reflect data actually sent; this needs the ContentLength set above.
                if (progress != null) { request.AllowWriteStreamBuffering = false; progress("Enviando arquivo…"); }
                using (Stream stream = request.GetRequestStream())
                {
                    int last = 0;
                    for (int offset = 0; offset < bytes.Length;)
                    {
                        int chunk = Math.Min(64 * 1024, bytes.Length - offset);
                        stream.Write(bytes, offset, chunk);
                        offset += chunk;
                        // Percent counts tenths. For a 3,145,728-byte body, the first report,
                        // "Envio: 10%", comes after five 64 KB chunks (offset 327,680). An empty
                        // body never enters the loop, so there is no division by zero.
                        int percent = (int)(offset * 10L / bytes.Length);
                        if (progress != null && percent != last) progress("Envio: " + (percent * 10) + "%");
                        last = percent;
                    }
                }
                if (progress != null) progress("Arquivo enviado. Aguardando confirmação do Brivelix.");
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    return Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            }
            catch (WebException error)
            {
                // A null Response means no HTTP answer arrived, as with DNS, connection or timeout
                // failures.
                using (HttpWebResponse response = error.Response as HttpWebResponse)
                {
                    // Network failures must never be displayed as product rejections.
                    if (response == null) throw new IOException(Diagnostics.NetworkReason(error.Status));
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string message = "HTTP " + (int)response.StatusCode;
                        string reason = null;
                        // A body the serializer rejects with ArgumentException leaves the "HTTP
                        // <status>" message and a null reason.
                        try
                        {
                            // An empty body deserializes to null and counts as one with no fields.
                            Dictionary<string, object> failure = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()) ?? new Dictionary<string, object>();
                            if (failure.ContainsKey("code")) reason = Convert.ToString(failure["code"]);
                            if (failure.ContainsKey("message")) message = Convert.ToString(failure["message"]);
                        }
                        catch (ArgumentException) { }
                        // For example, a 422 with {"code":"INVALID_PRODUCT_FILE"} gives Code 422
                        // and that Reason, which ProcessFile checks.
                        throw new ApiError((int)response.StatusCode, message, reason);
                    }
                }
            }
        }
    }
}
