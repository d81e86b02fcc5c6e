using System;
using System.Collections;
using System.Reflection;
using System.Threading.Tasks;
using Bloom.QuavoTra.Unity.UI.Extension;
using UnityEngine;
using UnityEngine.StandIn;

namespace Tests.UI
{
    /// <summary>
    /// Base of the UI tests: the stand-in scene is reset before and after each test, and UIManager's
    /// page lists too (the singleton survives Reset(true) with the pages of the last test).
    /// </summary>
    public abstract class StandInTest : IDisposable
    {
        protected StandInTest() => Clean();

        public virtual void Dispose() => Clean();

        static void Clean()
        {
            Player.Reset(true);
            // Installs the stand-in's main-thread context on this test's thread.
            Player.BeginScene();
            Player.EndScene();
            foreach (var f in typeof(UIManager).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                (f.GetValue(UIManager.Instance) as IDictionary)?.Clear();
            foreach (var f in typeof(UIManager).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                (f.GetValue(UIManager.Instance) as IList)?.Clear();
        }

        /// <summary>Sets a serialized field, private ones too, as a scene file would.</summary>
        protected static void Set(object target, string field, object value) => Tests.Binding.BindingTest.SetField(target, field, value);

        protected static GameObject Make(string name, Transform parent = null, params Type[] components)
        {
            var go = new GameObject(name, components);
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        protected static T Run<T>(Task<T> task, int maxFrames = 30)
        {
            for (int i = 0; i < maxFrames && !task.IsCompleted; i++) Player.Frame();
            Assert.True(task.IsCompleted, "task still running");
            return task.Result;
        }

        protected static void Run(Task task) => Run(task.ContinueWith(t => { t.GetAwaiter().GetResult(); return 0; }, TaskContinuationOptions.ExecuteSynchronously));

        private static class Assert
        {
            public static void True(bool value, string message) => Xunit.Assert.True(value, message);
        }
    }
}
