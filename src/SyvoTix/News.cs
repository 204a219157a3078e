/*
 * Turns the launcher's news.txt format into NewsItem records, downloads text over HTTP, and hashes
 * text. Parse walks the lines once, collecting body lines until the next header and then closing
 * the current item. Fetch returns the whole response body as UTF-8. Hash gives the lowercase hex
 * SHA-256 of UTF-8 text, using Patcher.Hex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SyvoTix
{
    /// <summary>
    /// Fields start as "", so a header with no tag or body still gives non-null strings.
    /// </summary>
    internal class NewsItem
    {
        public string Tag = "";
        public string Title = "";
        public string Body = "";
    }

    /// <summary>
    /// news.txt: each item starts with a line "# Title" or "# [Tag] Title"; the lines after it,
    /// up to the next such line, are its body. Text before the first item is ignored.
    /// </summary>
    internal static class News
    {
        public static List<NewsItem> Parse(string raw)
        {
            List<NewsItem> items = new List<NewsItem>();
            NewsItem cur = null;
            StringBuilder body = new StringBuilder();
            // Carriage returns are removed, so CRLF and LF files parse the same. A null input
            // gives an empty list.
            foreach (string line in (raw ?? "").Replace("\r", "").Split('\n'))
            {
                // The space is required: "#Title" and "## Title" count as body text.
                if (line.StartsWith("# "))
                {
                    // A new header completes the previous item.
                    if (cur != null) { cur.Body = body.ToString().Trim(); items.Add(cur); }
                    cur = new NewsItem();
                    body.Clear();
                    string head = line.Substring(2).Trim();
                    int close = head.IndexOf(']');
                    // "# [Event] Siege" gives Tag "Event" and Title "Siege". "# []x" gives an
                    // empty Tag and Title "x". "# [Open" has no ']', so the whole "[Open" becomes
                    // the Title.
                    if (head.StartsWith("[") && close > 0)
                    {
                        cur.Tag = head.Substring(1, close - 1).Trim();
                        head = head.Substring(close + 1).Trim();
                    }
                    cur.Title = head;
                }
                else if (cur != null) body.Append(line.TrimEnd()).Append('\n');
            }
            // The last item has no following header, so it is completed here.
            if (cur != null) { cur.Body = body.ToString().Trim(); items.Add(cur); }
            return items;
        }

        /// <summary>
        /// The timeout bounds waiting for the response, and ReadWriteTimeout bounds reading its
        /// stream. Failures surface as WebException. The body is read as UTF-8 whatever charset the
        /// server declares.
        /// </summary>
        public static string Fetch(string url, int timeoutMs)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            using (WebResponse resp = req.GetResponse())
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return r.ReadToEnd();
        }

        // SHA-256 of the UTF-8 text as lowercase hex.
        public static string Hash(string text)
        {
            // Null is hashed as the empty string.
            using (SHA256 sha = SHA256.Create())
                return Patcher.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")));
        }
    }
}
