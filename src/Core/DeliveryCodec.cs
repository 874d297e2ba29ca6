/*
 * Serialises a list of deliveries to line-based text and parses it back. Encode writes a "v1"
 * header, then one line per delivery: id, board, item list and kit separated by '|', with items as
 * "name:count" joined by ';'. Esc percent-encodes the separator characters inside text fields so
 * they cannot split a line or field, and Decode splits the text and reverses the escaping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MELVINEX.Village.Core
{
    public static class DeliveryCodec
    {
        private static string Esc(string s)
        {
            // '%' is escaped first so the '%' added by later replacements is not escaped again;
            // Unesc mirrors this by restoring '%' last.
            return (s ?? "").Replace("%", "%25").Replace("|", "%7C")
                .Replace("\n", "%0A").Replace(";", "%3B").Replace(":", "%3A");
        }

        private static string Unesc(string s)
        {
            return (s ?? "").Replace("%3A", ":").Replace("%3B", ";")
                .Replace("%0A", "\n").Replace("%7C", "|").Replace("%25", "%");
        }

        public static string Encode(IList<Delivery> list)
        {
            StringBuilder sb = new StringBuilder("v1\n");
            foreach (Delivery d in list)
            {
                List<string> items = new List<string>();
                foreach (KeyValuePair<string, int> kv in d.Items)
                {
                    items.Add(Esc(kv.Key) + ":" + kv.Value.ToString(CultureInfo.InvariantCulture));
                }
                sb.Append(Esc(d.Id)).Append('|').Append(Esc(d.Board)).Append('|')
                    .Append(string.Join(";", items.ToArray())).Append('|').Append(Esc(d.Kit)).Append('\n');
            }
            return sb.ToString();
        }

        public static List<Delivery> Decode(string text)
        {
            List<Delivery> list = new List<Delivery>();
            if (string.IsNullOrEmpty(text) || !text.StartsWith("v"))
            {
                return list;
            }

            string[] lines = text.Split('\n');
            for (int i = 1; i < lines.Length; i++)
            {
                string[] f = lines[i].Split('|');
                // Blank lines, including the one after the final newline, have a single field and
                // are skipped along with any other short line.
                if (f.Length < 4)
                {
                    continue;
                }

                Delivery d = new Delivery { Id = Unesc(f[0]), Board = Unesc(f[1]), Kit = Unesc(f[3]) };
                foreach (string kv in f[2].Split(';'))
                {
                    // The last ':' separates the count. A split above 0 requires a non-empty name,
                    // and counts that fail to parse or are zero or negative are dropped.
                    int split = kv.LastIndexOf(':');
                    int n;
                    if (split > 0 && int.TryParse(kv.Substring(split + 1), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out n) && n > 0)
                    {
                        d.Items.Add(new KeyValuePair<string, int>(Unesc(kv.Substring(0, split)), n));
                    }
                }
                list.Add(d);
            }
            return list;
        }
    }
}
