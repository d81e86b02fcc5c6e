#pragma warning disable 0414
using System;
using System.Collections.Generic;


namespace XLua.CSObjectWrap
{
    public class XLua_Gen_Initer_Register__
	{
        

        
        /// <summary>
        /// The first batch holds the core System and UnityEngine types, Unity components, math and
        /// debug helpers, the project's GameObject extension classes, DOTween enums and tween
        /// classes, and one TweenerCore instantiation.
        /// </summary>
        static void wrapInit0(LuaEnv luaenv, ObjectTranslator translator)
        {
			// Each DelayWrapLoader call maps a type to its generated __Register method, which xLua
			// runs only the first time Lua touches that type. Types that Lua never uses cost
			// nothing at startup.
			translator.DelayWrapLoader(typeof(System.Object), SystemObjectWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.Object), UnityEngineObjectWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.Vector2), UnityEngineVector2Wrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.Vector3), UnityEngineVector3Wrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.Vector4), UnityEngineVector4Wrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.Quaternion), UnityEngineQuaternionWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.Color), UnityEngineColorWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.Ray), UnityEngineRayWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.Bounds), UnityEngineBoundsWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.Ray2D), UnityEngineRay2DWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.Time), UnityEngineTimeWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.GameObject), UnityEngineGameObjectWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.Component), UnityEngineComponentWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.Behaviour), UnityEngineBehaviourWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.Transform), UnityEngineTransformWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.Resources), UnityEngineResourcesWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.TextAsset), UnityEngineTextAssetWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.Keyframe), UnityEngineKeyframeWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.Animator), UnityEngineAnimatorWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.AnimatorStateInfo), UnityEngineAnimatorStateInfoWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.AnimationCurve), UnityEngineAnimationCurveWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.AnimationClip), UnityEngineAnimationClipWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.MonoBehaviour), UnityEngineMonoBehaviourWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.ParticleSystem), UnityEngineParticleSystemWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.SkinnedMeshRenderer), UnityEngineSkinnedMeshRendererWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.Renderer), UnityEngineRendererWrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.Mathf), UnityEngineMathfWrap.__Register);
			// Generic types need one entry per closed form, and only List<int> is listed here.
			translator.DelayWrapLoader(typeof(System.Collections.Generic.List<System.Int32>), SystemCollectionsGenericList_1_SystemInt32_Wrap.__Register);
			translator.DelayWrapLoader(typeof(UnityEngine.Debug), UnityEngineDebugWrap.__Register);
			translator.DelayWrapLoader(typeof(Bloom.QuavoTra.Unity.GameObjectExt), BloomQuavoTraUnityGameObjectExtWrap.__Register);
			translator.DelayWrapLoader(typeof(Bloom.QuavoTra.Common.GameObjectLuaExt), BloomQuavoTraCommonGameObjectLuaExtWrap.__Register);
			// The DOTween enums are registered as types so that Lua can name members such as
			// Ease.Linear when configuring tweens.
			translator.DelayWrapLoader(typeof(DG.Tweening.AutoPlay), DGTweeningAutoPlayWrap.__Register);
			translator.DelayWrapLoader(typeof(DG.Tweening.AxisConstraint), DGTweeningAxisConstraintWrap.__Register);
			translator.DelayWrapLoader(typeof(DG.Tweening.Ease), DGTweeningEaseWrap.__Register);
			translator.DelayWrapLoader(typeof(DG.Tweening.LogBehaviour), DGTweeningLogBehaviourWrap.__Register);
			translator.DelayWrapLoader(typeof(DG.Tweening.LoopType), DGTweeningLoopTypeWrap.__Register);
			translator.DelayWrapLoader(typeof(DG.Tweening.PathMode), DGTweeningPathModeWrap.__Register);
			translator.DelayWrapLoader(typeof(DG.Tweening.PathType), DGTweeningPathTypeWrap.__Register);
			translator.DelayWrapLoader(typeof(DG.Tweening.RotateMode), DGTweeningRotateModeWrap.__Register);
			translator.DelayWrapLoader(typeof(DG.Tweening.ScrambleMode), DGTweeningScrambleModeWrap.__Register);
			translator.DelayWrapLoader(typeof(DG.Tweening.TweenType), DGTweeningTweenTypeWrap.__Register);
			translator.DelayWrapLoader(typeof(DG.Tweening.UpdateType), DGTweeningUpdateTypeWrap.__Register);
			translator.DelayWrapLoader(typeof(DG.Tweening.DOTween), DGTweeningDOTweenWrap.__Register);
			translator.DelayWrapLoader(typeof(DG.Tweening.DOVirtual), DGTweeningDOVirtualWrap.__Register);
			translator.DelayWrapLoader(typeof(DG.Tweening.EaseFactory), DGTweeningEaseFactoryWrap.__Register);
			translator.DelayWrapLoader(typeof(DG.Tweening.Tweener), DGTweeningTweenerWrap.__Register);
			translator.DelayWrapLoader(typeof(DG.Tweening.Tween), DGTweeningTweenWrap.__Register);
			translator.DelayWrapLoader(typeof(DG.Tweening.Sequence), DGTweeningSequenceWrap.__Register);
			translator.DelayWrapLoader(typeof(DG.Tweening.TweenParams), DGTweeningTweenParamsWrap.__Register);
			translator.DelayWrapLoader(typeof(DG.Tweening.Core.ABSSequentiable), DGTweeningCoreABSSequentiableWrap.__Register);
			// TweenerCore is registered only in its Vector3, Vector3, VectorOptions form, which
			// DOTween returns for Vector3 tweens.
			translator.DelayWrapLoader(typeof(DG.Tweening.Core.TweenerCore<UnityEngine.Vector3, UnityEngine.Vector3, DG.Tweening.Plugins.Options.VectorOptions>), DGTweeningCoreTweenerCore_3_UnityEngineVector3UnityEngineVector3DGTweeningPluginsOptionsVectorOptions_Wrap.__Register);
		}
		
		/// <summary>
		/// The second batch holds the DOTween extension-method classes and the LuaBehaviour
		/// component.
		/// </summary>
		static void wrapInit1(LuaEnv luaenv, ObjectTranslator translator)
        {
			translator.DelayWrapLoader(typeof(DG.Tweening.TweenExtensions), DGTweeningTweenExtensionsWrap.__Register);
			translator.DelayWrapLoader(typeof(DG.Tweening.TweenSettingsExtensions), DGTweeningTweenSettingsExtensionsWrap.__Register);
			translator.DelayWrapLoader(typeof(DG.Tweening.ShortcutExtensions), DGTweeningShortcutExtensionsWrap.__Register);
			translator.DelayWrapLoader(typeof(DG.Tweening.DOTweenProShortcuts), DGTweeningDOTweenProShortcutsWrap.__Register);
			// This lets the self value that each LuaBehaviour sets in its script environment be
			// used from Lua through a generated wrapper.
			translator.DelayWrapLoader(typeof(Bloom.QuavoTra.Unity.LuaBehaviour), BloomQuavoTraUnityLuaBehaviourWrap.__Register);
		}
		
		/// <summary>
		/// Runs for each LuaEnv with that environment's own translator, so these registrations
		/// belong to each environment rather than being global.
		/// </summary>
		static void Init(LuaEnv luaenv, ObjectTranslator translator)
        {
			wrapInit0(luaenv, translator);
			wrapInit1(luaenv, translator);
			
			// Lets a Lua table stand in where C# expects IListFactory; the bridge creator builds a
			// C# object that forwards interface calls to the table.
			translator.AddInterfaceBridgeCreator(typeof(Bloom.QuavoTra.Common.DBase.IListFactory), BloomQuavoTraCommonDBaseIListFactoryBridge.__Create);
			
        }
		
		/// <summary>
		/// The static constructor runs once, when the runtime first initializes this class, and
		/// only adds Init to LuaEnv's initializer list. No wrapper is loaded until an environment
		/// is created and Lua uses a type.
		/// </summary>
		static XLua_Gen_Initer_Register__()
        {
		    LuaEnv.AddIniter(Init);
		}
		
		
	}
}
