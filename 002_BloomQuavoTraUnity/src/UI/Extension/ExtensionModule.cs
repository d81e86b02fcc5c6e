/*
 * Defines two MessagePack messages, open_page and set_page_name, whose Process methods forward
 * their fields to UIManager. The first opens a page and panel with no binding context, and the
 * second maps PageName to RawPageName.
 */
using Bloom.QuavoTra.Common;
using MessagePack;
using System;

namespace Bloom.QuavoTra.Unity.UI.Extension
{
    [Gameplay.MessageName("open_page")]
    [MessagePackObject()]
    public struct OpenPage : Gameplay.IAutoProcessMessage
    {
        [Key(0)]
        public string PageName;
        [Key(1)]
        public string PanelName;

        public async void Process()
        {
            await UIManager.Instance.Open(PageName, PanelName, null);
        }
    }

    [Gameplay.MessageName("set_page_name")]
    [MessagePackObject()]
    public struct SetPageName : Gameplay.IAutoProcessMessage
    {
        [Key(0)]
        public string PageName;
        [Key(1)]
        public string RawPageName;

        public void Process()
        {
            UIManager.Instance.SetPageName(PageName, RawPageName);
        }
    }
}
