using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using MELVINEX.Village.Core;
using MELVINEX.Village.Farming;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Villagers;
using MELVINEX.Village.Ranching;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using V = MELVINEX.Village.Village;

namespace MELVINEX.Village.Gui
{
    // The Village Book: one open/close path and a stock of tabs for the pages.
    //
    // The whole layout is drawn on a fixed design frame and just scales to the
    // screen, so resolution and aspect ratio do not touch it.
    internal class Book
    {
        public static Book Instance { get; private set; }

        // The look of a page is what every tab, the tooltips and the dialogue all
        // share. These are fixed and in one place rather than tunable.
        public const float W = 1284f;
        public const float H = 752f;
        public const float ContentW = 1012f;
        public const float ContentH = 620f;

        private const float VX = 168f, VY = 16f, VW = 1100f, VH = 720f;

        private GameObject _root;
        private RectTransform _book;       // fixed design frame
        private RectTransform _content;    // the current page
        private RectTransform _overlay;    // pins, lines, markers — over the page
        private RectTransform _popup;      // a dialog over the book
        private Action<RectTransform> _popupBuild;   // so a drawn popup survives the redraw
        private RectTransform _tips;      // hint cards — over pages and pins alike
        private RectTransform _tabs;
        private BookPage _page;
        private readonly List<BookPage> _pages = new List<BookPage>();
        private float _next;
        private bool _dirty;
        public Func<bool> OnEscape;    // a page with an open dialogue inside it takes Escape first

        private Image _flash;
        private Text _flashText;
        private float _flashUntil;
        private long _sig;                 // what the current drawing was made from
        private float _forceAt;            // when the page is redrawn even if nothing it reads has changed

        public static bool IsOpen => Instance != null && Instance._root != null && Instance._root.activeSelf;
        public V.VillageBanner Banner { get; private set; }
        public Vector3 OpenedAt { get; private set; }
        // For a page that wants to put a device (a pin) on top of the shared pad.
        public RectTransform TipLayer => _tips;

        // A page gives the book its contents once, when the book first exists.
        public static void Register(BookPage page)
        {
            // Pages register before anything opens the book, so the first registration creates the
            // single instance. A second page with the same key is ignored, which keeps the tab
            // list free of duplicates.
            if (Instance == null) Instance = new Book();
            if (Instance._pages.Exists(p => p.Key == page.Key)) return;
            Instance._pages.Add(page);
        }

        // `banner` is the marker the player stood at to take out the book; `select`
        // lands a page on one of its devices. Either of the last two may be null.
        public static void Open(V.VillageBanner banner, string tab = null, object select = null)
        {
            if (banner == null || !banner.IsValid) return;
            if (Instance == null) Instance = new Book();
            Instance.DoOpen(banner, tab, select);
        }

        public static void Close() => Instance?.DoClose();

        // A page that changed something asks for a redraw on the next tick.
        public static void Dirty() { if (Instance != null) Instance._dirty = true; }

        // The book floats: any open one is left behind once the player steps out of
        // range of where it was opened. Escape closes it, after the popup or page
        // have had their say.
        public static void Tick()
        {
            Book b = Instance;
            if (b == null || b._root == null || !b._root.activeSelf) return;
            Player p = Player.m_localPlayer;
            // Closing is checked before Escape and the flash timer, so a vanished banner, death,
            // the pause menu, or moving more than 12 units from OpenedAt shuts the book even in
            // the middle of a dialog.
            if (b.Banner == null || !b.Banner.IsValid || p == null || p.IsDead()
                || Menu.IsVisible() || Vector3.Distance(p.transform.position, b.OpenedAt) > 12f)
            { b.DoClose(); return; }
            if (ZInput.GetKeyDown(KeyCode.Escape, false) && !b.EscapeTaken()) { b.DoClose(); return; }
            if (b._flash != null && b._flash.gameObject.activeSelf && Time.unscaledTime > b._flashUntil)
                b._flash.gameObject.SetActive(false);
            b._next -= Time.unscaledDeltaTime;
            // A dirty flag redraws at once, without waiting out the two-second poll or checking
            // for typing or a held click.
            if (b._dirty) { b.Redraw(); return; }
            // A live page is redrawn only when what it is drawn from has moved, or
            // after a while regardless; never while the player types or holds a click.
            if (b._next <= 0 && b._page != null && b._page.Live && !b.Typing() && !Input.GetMouseButton(0))
            {
                b._next = 2f;
                long t1 = Perf.Now;
                long sig = b.Signature();
                Perf.Add("ui/signature", t1);
                // Either a changed signature or the ten-second deadline set in Redraw forces a
                // redraw. The signature itself is taken only once every two seconds, because
                // building it walks every chest, oven, pasture, field and villager.
                if (sig != b._sig || Time.unscaledTime >= b._forceAt) b.Redraw();
            }
        }

