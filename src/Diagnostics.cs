/*
 * Keeps a rolling event log as a multi-string value in the Status registry key, and turns network
 * failure codes into readable messages. Log opens the key for writing, Append builds the new list,
 * and the value is rewritten only when Append returns a different array.
 */
using System;
using System.Globalization;
using System.Net;

namespace Brivelix.Sync
{
    internal static class Diagnostics
    {
        // Opens the status key with only the rights needed: querying values, plus setting them when writing.
        internal static Microsoft.Win32.RegistryKey OpenStatus(bool write)
        {
            return Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Brivelix\ProductSync\Status",
                write ? Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree : Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree,
                write ? System.Security.AccessControl.RegistryRights.QueryValues | System.Security.AccessControl.RegistryRights.SetValue : System.Security.AccessControl.RegistryRights.QueryValues);
        }

        internal static string[] Append(string[] previous, string stage, string message, DateTime time)
        {
            // Newest first, at most 100 entries; an entry identical to the latest one is skipped.
            string entry = stage + " · " + message.Replace('\r', ' ').Replace('\n', ' ');
            // Line breaks become spaces, then the entry is cut to 400 characters, so every entry
            // stays on one line.
            if (entry.Length > 400) entry = entry.Substring(0, 400);
            string timestamp = time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            var events = new System.Collections.Generic.List<string>(previous ?? new string[0]);
            // The timestamp plus " | " is 19 + 3 = 22 characters, so Substring(22) gives the
            // stored stage and message for comparison. Returning previous itself signals to Log
            // that nothing changed.
            if (events.Count > 0 && events[0].Length >= 22 && events[0].Substring(22) == entry) return previous;
            events.Insert(0, timestamp + " | " + entry);
            if (events.Count > 100) events.RemoveRange(100, events.Count - 100);
            return events.ToArray();
        }

        internal static void Log(string stage, string message)
        {
            using (var key = OpenStatus(true)) {
                // A missing value, or one that is not a multi-string, reads as null, and Append
                // then starts a new list.
                var existing = key.GetValue("Log") as string[];
                var updated = Append(existing, stage, message, DateTime.Now);
                if (!ReferenceEquals(existing, updated))
                    key.SetValue("Log", updated, Microsoft.Win32.RegistryValueKind.MultiString);
            }
        }

        internal static string NetworkReason(WebExceptionStatus reason)
        {
            // Statuses without their own text fall to the default case, which includes the enum
            // name.
            switch (reason) {
                case WebExceptionStatus.NameResolutionFailure: return "Não foi possível resolver o endereço do Brivelix (DNS).";
                case WebExceptionStatus.Timeout: return "Tempo limite da comunicação excedido.";
                case WebExceptionStatus.SecureChannelFailure:
                case WebExceptionStatus.TrustFailure: return "Falha ao validar o certificado ou estabelecer o canal TLS.";
                case WebExceptionStatus.ConnectFailure: return "Não foi possível conectar ao servidor.";
                default: return "Comunicação interrompida (" + reason + ").";
            }
        }
    }
}
