using MELVINEX.Village.Village;
using UnityEngine;
using UnityEngine.UI;

namespace MELVINEX.Village.Gui
{
    // =========================================================================================
    // Pages — registers the book's pages and opens the book on a village.
    // =========================================================================================
    internal static class Pages
    {
        /// <summary>
        /// Registration runs once per process; Book keeps the pages after that.
        /// </summary>
        private static bool _done;

        // Every opener goes through here, so the pages are always registered before the book
        // opens on a tab.
        public static bool Open(VillageBanner v, string tab, object select = null)
        {
            // Invalid banners never reach the book, and the caller sees false.
            if (v == null || !v.IsValid) return false;
            RegisterAll();
            Book.Open(v, tab, select);
            return true;
        }

        public static void RegisterAll()
        {
            if (_done) return;
            _done = true;
            // Registration order may be the tab order; check Book.Register before reordering.
            Book.Register(new VillagePage());
            Book.Register(new ExpeditionsPage());
            Book.Register(new WorkPage());
            Book.Register(new FoodPage());
            Book.Register(new StoragePage());
            Book.Register(new SagaPage());
        }
    }
}
