// Stand-in for DOTween's DG.Tweening, written from this project's callers: 003 registers these type
// names for Lua (XLua_Gen_Initer_Register__.cs) and imports their namespaces; no member is called.
namespace DG.Tweening
{
    public enum AutoPlay { }
    public enum AxisConstraint { }
    public enum Ease { }
    public enum LogBehaviour { }
    public enum LoopType { }
    public enum PathMode { }
    public enum PathType { }
    public enum RotateMode { }
    public enum ScrambleMode { }
    public enum TweenType { }
    public enum UpdateType { }

    public class DOTween { }
    public class DOVirtual { }
    public class EaseFactory { }
    public class Tween { }
    public class Tweener { }
    public class Sequence { }
    public class TweenParams { }
    public static class TweenExtensions { }
    public static class TweenSettingsExtensions { }
    public static class ShortcutExtensions { }
    public static class DOTweenProShortcuts { }
}

namespace DG.Tweening.Core
{
    public class ABSSequentiable { }
    public class TweenerCore<T1, T2, TPlugOptions> { }
}

namespace DG.Tweening.Plugins.Options
{
    public struct VectorOptions { }
}