        private bool EscapeTaken()
        {
            // An open popup takes Escape first and is only closed. The page's handler runs only
            // when no popup is up, and the book closes only when neither of them claims the key.
            if (_popupBuild != null) { ClosePopup(); return true; }
            return OnEscape != null && OnEscape();
        }

        // A text field being typed into is not redrawn from under the player.
        private bool Typing()
        {
            GameObject sel = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            InputField field = sel != null ? sel.GetComponent<InputField>() : null;
            return field != null && field.isFocused;
        }

        /// <summary>
        /// The starting value of -10 keeps the frame check false at start-up, so the menu is not
        /// held back before the book has ever closed.
        /// </summary>
        public static int ClosedFrame = -10;   // the frame the book last shut; the pause menu
                                               // must not open on the same Escape

        private void DoOpen(V.VillageBanner banner, string tab, object select)
        {
            Kit.LoadFonts();
            if (_root == null) BuildFrame();
            bool wasOpen = _root.activeSelf;
            Banner = banner;
            Player p = Player.m_localPlayer;
            // The range check measures from where the player stood, not from the banner. If there
            // is no local player, it falls back to the banner's position.
            OpenedAt = p != null ? p.transform.position : banner.Position;

            // A named tab wins. An unknown or null key keeps the last page shown, and on the very
            // first open it falls back to the first registered page. The result is null only when
            // no page has been registered.
            BookPage page = _pages.Find(x => x.Key == tab)
                ?? _page
                ?? (_pages.Count > 0 ? _pages[0] : null);

            _root.SetActive(true);
            // BlockInput is raised only on the transition from closed to open. That keeps it
            // paired with the single release in DoClose when Open is called again on an already
            // open book.
            if (!wasOpen) GUIManager.BlockInput(true);    // the world underneath stops taking input
            Show(page, select);
        }

        private void DoClose()
        {
            if (_root == null || !_root.activeSelf) return;
            _root.SetActive(false);
            OnEscape = null;
            GUIManager.BlockInput(false);
            ClosedFrame = Time.frameCount;
        }

        public static void Flash(string text)
        {
            Book b = Instance;
            if (b == null || b._flash == null || !IsOpen || string.IsNullOrEmpty(text)) return;
            b._flashText.text = text;
            b._flash.gameObject.SetActive(true);
            b._flash.transform.SetAsLastSibling();
            b._flashUntil = Time.unscaledTime + 4f;
        }

        // A drawn dialog over the book; passing null closes it.
        public void Popup(Action<RectTransform> build)
        {
            _popupBuild = build;
            Clear(_popup);
            if (build != null) BuildPopup();
        }

        public void ClosePopup()
        {
            _popupBuild = null;
            Clear(_popup);
        }

        // The click-to-close catcher, then the dialog itself in its own rect —
        // so the dialog can move or grow without the catcher following it.
        private void BuildPopup()
        {
            // The catcher is stretched 2000 units past the frame on every side, so a click
            // anywhere on the screen outside the dialog closes it.
            Image dim = Kit.Fill(_popup, "catch").gameObject.AddComponent<Image>();
            dim.color = Kit.Clear;
            dim.raycastTarget = true;
            dim.rectTransform.offsetMin = new Vector2(-2000, -2000);
            dim.rectTransform.offsetMax = new Vector2(2000, 2000);
            Kit.Clickable(dim.gameObject, ClosePopup, dim);
            RectTransform host = Kit.Rect(_popup, "host", 0, 0, W, H);
            // A popup that throws is logged, and the catcher stays in place, so the player can
            // still click it away.
            try { _popupBuild(host); }
            catch (Exception e) { VillagePlugin.Log.LogError("[ui] popup: " + e); }
        }

        // Where a point on the page sits on the book's design frame.
        public static Vector2 ContentToBook(float x, float y) { return new Vector2(VX + 46 + x, VY + 50 + y); }

