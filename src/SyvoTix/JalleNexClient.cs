/*
 * Asks the ticket service for a launch ticket and stores it for the game. CheckAndIssueTicket
 * picks the service address, hashes system/L2.exe with Patcher.Sha256File, sends a GET with that
 * hash and the launcher version, and writes the response body to system/jallenex.ticket. It
 * returns true on success and also when no address is configured. On any failure it returns false
 * with a user-facing Russian message in error, and passes the exception to CrashLog.Write.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace SyvoTix
{
    /// <summary>
    /// Launch protection: the ticket service (web_url, else patch_url) issues a ticket for the
    /// client's L2.exe hash and the launcher version; the ticket goes into the client's system
    /// folder for the game to read. Without either address no protection is configured.
    /// </summary>
    internal static class JalleNexClient
    {
        public const string TicketFile = "jallenex.ticket";

        public static bool CheckAndIssueTicket(string clientDir, string patchUrl, string webUrl, string version, out string error)
        {
            error = null;
            string service = LauncherConfig.IsWebUrl(webUrl) ? webUrl : (LauncherConfig.IsWebUrl(patchUrl) ? patchUrl : null);
            // Returning true with error still null means launching goes ahead without any ticket.
            if (service == null) return true;
            // A null clientDir resolves system relative to the current directory.
            string sys = Path.Combine(clientDir ?? "", "system");
            string exe = Path.Combine(sys, "L2.exe");
            try
            {
                if (!File.Exists(exe))
                {
                    error = "Не найден файл клиента:\n" + exe;
                    return false;
                }
                string hash = Patcher.Sha256File(exe);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(service.Trim().TrimEnd('/') + "/jallenex/ticket?sha256=" + hash
                    + "&version=" + Uri.EscapeDataString(version ?? ""));
                req.Timeout = 10000;
                string ticket;
                using (WebResponse resp = req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    ticket = r.ReadToEnd();
                // The file is overwritten on every call, and UTF8Encoding(false) writes it without
                // a byte-order mark.
                File.WriteAllText(Path.Combine(sys, TicketFile), ticket, new UTF8Encoding(false));
                return true;
            }
            catch (WebException ex)
            {
                CrashLog.Write("jallenex", ex);
                // A WebException carries a Response only when the server answered with an error
                // status. A null Response means nothing came back, for example on a connection
                // failure or a timeout.
                HttpWebResponse refused = ex.Response as HttpWebResponse;
                if (refused == null)
                {
                    error = "Сервер защиты недоступен. Проверьте подключение к интернету и попробуйте ещё раз.";
                    return false;
                }
                string why;
                // The refused response is disposed after its body is read, so its connection is
                // released.
                using (refused)
                using (StreamReader r = new StreamReader(refused.GetResponseStream(), Encoding.UTF8))
                    why = r.ReadToEnd().Trim();
                // A 403 with body "bad hash" gives "...(код 403):\nbad hash". An empty body ends
                // the message with "." instead.
                error = "Защита не разрешила запуск (код " + (int)refused.StatusCode + ")" + (why.Length > 0 ? ":\n" + why : ".");
                return false;
            }
            catch (Exception ex)
            {
                // This covers failures in hashing, in writing the ticket and in building the
                // request, and shows the exception's own message.
                CrashLog.Write("jallenex", ex);
                error = "Не удалось проверить клиент: " + ex.Message;
                return false;
            }
        }
    }
}
