/*
 * Covers UIManager's page flow. Page templates registered in the catalog open under the first
 * Canvas, follow their overlay modes, hand panel focus around, follow renames sent as server
 * messages, and drive OpenPanel toggles, SetContextAnchor and UIEventAction. Page builds an
 * inactive template with panels and registers it under the page and ui labels. Opened and
 * FindOpenTop read what the canvas holds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Bloom.QuavoTra.Gameplay;
using Bloom.QuavoTra.Unity;
using Bloom.QuavoTra.Unity.DataBinding;
using Bloom.QuavoTra.Unity.UI.Extension;
using MessagePack;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Catalog = UnityEngine.AddressableAssets.Addressables;

namespace Tests.UI
{
    public class PageTests : StandInTest
    {
        /// <summary>
        /// Focus changes in the order they happen, as the panel name followed by True or False.
        /// </summary>
        readonly List<string> focus = new List<string>();

        // An inactive template, as a prefab asset: a page with the given panels (inactive children).
        GameObject Page(string name, UIPage.OverlayMode overlay, params string[] panels)
        {
            var go = Make(name);
            go.SetActive(false);
            var page = go.AddComponent<UIPage>();
            page.Overlay = overlay;
            page.Panels = new UIPanel[panels.Length];
            for (int i = 0; i < panels.Length; i++)
            {
                var p = Make(panels[i], go.transform);
                p.SetActive(false);
                page.Panels[i] = p.AddComponent<UIPanel>();
                // A panel whose name starts with Full is a full panel, which the focus test
                // expects to hide the others while open and give focus back when closed.
                page.Panels[i].IsFullPanel = panels[i].StartsWith("Full");
                page.Panels[i].onFocusChange = new UnityEvent<bool>();
            }
            // Registered under both page and ui; d below has only ui and no UIPage.
            Catalog.Catalog.Add(name, go, "page", "ui");
            return go;
        }

        static GameObject Opened(GameObject canvas, string name)
        {
            foreach (Transform child in canvas.transform)
                if (child.name == name) return child.gameObject;
            return null;
        }

        /// <summary>
        /// Finds a panel by name in Panels; an unknown name gives index -1, and indexing with it
        /// throws.
        /// </summary>
        static UIPanel Panel(GameObject page, string name) => page.GetComponent<UIPage>().Panels[System.Array.FindIndex(page.GetComponent<UIPage>().Panels, p => p.name == name)];

        [Fact]
        public void PagesOpenFromTheCatalogOnceACanvasExistsAndFollowTheirOverlay()
        {
            Page("a", UIPage.OverlayMode.Stack);
            Page("b", UIPage.OverlayMode.Destroy);
            Page("c", UIPage.OverlayMode.None);
            Catalog.Catalog.Add("d", Make("d"), "ui");
            // No Canvas exists yet, so the open waits; after 5 frames it is still pending.
            var open = UIManager.Instance.Open("a");
            // Opened twice while loading, e.g. a double click: one instance.
            var again = UIManager.Instance.Open("a");
            Player.Frames(5);
            Assert.False(open.IsCompleted);
            var canvas = Make("Canvas", null, typeof(RectTransform), typeof(Canvas));
            Run(open);
            Run(again);
            // Both opens resolve to one instance.
            Assert.Equal(1, canvas.transform.childCount);
            var a = Opened(canvas, "a");
            Assert.True(a.activeSelf);
            Run(UIManager.Instance.Open("b"));
            // Opening b hides a, and opening c removes b after a frame. Reopening a reactivates
            // the same instance on top while c stays active.
            Assert.False(a.activeSelf);
            Run(UIManager.Instance.Open("c"));
            Player.Frame();
            Assert.Null(Opened(canvas, "b"));
            Run(UIManager.Instance.Open("a"));
            Assert.True(Opened(canvas, "c").activeSelf);
            Assert.True(a.activeSelf);
            Assert.Equal(a.transform, canvas.transform.GetChild(canvas.transform.childCount - 1));
            // Reads the private openPages list, which ends up holding only a.
            var openPages = typeof(UIManager).GetField("openPages", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(UIManager.Instance);
            Assert.Equal(new[] { a.GetComponent<UIPage>() }, (List<UIPage>)openPages);
            Run(UIManager.Instance.Open("d"));
            // d is registered only under ui, and no instance of it appears under the canvas.
            Assert.Null(Opened(canvas, "d"));
        }

        [Fact]
        public void PanelsTakeFocusAndAClosedFullPanelGivesItBack()
        {
            Page("p", UIPage.OverlayMode.Stack, "Main", "Full", "Pop");
            var canvas = Make("Canvas", null, typeof(RectTransform), typeof(Canvas));
            var anchor = new object();
            // Opening with a panel name and an anchor object shows that panel with the anchor as
            // its content.
            Run(UIManager.Instance.Open("p", "Main", anchor));
            var page = Opened(canvas, "p");
            var main = Panel(page, "Main");
            var full = Panel(page, "Full");
            object content = null;
            main.onChange = new UnityEvent<object, UIContentAnchor>();
            main.onChange.AddListener((c, _) => content = c);
            main.onFocusChange.AddListener(f => focus.Add("main " + f));
            full.onFocusChange.AddListener(f => focus.Add("full " + f));
            Assert.Same(anchor, main.CurrentContent);
            Assert.True(main.gameObject.activeSelf);

            Run(UIManager.Instance.Open("p", "Full"));
            Assert.False(main.gameObject.activeSelf);
            Assert.Same(full, page.GetComponent<UIPage>().focusPanel);

            // Deactivating the full panel hands focus back to Main, shows it again and replays its
            // content through onChange.
            full.gameObject.SetActive(false);
            Assert.Same(main, page.GetComponent<UIPage>().focusPanel);
            Assert.True(main.gameObject.activeSelf);
            Assert.Same(anchor, content);
            Assert.Equal(new[] { "main False", "full True", "full False", "main True" }, focus);

            // The panel given back is closed, then a panel above it: it stays closed.
            main.gameObject.SetActive(false);
            Run(UIManager.Instance.Open("p", "Pop"));
            // Closing Pop must not bring back Main, which was closed before it.
            Panel(page, "Pop").gameObject.SetActive(false);
            Assert.False(main.gameObject.activeSelf);
        }

        [Fact]
        public void ServerMessagesRenameAndOpenPages()
        {
            UIManager.Instance.Init();
            Page("shop", UIPage.OverlayMode.Destroy);
            Page("shop_v2", UIPage.OverlayMode.Destroy);
            var canvas = Make("Canvas", null, typeof(RectTransform), typeof(Canvas));
            // shop is mapped to the shop_v2 template, so open_page for shop instantiates shop_v2
            // and nothing named shop.
            OnlineServer.Game.ProcessMessage("set_page_name", MessagePackSerializer.Serialize(new SetPageName { PageName = "shop", RawPageName = "shop_v2" }));
            OnlineServer.Game.ProcessMessage("open_page", MessagePackSerializer.Serialize(new OpenPage { PageName = "shop" }));
            Player.Frames(10);
            Assert.True(Opened(canvas, "shop_v2").activeSelf);
            Assert.Null(Opened(canvas, "shop"));
            // A SetPageName with no RawPageName is sent; after one frame shop_v2 is gone.
            OnlineServer.Game.ProcessMessage("set_page_name", MessagePackSerializer.Serialize(new SetPageName { PageName = "shop" }));
            Player.Frame();
            Assert.Null(Opened(canvas, "shop_v2"));
        }

        public override void Dispose()
        {
            // Init also gave the shared OnlineServer.Game 002's sync_time handler, which would
            // start a per-frame time handler in the network tests: it is taken off again.
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // Reads the private handler map by reflection. Delegate.Remove finds the handler
            // because a delegate for the same target and method compares equal.
            var handles = (Dictionary<string, Action<Memory<byte>>>)typeof(OnlineServer).GetField("messageHandles", flags).GetValue(OnlineServer.Game);
            var handler = typeof(OnlineServer).GetMethod("DeserializeHandle", flags).MakeGenericMethod(typeof(Bloom.QuavoTra.Unity.SyncServerTime));
            if (handles.TryGetValue("sync_time", out var handle))
                handles["sync_time"] = (Action<Memory<byte>>)Delegate.Remove(handle, Delegate.CreateDelegate(typeof(Action<Memory<byte>>), OnlineServer.Game, handler));
            base.Dispose();
        }

        // D13: OpenPanel registers its hook under the page name it opens, so it must hear that name
        // while SetPageName maps it to another template.
        [Fact]
        public void OpenPanelTogglesFollowARenamedPage()
        {
            Page("shop", UIPage.OverlayMode.Destroy);
            Page("shop_v2", UIPage.OverlayMode.Destroy);
            Page("bag", UIPage.OverlayMode.Destroy);
            Make("Canvas", null, typeof(RectTransform), typeof(Canvas));
            Player.BeginScene();
            var go = Make("ShopToggle", null, typeof(Toggle));
            var open = go.AddComponent<OpenPanel>();
            open.PageName = "shop";
            open.PanelName = "";
            // BindToggleValue ties the toggle to whether the page is open.
            open.BindToggleValue = true;
            Player.EndScene();
            UIManager.Instance.SetPageName("shop", "shop_v2");
            var toggle = go.GetComponent<Toggle>();
            Run(UIManager.Instance.Open("shop"));
            // Opening shop, which maps to shop_v2, turns the toggle on; opening bag over it turns
            // it off.
            Assert.True(toggle.isOn);
            Run(UIManager.Instance.Open("bag"));
            Assert.False(toggle.isOn);
            // Turning the toggle on opens shop again, and it lands on top as shop_v2.
            toggle.isOn = true;
            Player.Frames(10);
            Assert.True(toggle.isOn);
            Assert.Equal("shop_v2", FindOpenTop());
        }

        static string FindOpenTop()
        {
            // The last child of the first Canvas found is the most recently opened page.
            var canvas = UnityEngine.Object.FindObjectOfType<Canvas>().transform;
            return canvas.GetChild(canvas.childCount - 1).name;
        }

        [Fact]
        public void SetContextAnchorPutsItsContextOnTheTargetAnchor()
        {
            var target = Make("Target").AddComponent<UIContentAnchor>();
            target.onChange = new UnityEvent<object, UIContentAnchor>();
            var seen = new List<object>();
            target.onChange.AddListener((c, a) => seen.Add(c));
            var context = Make("Row").AddComponent<BindingContext>();
            var button = Make("Button", context.transform, typeof(Button));
            var set = button.AddComponent<SetContextAnchor>();
            set.Target = target;
            set.AnchorData.UIContext = context;
            var toggle = Make("Toggle", context.transform, typeof(Toggle));
            var clear = toggle.AddComponent<SetContextAnchor>();
            clear.Target = target;
            clear.AnchorData.UIContext = context;

            button.GetComponent<Button>().onClick.Invoke();
            Assert.Same(context, target.CurrentContent);
            // Reactivating the target raises onChange again with the same content. Toggling on
            // sets the context again and toggling off clears it, which accounts for the four
            // entries.
            target.gameObject.SetActive(false);
            target.gameObject.SetActive(true);
            toggle.GetComponent<Toggle>().isOn = true;
            toggle.GetComponent<Toggle>().isOn = false;
            Assert.Null(target.CurrentContent);
            Assert.Equal(new object[] { context, context, context, null }, seen);
        }

        /// <summary>
        /// Counts DoAction calls.
        /// </summary>
        class Counter : MonoBehaviour { public int Count; public void Add() => Count++; }

        [Fact]
        public void UIEventActionFiresOnItsSelectedEvents()
        {
            Player.BeginScene();
            var panel = Make("Panel").AddComponent<UIPanel>();
            panel.onFocusChange = new UnityEvent<bool>();
            var go = Make("Button", panel.transform, typeof(Button));
            var counter = go.AddComponent<Counter>();
            var action = go.AddComponent<UIEventAction>();
            action.RunOn = EventOperation.RunEvent.OnEnable | EventOperation.RunEvent.OnClick | EventOperation.RunEvent.OnPanelActive;
            action.DoAction = new UnityEvent();
            action.DoAction.AddListener(counter.Add);
            Player.EndScene();
            // OnEnable fires once when the scene ends.
            Assert.Equal(1, counter.Count);
            go.GetComponent<Button>().onClick.Invoke();
            Assert.Equal(2, counter.Count);
            panel.GetFocus();
            // GetFocus fires OnPanelActive once; LostFocus adds nothing.
            panel.LostFocus();
            Assert.Equal(3, counter.Count);
            // Destroyed while its panel lives on: the panel calls it no more.
            UnityEngine.Object.Destroy(action);
            // The destroy takes effect after a frame, and the panel's later focus no longer
            // reaches the action.
            Player.Frame();
            panel.GetFocus();
            Assert.Equal(3, counter.Count);
        }
    }
}