        // Where a world-space rect lands in design coordinates, y down. `bottom` reads
        // the bottom-left corner; false reads the top-left one.
        public Vector2 BookPos(RectTransform rt, bool bottom = true)
        {
            Vector3[] c = new Vector3[4];
            rt.GetWorldCorners(c);
            // Corner 0 is bottom-left and corner 1 is top-left. The point is taken in the frame's
            // local space, where the origin is the centre, and then moved to a top-left origin
            // with y pointing down. For example, local (0, 0) maps to (642, 376).
            Vector3 b = _book.InverseTransformPoint(bottom ? c[0] : c[1]);
            return new Vector2(b.x + W * 0.5f, H * 0.5f - b.y);
        }

        public void Show(BookPage page, object select = null)
        {
            _page = page;
            OnEscape = null;
            // Dropping the popup builder here means Redraw does not rebuild the old page's popup
            // on top of the new page.
            _popupBuild = null;      // a popup is about the page it was on; it does not travel

            if (page != null) page.OnShow(select);
            Redraw();
        }

        // Outside callers ask for a page by key.
        public void ShowTab(string key, object select = null)
        {
            BookPage p = _pages.Find(x => x.Key == key);
            if (p != null) Show(p, select);
        }

        // Everything the current page is drawn from, as one number — and, while
        // SigParts is set, the same values in plain text, so a stray redraw can be
        // traced to the value that moved.
        public static List<string> SigParts;
        private long Signature()
        {
            Hash h = new Hash { h = 17 };
            V.VillageBanner village = Banner;
            if (village == null) return 0;
            // The page key is mixed in first so that a switch of page always changes the number.
            Sig(_page != null ? _page.Key.GetHashCode() : 0, "", ref h);

            SigView(village.GetComponent<ZNetView>(), ref h);
            foreach (Container c in Stations.Chests(village)) SigView(Stations.ViewOf(c), ref h);

            // A building to the next tier waits on what the player carries (the village's
            // own store is already in the village's view above).
            Player packCarrier = Player.m_localPlayer;
            if (packCarrier != null && village.Level < MELVINEX.Village.Core.VillageTiers.MaxLevel)
                foreach (KeyValuePair<string, int> want in MELVINEX.Village.Core.VillageTiers.Of(village.Level + 1).Cost)
                    Sig(Stations.Count(packCarrier.GetInventory(), want.Key), "pack " + want.Key, ref h);

            foreach (Smelter oven in Stations.In(village))
            {
                ZNetView v = oven.GetComponent<ZNetView>();
                if (v == null || !v.IsValid()) continue;
                // The order string is hashed, so two different strings can collide and skip a
                // redraw. The forced redraw every ten seconds covers that case.
                Sig(v.GetZDO().GetString("txcv_orders", "").GetHashCode(), oven.name + " orders", ref h);
                Sig(Stations.Queued(oven), oven.name + " queued", ref h);
            }

            // The engine's own change count, where the ZDO has a revision, and the
            // value itself otherwise.
            foreach (Pasture pasture in Pasture.In(village))
            {
                SigView(pasture.GetComponent<ZNetView>(), ref h);
                Sig(pasture.FetchAsked, "", ref h);
            }
            foreach (FieldMarker m in FieldMarker.All)
                if (m != null && m.IsValid && m.Village == village) SigView(m.GetComponent<ZNetView>(), ref h);
            foreach (VillagerBody body in VillagerBody.All)
            {
                if (body == null || body.VillageId != village.Id) continue;
                string who = body.VillagerName;
                Sig(body.DoingNow.GetHashCode(), who + " doing " + body.DoingNow, ref h);
                Sig(body.Mood, who + " mood", ref h);
                Sig(body.Lying ? 1 : 0, who + " lying", ref h);
                Sig(body.Downed ? 1 : 0, who + " down", ref h);
                // Being hurt and getting better is the story a person's tile tells.
                Sig(body.Humanoid != null ? Mathf.CeilToInt(body.Humanoid.GetHealth()) : 0, who + " hp", ref h);
                Sig(body.Job != null ? body.Job.Status.GetHashCode() : 0, who + " job " + (body.Job != null ? body.Job.Status : ""), ref h);
                if (body.Zdo != null)
                {
                    // The meal is what the villager goes and sits down to eat, so setting it
                    // must redraw their page now rather than at the next poll.
                    Sig(body.Zdo.GetLong("txcv_meal", 0), who + " meal", ref h);
                    Sig(body.Zdo.GetString("txcv_hungerwhy", "").GetHashCode(), who + " hunger", ref h);
                }
            }
            return h.h;
        }

