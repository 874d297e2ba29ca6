using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MELVINEX.Village.Core
{
    // What he was seen to bring out of a forest, and how fast: a rate per game-hour for each
    // thing. Core, so the arithmetic can be tested without the game.
    public class LumberLearn
    {
        public double Hours;                                  // worked hours behind those rates
        public double Pending;                                // worked hours with nothing bought
        public readonly SortedDictionary<string, double> Amounts =
            new SortedDictionary<string, double>(StringComparer.Ordinal);

        static string F(double d) => Math.Round(d, 3).ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Parses "key=value" pairs split on ';'. Pairs with no '=', an empty key, or a negative,
        /// NaN or infinite value are skipped. "h" and "p" are reserved for Hours and Pending. When
        /// a key repeats, the last one wins. Null or empty input gives a fresh, unlearnt record.
        /// </summary>
        public static LumberLearn Decode(string s)
        {
            var l = new LumberLearn();
            if (string.IsNullOrEmpty(s)) return l;
            foreach (string p in s.Split(';'))
            {
                int e = p.IndexOf('=');
                if (e <= 0) continue;
                string k = p.Substring(0, e).Trim();
                double v;
                if (double.TryParse(p.Substring(e + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                    && !double.IsNaN(v) && !double.IsInfinity(v) && v >= 0)
                {
                    if (k == "h") l.Hours = v;
                    else if (k == "p") l.Pending = v;
                    else if (k.Length > 0) l.Amounts[k] = v;
                }
            }
            return l;
        }

        /// <summary>
        /// Writes the form Decode reads, with values rounded to three decimals in invariant
        /// culture. Zero Hours or Pending and amounts under 0.001 are left out, so a cleared record
        /// encodes to an empty string.
        /// </summary>
        public string Encode()
        {
            var sb = new StringBuilder();
            if (Hours > 0) sb.Append("h=").Append(F(Hours));
            if (Pending > 0) { if (sb.Length > 0) sb.Append(';'); sb.Append("p=").Append(F(Pending)); }
            foreach (KeyValuePair<string, double> kv in Amounts)
            {
                if (kv.Value < 0.001) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(kv.Key).Append('=').Append(F(kv.Value));
            }
            return sb.ToString();
        }

        // One watched step of a chop: kept until what it brought is reported to learn by.
        public void AddWork(double hours)
        {
            if (hours <= 0 || double.IsNaN(hours)) return;
            // One step counts for at most MaxWorkStepHours, and unreported hours pile up to at
            // most MaxPendingHours. A long stall therefore cannot inflate the time a later haul is
            // spread over.
            Pending = Math.Min(LumberRules.MaxPendingHours, Pending + Math.Min(hours, LumberRules.MaxWorkStepHours));
        }

        // Rates to the pending hours from what the trip brought, the old rates fading with a time constant
        // (LearnTauHours). Returns whether anything was learnt.
        public bool Learn(IDictionary<string, int> stored)
        {
            int seen = 0;
            if (stored != null)
                foreach (KeyValuePair<string, int> kv in stored)
                    if (kv.Value > 0 && LumberRules.IsWood(kv.Key)) seen += kv.Value;
            if (seen <= 0) return false;

            // A haul bigger than the pending hours could give counts as at least that many hours.
            double h = Math.Max(Pending, seen / LumberRules.MaxSampleRate);
            // Hours and every amount fade by the same factor, so old rates keep their ratio and
            // only lose weight. With h = 2.5, fade = exp(-2.5/48), about 0.949.
            double fade = Math.Exp(-h / LumberRules.LearnTauHours);
            Hours = Hours * fade + h;
            foreach (string key in Amounts.Keys.ToList()) Amounts[key] *= fade;
            foreach (KeyValuePair<string, int> kv in stored)
                if (kv.Value > 0 && LumberRules.IsWood(kv.Key))
                {
                    double cur;
                    Amounts[kv.Key] = (Amounts.TryGetValue(kv.Key, out cur) ? cur : 0) + kv.Value;
                }
            // Drops amounts faded below the same 0.001 that Encode would drop anyway.
            foreach (string key in Amounts.Keys.Where(k => Amounts[k] < 0.001).ToList()) Amounts.Remove(key);
            Pending = 0;
            return true;
        }

        /// <summary>
        /// Rates stay empty until at least MinLearnHours are behind them, so a single short trip
        /// cannot set a rate.
        /// </summary>
        public bool Known => Hours >= LumberRules.MinLearnHours && Amounts.Count > 0;

        public Dictionary<string, double> Rates()
        {
            var rates = new Dictionary<string, double>();
            if (!Known) return rates;
            foreach (KeyValuePair<string, double> kv in Amounts)
                if (kv.Value > 0) rates[kv.Key] = kv.Value / Hours;
            return rates;
        }

        // Set one thing's rate. Needs learnt hours behind it, so a villager with too few
        // is brought up to the minimum first.
        public void SetRate(string prefab, double perHour)
        {
            if (string.IsNullOrEmpty(prefab)) return;
            if (Hours < LumberRules.MinLearnHours)
            {
                // Take his hours as they are: scale what he's learnt so far up to count them.
                double scale = Hours > 0 ? LumberRules.MinLearnHours / Hours : 0;
                foreach (string key in Amounts.Keys.ToList()) Amounts[key] *= scale;
                Hours = LumberRules.MinLearnHours;
            }
            if (perHour <= 0) Amounts.Remove(prefab);
            else Amounts[prefab] = perHour * Hours;
        }

        // Forget the named wood, or forget everything when the prefab is empty.
        public void Clear(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) { Amounts.Clear(); Hours = 0; Pending = 0; }
            else Amounts.Remove(prefab);
        }
    }
}
