using System.Collections.Generic;
using MELVINEX.Village.Village;
using MELVINEX.Village.Core;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    /// <summary>
    /// The village's saga: what happened to it, kept on the banner so it reads as one story.
    /// </summary>
    internal static class VillageSaga
    {
        public const string Key = "txcv_saga";

        /// <summary>
        /// A banner without a ZDO records nothing.
        /// </summary>
        public static void Add(VillageBanner b, string kind, string text)
        {
            if (b?.Zdo == null) return;
            Add(b.Zdo, kind, text);
        }

        /// <summary>Writes an entry straight onto the banner it belongs to.</summary>
        public static void Add(ZDO banner, string kind, string text)
        {
            // Empty text is never written into the saga.
            if (banner == null || string.IsNullOrEmpty(text)) return;
            // The whole saga is one string on the banner, rewritten with each entry added, so
            // every client reads the same story.
            banner.Set(Key, SagaRules.Append(banner.GetString(Key, ""), VillageHome.Now, kind, text));
        }

        /// <summary>
        /// A missing banner or ZDO reads as an empty saga.
        /// </summary>
        public static List<SagaEntry> Of(VillageBanner b) => SagaRules.Decode(b?.Zdo != null ? b.Zdo.GetString(Key, "") : "");
    }
}
