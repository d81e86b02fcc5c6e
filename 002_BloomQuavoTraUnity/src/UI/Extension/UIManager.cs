/*
 * Opens UI pages by name and tracks the stack of open pages. Open first applies any name override
 * set by SetPageName. It instantiates the page through Addressables under a Canvas, once per name,
 * sharing a load that is still running. The previous top page then reacts according to its
 * OverlayMode before the new page goes to index 0 of openPages and the end of the sibling order.
 * OpenPanel hooks fire with true for the panel that opens and false for the page it covers.
 * Disabled panels report back so the top page can move focus.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Bloom.QuavoTra.Common;

using MessagePack;

using UnityEngine;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.UI;

using Object = UnityEngine.Object;

namespace Bloom.QuavoTra.Unity.UI.Extension
{
    public class UIManager : SingletonComponent<UIManager>
    {
        /// <summary>
        /// The collections are made in the constructor so they exist before any Unity message
        /// reaches the component.
        /// </summary>
        public UIManager()
        {
            allPages = new Dictionary<string, UIPage>();
            overridePageNames = new Dictionary<string, string>();
            openPages = new List<UIPage>();
            openActions = new Dictionary<string, Dictionary<string, List<IOpenAction>>>();
            loadingPages = new Dictionary<string, Task<GameObject>>();
        }

        protected void Awake()
        {
        }

        /// <summary>
        /// Lazily caches the transform of a Canvas found in the scene. It stays null until one
        /// exists, and Open waits for it; a destroyed Canvas compares null and triggers a new
        /// search.
        /// </summary>
        private Transform UIRoot
        {
            get
            {
                if (_uiRoot == null)
                {
                    var canvas = FindObjectOfType<Canvas>();
                    if (canvas)
                    {
                        _uiRoot = canvas.transform;
                    }
                }

                return _uiRoot;
            }
        }

        public void Init()
        {
            Bloom.QuavoTra.Gameplay.OnlineServer.Game.RegisterMessageType<SyncServerTime>();

            Bloom.QuavoTra.Gameplay.OnlineServer.Game.RegisterMessageType<OpenPage>();
            Bloom.QuavoTra.Gameplay.OnlineServer.Game.RegisterMessageType<SetPageName>();
        }

        /// <summary>
        /// Maps a requested page name to another page. Any instance of the page mapped so far is
        /// destroyed at once, skipping its OverlayMode. A null rawPageName, or one equal to
        /// pageName, removes the mapping. Example: SetPageName("Shop", "ShopEvent") makes
        /// Open("Shop") open ShopEvent; SetPageName("Shop") then destroys ShopEvent and restores
        /// the plain name.
        /// </summary>
        public void SetPageName(string pageName, string rawPageName = null)
        {
            if (overridePageNames.ContainsKey(pageName))
            {
                var openingPage = overridePageNames[pageName];
                // 关闭所有该页面
                if (allPages.TryGetValue(openingPage, out var page))
                {
                    openPages.Remove(page);
                    allPages.Remove(openingPage);
                    Destroy(page.gameObject);
                }
            }

            if (pageName == rawPageName || rawPageName == null)
            {
                overridePageNames.Remove(pageName);
            }
            else
            {
                overridePageNames[pageName] = rawPageName;
            }
        }

        public async Task Open(string pageName, string panelName = null, object anchor = null)
        {
            if (overridePageNames.ContainsKey(pageName))
            {
                pageName = overridePageNames[pageName];
            }

            if (!allPages.TryGetValue(pageName, out var page))
            {
                // Task.Yield gives control back until a Canvas exists to parent the page under.
                while (UIRoot == null)
                {
                    await Task.Yield();
                }

                // An Open of a page that is still loading waits for the same instance.
                if (!loadingPages.TryGetValue(pageName, out var loading))
                {
                    loading = Addressables.InstantiateAsync(pageName, UIRoot, false, new[] { "page", "ui" });
                    loadingPages.Add(pageName, loading);
                }
                var instance = await loading;
                // Every waiter calls Remove; after the first, the key is gone and
                // Dictionary.Remove just returns false. After a failed load the next Open tries
                // again.
                loadingPages.Remove(pageName);
                if (instance == null)
                {
                    Log.Error($"加载 page {pageName} 失败 ！");
                    return;
                }

                instance.name = pageName;
                page = instance.GetComponent<UIPage>();
                // The instance is renamed to pageName so that UIPage.Name matches the key.
                // HandleOpenedPage removes cached pages by that name.
                allPages[pageName] = page;
            }

            // The previous top page has to be handled before the new page goes to index 0, because
            // HandleOpenedPage reads and removes openPages[0].
            HandleOpenedPage(page);

            // A page hidden under another comes back to the top, listed once.
            openPages.Remove(page);
            openPages.Insert(0, page);
            // In Unity UI later siblings draw over earlier ones, so the page is shown on top.
            page.transform.SetAsLastSibling();

            // PrepareOpen picks the focus panel before activation, activation runs the page's
            // OnEnable, and Open then gives that panel focus.
            page.PrepareOpen(panelName, anchor);
            page.gameObject.SetActive(true);
            page.Open(panelName);

            // pageName may be the overridden name here; TryFireOpen maps it back to the name the
            // hooks were registered under.
            TryFireOpen(pageName, panelName, true);
        }

        /// <summary>
        /// Acts only when the disabled panel is the focus panel of the active top page. A panel
        /// UIPage hides while switching focus is no longer its focus panel, and panels disabled
        /// with an inactive page are ignored too.
        /// </summary>
        public void ProcessPanelDisabled(UIPanel panel)
        {
            if (openPages.Count <= 0)
            {
                return;
            }

            var page = openPages[0];
            if (page.gameObject.activeInHierarchy == false)
            {
                return;
            }

            if (page.focusPanel != panel)
            {
                return;
            }

            page.ProcessFocusPanelClosed();
        }

        /// <summary>
        /// An empty panel name registers a hook for every panel of the page. The same component
        /// registered twice fires twice.
        /// </summary>
        public void RegisterOpen(OpenPanel comp)
        {
            var pageName = comp.PageName;
            var panelName = comp.PanelName;
            if (!openActions.TryGetValue(pageName, out var panels))
            {
                panels = new Dictionary<string, List<IOpenAction>>();
                openActions.Add(pageName, panels);
            }

            if (!panels.TryGetValue(panelName, out var acts))
            {
                acts = new List<IOpenAction>();
                panels.Add(panelName, acts);
            }

            acts.Add(comp);
        }

        /// <summary>
        /// Emptied lists and page entries are left in place.
        /// </summary>
        public void UnregisterOpen(OpenPanel comp)
        {
            var pageName = comp.PageName;
            var panelName = comp.PanelName;
            if (!openActions.TryGetValue(pageName, out var panels))
            {
                return;
            }

            if (!panels.TryGetValue(panelName, out var acts))
            {
                return;
            }

            acts.Remove(comp);
        }

        /// <summary>
        /// The current top page gets its false hooks, then Overlay decides its fate. None takes it
        /// off the stack but leaves it active. Destroy takes it off and destroys it unless it is
        /// being reopened. Stack hides it and keeps it listed, or removes it when it is the page
        /// being reopened, so Open can insert it again. Any other value leaves the stack unchanged.
        /// </summary>
        private void HandleOpenedPage(UIPage newPage)
        {
            if (openPages.Count <= 0)
            {
                return;
            }

            var openedPage = openPages[0];
            var panelName = openedPage.focusPanel ? openedPage.focusPanel.Name : null;
            // Fires even when the same page is being reopened, so its hooks see false and then
            // true.
            TryFireOpen(openedPage.Name, panelName, false);
            switch (openedPage.Overlay)
            {
            default:
                return;
            case UIPage.OverlayMode.None:
                openPages.RemoveAt(0);
                break;
            case UIPage.OverlayMode.Destroy:
                openPages.RemoveAt(0);
                if (newPage != openedPage)
                {
                    // Relies on Open naming the instance after its key, because the cache is keyed
                    // by that name.
                    allPages.Remove(openedPage.name);
                    Destroy(openedPage.gameObject);
                }
                break;
            case UIPage.OverlayMode.Stack:
                if (newPage != openedPage)
                {
                    openedPage.gameObject.SetActive(false);
                }
                else
                {
                    openPages.RemoveAt(0);
                }
                break;
            }
        }

        /// <summary>
        /// Maps the real page name back to the requested name; if several names map to the same
        /// page, the last one enumerated wins. Panel-specific hooks fire first, then the page-wide
        /// ones registered under an empty panel name.
        /// </summary>
        private void TryFireOpen(string pageName, string panelName, bool value)
        {
            // Hooks are registered under the requested page name, which SetPageName may map to
            // this page.
            foreach (var pair in overridePageNames)
            {
                if (pair.Value == pageName)
                    pageName = pair.Key;
            }
            if (!openActions.TryGetValue(pageName, out var panels))
            {
                return;
            }

            // A null or empty panel name fires only the page-wide hooks.
            if (!string.IsNullOrEmpty(panelName) && panels.TryGetValue(panelName, out var acts))
            {
                foreach (var act in acts)
                {
                    act.DoAction(value);
                }
            }

            if (panels.TryGetValue(string.Empty, out acts))
            {
                foreach (var act in acts)
                {
                    act.DoAction(value);
                }
            }
        }

        private UIPageSettings PageSettings;
        /// <summary>
        /// Open pages, newest at index 0; HandleOpenedPage only looks at that entry.
        /// </summary>
        private List<UIPage> openPages;
        /// <summary>
        /// Page instances by name; they stay cached after being hidden and are removed only when
        /// destroyed.
        /// </summary>
        private Dictionary<string, UIPage> allPages;
        /// <summary>
        /// Requested page name to the page that is actually opened.
        /// </summary>
        private Dictionary<string, string> overridePageNames;
        /// <summary>
        /// Page name, then panel name (empty for any panel), to the hooks to fire.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<IOpenAction>>> openActions;
        private Transform _uiRoot;
        /// <summary>
        /// Loads still running, so a second Open for the same name awaits the same task.
        /// </summary>
        private Dictionary<string, Task<GameObject>> loadingPages;
    }
}
