// The UI part of the example scene, made in code as a scene file and its prefabs would set it: a
// page prefab in the Addressables catalog (labels "page" and "ui") that the server's open_page opens
// under the Canvas, and a TipAgent for each show_tip_code category that the server sends, whose tip
// shows the tip's "text" through a binding under the tip's own context.
using Bloom.QuavoTra.Unity;
using Bloom.QuavoTra.Unity.DataBinding;
using Bloom.QuavoTra.Unity.DataBinding.UI;
using Bloom.QuavoTra.Unity.UI.Extension;
using UnityEngine;
using UnityEngine.UI;
using Catalog = UnityEngine.AddressableAssets.Addressables;

public static partial class Scene
{
    // The animator controller of a tip leaves "Tipping" when its clip ends; this plays that exit,
    // called by the clip's animation event.
    class TipExit : MonoBehaviour
    {
        void OnTippingEnd() => GetComponent<Animator>().Play("Idle");
    }

    static partial void BuildUI(GameObject canvas)
    {
        // A prefab: inactive and outside the Canvas, so only the copy that UIManager opens shows.
        var page = new GameObject("welcome_page", typeof(RectTransform));
        page.SetActive(false);
        page.AddComponent<UIPage>().Panels = new UIPanel[0];
        var title = new GameObject("Title", typeof(RectTransform), typeof(Text));
        title.transform.SetParent(page.transform, false);
        title.GetComponent<Text>().text = "Welcome page, opened by the server";
        Catalog.Catalog.Add("welcome_page", page, "page", "ui");

        foreach (var category in new[] { "welcome", "timed" })
        {
            var agentObject = new GameObject(category + "Tips", typeof(RectTransform));
            agentObject.transform.SetParent(canvas.transform, false);
            var template = new GameObject("Tip", typeof(RectTransform));
            template.transform.SetParent(agentObject.transform, false);
            var animator = template.AddComponent<Animator>();
            animator.AddState("Idle", 0);
            var tipping = animator.AddState("Tipping", 1.5f);
            tipping.AddEvent(new AnimationEvent { time = 1.5f, functionName = "OnTippingEnd" });
            template.AddComponent<TipExit>();
            var text = new GameObject("Text", typeof(RectTransform), typeof(Text));
            text.transform.SetParent(template.transform, false);
            Serialized(text.AddComponent<StringTextBinding>(), "PathDatum",
                new DBasePathDatum { Datum = new[] { new DBasePathData { RawString = "text", Array = new[] { "text" } } } });
            var agent = agentObject.AddComponent<TipAgent>();
            agent.Category = category;
            agent.Mode = TipAgent.RunMode.Queued;
            agent.ContentTemplate = template;
        }
    }
}
