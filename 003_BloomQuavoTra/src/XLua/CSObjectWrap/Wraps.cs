// The generated wraps that XLua_Gen_Initer_Register__ names. Under the xLua replacement (stubs/XLua)
// each type is bound to Lua by reflection the first time a script touches it, so a wrap's
// __Register adds nothing to that binding.
using System;
using Bloom.QuavoTra.Common;

namespace XLua.CSObjectWrap
{
    /// <summary>
    /// XLua_Gen_Initer_Register__ refers to every class below by name, so a class can be renamed or
    /// dropped only together with its entry there. None of them reads the argument passed to
    /// __Register.
    /// </summary>
    public class BloomQuavoTraCommonGameObjectLuaExtWrap { public static void __Register(IntPtr L) { } }
    public class BloomQuavoTraUnityGameObjectExtWrap { public static void __Register(IntPtr L) { } }
    public class BloomQuavoTraUnityLuaBehaviourWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningAutoPlayWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningAxisConstraintWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningCoreABSSequentiableWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningCoreTweenerCore_3_UnityEngineVector3UnityEngineVector3DGTweeningPluginsOptionsVectorOptions_Wrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningDOTweenProShortcutsWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningDOTweenWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningDOVirtualWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningEaseFactoryWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningEaseWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningLogBehaviourWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningLoopTypeWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningPathModeWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningPathTypeWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningRotateModeWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningScrambleModeWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningSequenceWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningShortcutExtensionsWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningTweenExtensionsWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningTweenParamsWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningTweenSettingsExtensionsWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningTweenTypeWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningTweenWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningTweenerWrap { public static void __Register(IntPtr L) { } }
    public class DGTweeningUpdateTypeWrap { public static void __Register(IntPtr L) { } }
    public class SystemCollectionsGenericList_1_SystemInt32_Wrap { public static void __Register(IntPtr L) { } }
    public class SystemObjectWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineAnimationClipWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineAnimationCurveWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineAnimatorStateInfoWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineAnimatorWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineBehaviourWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineBoundsWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineColorWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineComponentWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineDebugWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineGameObjectWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineKeyframeWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineMathfWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineMonoBehaviourWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineObjectWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineParticleSystemWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineQuaternionWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineRay2DWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineRayWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineRendererWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineResourcesWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineSkinnedMeshRendererWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineTextAssetWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineTimeWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineTransformWrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineVector2Wrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineVector3Wrap { public static void __Register(IntPtr L) { } }
    public class UnityEngineVector4Wrap { public static void __Register(IntPtr L) { } }

    /// <summary>
    /// Lets a Lua table with Begin, PreFilter, Filter, End and Compare serve as a DBase list factory.
    /// </summary>
    public class BloomQuavoTraCommonDBaseIListFactoryBridge : LuaBase, DBase.IListFactory
    {
        /// <summary>
        /// Hands the table reference and its LuaEnv to LuaBase, and every method below reads the
        /// luaTable it inherits from there.
        /// </summary>
        public BloomQuavoTraCommonDBaseIListFactoryBridge(int reference, LuaEnv luaenv) : base(reference, luaenv) { }

        /// <summary>
        /// Builds the bridge exactly as the constructor does and returns it typed as LuaBase.
        /// </summary>
        public static LuaBase __Create(int reference, LuaEnv luaenv) => new BloomQuavoTraCommonDBaseIListFactoryBridge(reference, luaenv);

        /// <summary>
        /// Every method looks its function up in the table on each call, so a function replaced in
        /// Lua after the bridge is made is used from the next call on. luaTable is passed first, so
        /// a Lua function defined with colon syntax gets the table as self. The ?. lets a table
        /// leave out Begin (and End below): when Get gives null, the call is skipped.
        /// </summary>
        public void Begin() => luaTable.Get<Action<LuaTable>>("Begin")?.Invoke(luaTable);
        /// <summary>
        /// PreFilter, Filter and Compare have no ?. guard, so the table must define them; if Get
        /// gives null for one, calling it throws instead of falling back to a default.
        /// </summary>
        public bool PreFilter(string key) => luaTable.Get<Func<LuaTable, string, bool>>("PreFilter")(luaTable, key);
        public bool Filter(string key) => luaTable.Get<Func<LuaTable, string, bool>>("Filter")(luaTable, key);
        public void End() => luaTable.Get<Action<LuaTable>>("End")?.Invoke(luaTable);
        /// <summary>
        /// The Lua function receives the table, then x and y, and its result is returned unchanged
        /// as the order of x against y.
        /// </summary>
        public int Compare(string x, string y) => luaTable.Get<Func<LuaTable, string, string, int>>("Compare")(luaTable, x, y);
    }
}