        public long SignatureNow() => Signature();

        public void Redraw()
        {
            _dirty = false;
            _next = 2f;
            // The signature and the deadline are reset before the null-root check, so a redraw
            // that has nothing to draw still counts as drawn.
            _sig = Signature();
            _forceAt = Time.unscaledTime + 10f;
            if (_root == null) return;
            // Whether a tip was showing is read before _tips is cleared, so Tip.Carry can bring it
            // back after the rebuild.
            bool tip = Tip.Showing;
            long t = Perf.Now;
            FitScale();
            DrawTabs();
            Perf.Add("ui/tabs", t);
            t = Perf.Now;
            Clear(_content);
            Clear(_overlay);
            Clear(_popup);
            Clear(_tips);
            Perf.Add("ui/clear", t);
            if (_page == null) return;
            // A page re-arms its Escape handler only while its dialogue is open.
            OnEscape = null;
            t = Perf.Now;
            // Hidden while it is built: a Canvas rebuilds its batch every time a
            // child is added, which made the book quadratic in its own contents.
            _content.gameObject.SetActive(false);
            _overlay.gameObject.SetActive(false);
            try { _page.Build(_content, this); _page.BuildOverlay(_overlay, this); _content.gameObject.SetActive(true); _overlay.gameObject.SetActive(true);
                if (_popupBuild != null) BuildPopup();
                Tip.Carry(tip, _book); }
            catch (Exception e)
            {
                VillagePlugin.Log.LogError($"[ui] page {_page.Key}: {e}");
                Kit.Text(_content, "err", "Something went wrong drawing this page (see the log).",
                    0, 0, ContentW, 30, 18, Kit.Red, null, TextAnchor.MiddleLeft, false);
            }
            finally
            {
                // Reactivating in finally keeps both layers visible even when Build throws partway
                // through, so the error text written to _content can be seen.
                if (!_content.gameObject.activeSelf) _content.gameObject.SetActive(true);
                if (!_overlay.gameObject.activeSelf) _overlay.gameObject.SetActive(true);
                Perf.Add("ui/redraw:" + _page.Key, t);
            }
        }

        private static void Clear(RectTransform rt)
        {
            for (int i = rt.childCount - 1; i >= 0; i--)
            {
                GameObject c = rt.GetChild(i).gameObject;
                // Destroy takes effect only at the end of the frame. Deactivating first hides the
                // old children at once, so they do not show, or catch clicks, beside the new ones
                // during that frame.
                c.SetActive(false);
                UnityEngine.Object.Destroy(c);
            }
        }

        // ------------------------------------------------------------------
        private void BuildFrame()
        {
            _root = new GameObject("TXCV_Book", typeof(RectTransform));
            _root.layer = GUIManager.CustomGUIFront.layer;
            RectTransform root = (RectTransform)_root.transform;
            root.SetParent(GUIManager.CustomGUIFront.transform, false);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = root.offsetMax = Vector2.zero;

            Canvas c = _root.AddComponent<Canvas>();
            c.overrideSorting = true;
            // The override sorting order of 30000 draws the book above the rest of the custom GUI
            // layer.
            c.sortingOrder = 30000;
            _root.AddComponent<GraphicRaycaster>();

            // The rest of the game stays in view, only dimmed. The dim does block
            // clicks.
            Image dim = Kit.Fill(_root.transform, "dim").gameObject.AddComponent<Image>();
            dim.color = new Color(0.03f, 0.024f, 0.016f, 0.38f);
            dim.raycastTarget = true;

            // The fixed design frame. Everything after draws inside it, not on
            // the screen, so resolution and aspect ratio do not touch the layout.
            _book = new GameObject("book", typeof(RectTransform)).GetComponent<RectTransform>();
            _book.gameObject.layer = _root.layer;
            _book.SetParent(_root.transform, false);
            _book.anchorMin = _book.anchorMax = new Vector2(0.5f, 0.5f);
            _book.pivot = new Vector2(0.5f, 0.5f);
            _book.sizeDelta = new Vector2(W, H);
            FitScale();

            Kit.Img(_book, "shadow", VX - 10, VY + 8, VW + 20, VH + 30, Kit.Box(new Color(0, 0, 0, 0.35f), Kit.Clear, 0, 30), Color.white, false);

            _tabs = Kit.Rect(_book, "tabs", 0, 100, 170, 400);

            // The vellum, with its frame, and the rods above and below it.
            Kit.Img(_book, "vellum", VX, VY, VW, VH, Kit.HGradient(Kit.Vellum, Kit.VellumEdge, 0.8f), Color.white, true);
            Kit.Img(_book, "vellumEdge", VX, VY, VW, VH, Kit.Box(Kit.Clear, Kit.Brown, 2, 0), Color.white, false);

            _content = Kit.Rect(_book, "content", VX + 46, VY + 50, ContentW, ContentH);

            // The rods, reaching past the vellum at both ends.
            Kit.Img(_book, "rodTop", VX - 16, 0, VW + 32, 32, Kit.Rod(32), Color.white, false);
            Kit.Img(_book, "rodBottom", VX - 16, VH, VW + 32, 32, Kit.Rod(32), Color.white, false);

            // Close: a red seal with an X pressed into it, off the vellum's top-right corner.
            Image close = Kit.Img(_book, "TXCV_close", VX + VW + 28, VY + 20, 52, 52,
                Kit.Seal(Kit.RedBright, Kit.Hex("7a1a10"), 52), Color.white, true);
            for (int i = 0; i < 2; i++)
            {
                // The two 20x2 bars are centred at (26, 26) inside the 52-unit seal and turned by
                // plus and minus 45 degrees to form the X.
                RectTransform bar = Kit.Rect(close.transform, "x" + i, VY, 25, 20, 2);
                bar.pivot = new Vector2(0.5f, 0.5f);
                bar.anchoredPosition = new Vector2(26, -26);
                bar.localRotation = Quaternion.Euler(0, 0, i == 0 ? 45 : -45);
                bar.gameObject.AddComponent<Image>().color = Kit.Hex("f6e6c8");
                bar.gameObject.GetComponent<Image>().raycastTarget = false;
            }
            Kit.Clickable(close.gameObject, DoClose, close);

            _overlay = Kit.Rect(_book, "overlay", 0, 0, W, H);
            _popup = Kit.Rect(_book, "popup", 0, 0, W, H);
            // Hints last: over the borders, pins and overflow that would bury them,
            // and still beneath the confirmation banner, which must not be hidden.
            _tips = Kit.Rect(_book, "tips", 0, 0, W, H);

            // The confirmation does not hide under the HUD text. It lives here,
            // over every page.
            _flash = Kit.Img(_book, "flash", 418, 660, 600, 44, Kit.Box(Kit.A(Color.black, 0.78f), Kit.GoldBorder, 1.5f, 8), Color.white, false);
            _flashText = Kit.Text(_flash.transform, "t", "", 12, 0, 576, 44, 17, Kit.Cream, Kit.Bold, TextAnchor.MiddleCenter, false);
            _flash.gameObject.SetActive(false);

            _root.SetActive(false);
        }

        // ------------- tabs ---------------------------------------------
        private void DrawTabs()
        {
            Clear(_tabs);
            // One below the other, the selected one wider and flush with the page.
            float at = 0;
            foreach (BookPage p in _pages)
            {
                bool on = p == _page;
                // The selected tab is 170 wide and sits at x 0, so it meets the vellum at 168. The
                // others are 150 wide, start at 18, and are drawn shorter. Each tab is placed its
                // height plus 12 below the one before it.
                float w = on ? 170 : 150, h = on ? 66 : 58, x = on ? 0 : 18;
                Image bg = Kit.Img(_tabs, "TXCV_tab_" + p.Key, x, at, w, h, TabSprite(on ? Kit.Vellum : Kit.Tab), Color.white, true);
                Kit.Text(bg.transform, "label", Kit.Spaced(p.Title.ToUpperInvariant()), on ? 18 : 16, 0, w - 20, h, 15,
                    on ? Kit.Red : Kit.Ink, Kit.Bold, TextAnchor.MiddleLeft, false);
                if (!on)
                {
                    BookPage page = p;
                    // The page is copied into a local variable so each click handler keeps its own
                    // tab. The selected tab gets no handler, so it cannot be clicked.
                    Kit.Clickable(bg.gameObject, () => Show(page), bg);
                }
                at += h + 12;
            }
        }

        /// <summary>
        /// Sprites are cached by fill colour, so only one texture is built for each colour across
        /// every redraw.
        /// </summary>
        private static readonly Dictionary<Color, Sprite> TabSprites = new Dictionary<Color, Sprite>();

        // The tabs' own shape: rounded on the outer side, with a border in the edge colour.
        private static Sprite TabSprite(Color fill)
        {
            if (TabSprites.TryGetValue(fill, out Sprite hit)) return hit;
            const int TexW = 80, TexH = 132;
            Texture2D tex = new Texture2D(TexW, TexH, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp,
            };
            Color edge = Kit.Brown;
            for (int y = 0; y < TexH; y++) for (int x = 0; x < TexW; x++)
            {
                float px = x + .5f, py = y + .5f;
                float r = Mathf.Max(20 - px, 0), b = Mathf.Max(20 - py, py - (TexH - 20), 0);
                // Inside the top-left and bottom-left 20-pixel corners, dist is 20 minus the
                // distance to the corner centre. Elsewhere it is the distance to the left, bottom
                // or top edge. The right side has no border, which is where the tab joins the
                // page.
                float dist = r > 0 && b > 0 ? (20 - Mathf.Sqrt(r * r + b * b)) : Mathf.Min(px, Mathf.Min(py, TexH - py));
                // Roughly the first 4 pixels of dist are the edge colour, then the colour blends
                // into the fill. The alpha rises over the outermost pixel to give a smooth edge.
                Color c = Color.Lerp(edge, fill, Mathf.Clamp01(dist - 4 + 0.5f));
                c.a = Mathf.Clamp01(dist + 0.5f);
                tex.SetPixel(x, y, c);
            }
            tex.Apply();
            // The 9-slice borders are 22 on the left, bottom and top but only 4 on the right, so
            // stretching the tab keeps its rounded corners.
            hit = Sprite.Create(tex, new Rect(0, 0, TexW, TexH), new Vector2(0.5f, 0.5f), 200f, 0, SpriteMeshType.FullRect,
                new Vector4(22, 22, 4, 22));
            TabSprites[fill] = hit;
            return hit;
        }

        private void FitScale()
        {
            RectTransform root = (RectTransform)_root.transform;
            float h = root.rect.height, w = root.rect.width;
            // Before the first layout pass the root can have zero size. In that case the previous
            // scale is kept rather than dividing by zero.
            if (h <= 0 || w <= 0) return;
            // Scaled against a 1920x1080 screen: by height, or by width (with a fifth
            // to spare) where that is the smaller.
            float s = Mathf.Min(h / 1080f, w / 1920f * 1.2f);
            _book.localScale = new Vector3(s, s, 1);
        }

        private static void Sig(long x, string what, ref Hash a)
        {
            // This is a running polynomial hash with a starting value of 17. Overflow just wraps
            // around, since the number is only ever compared for equality.
            a.h = a.h * 31 + x;
            SigParts?.Add(what + "=" + x);
        }

        private static void SigView(ZNetView nv, ref Hash a)
        {
            // An invalid or missing view adds nothing, so a chest that unloads changes the hash
            // only by dropping out of it.
            if (nv != null && nv.IsValid()) Sig(nv.GetZDO().DataRevision, nv.name, ref a);
        }

        // ------------- Centre-screen messages live on the book -----------
        // While the book is open, a centre-screen message for the local player is
        // shown on the book as well.
        [HarmonyPatch(typeof(Player), "Message")]
        private static class CentreMessages
        {
            private static void Postfix(Player __instance, MessageHud.MessageType type, string msg)
            {
                if (!IsOpen || type != MessageHud.MessageType.Center || __instance != Player.m_localPlayer) return;
                Flash(Localization.instance != null ? Localization.instance.Localize(msg) : msg);
            }
        }

        // The pause menu does not open over the book, nor on the Escape that just closed it.
        [HarmonyPatch(typeof(Menu), "Update")]
        private static class NoMenuWhileBook
        {
            /// <summary>
            /// Skipping the original Update while the book is open keeps Escape from reaching the
            /// pause menu. On the frame the book closed, the difference is zero, and on the next
            /// frame it is one, so the menu wakes only two frames after the close.
            /// </summary>
            private static bool Prefix() => !IsOpen && Time.frameCount - ClosedFrame > 1;
        }

        private struct Hash
        {
            public long h;
        }
    }
}
