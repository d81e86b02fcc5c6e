using System.Collections.Generic;
using Bloom.QuavoTra.Unity;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Catalog = UnityEngine.AddressableAssets.Addressables;

namespace Tests.UI
{
    public class AssetTests : StandInTest
    {
        [Fact]
        public void AddressablesHelperLoadsInstantiatesAndReleases()
        {
            var hero = Make("Hero");
            hero.SetActive(false);
            var sword = new Sprite { name = "sword" };
            var shield = new Sprite { name = "shield" };
            Catalog.Catalog.Add("hero", hero, "unit");
            Catalog.Catalog.Add("sword", sword, "icons");
            Catalog.Catalog.Add("shield", shield, "icons");
            var parent = Make("Parent");

            var instance = Run(Addressables.InstantiateAsync("hero", parent.transform));
            Assert.Same(parent.transform, instance.transform.parent);
            // Asking for a label the asset lacks gives null: hero is registered under unit, not
            // page.
            Assert.Null(Run(Addressables.InstantiateAsync("hero", parent.transform, false, "page")));
            Assert.NotNull(Run(Addressables.InstantiateAsync("hero", parent.transform, false, "unit")));
            Assert.Same(sword, Run(Addressables.LoadAssetAsync<Sprite>("sword")));
            // A Sprite load of a GameObject key gives null rather than an object of the wrong
            // type.
            Assert.Null(Run(Addressables.LoadAssetAsync<Sprite>("hero")));
            Assert.Equal(2, Run(Addressables.LoadAssetsAsync<Sprite>("icons")).Count);
            // The missing key is skipped, leaving only shield.
            var some = Run(Addressables.LoadAssetsAsync<Sprite>(new List<object> { "shield", "missing" }));
            Assert.Equal(new[] { shield }, some);
            // Two holds on shield: the icons label load above and this list load.
            Assert.Equal(2, Catalog.Catalog.LoadCount(shield));
            Addressables.Release(some);
            Assert.Equal(1, Catalog.Catalog.LoadCount(shield));

            // parent was made directly, not instantiated, so releasing it is refused.
            Assert.False(Addressables.ReleaseInstance(parent));
            Assert.True(Addressables.ReleaseInstance(instance));
            // Destruction takes effect on the next frame, after which the Unity null check holds.
            Player.Frame();
            Assert.True(instance == null);
        }

        [Fact]
        public void ContentCheckDownloadsTheUpdatedCatalogsKeys()
        {
            // Registers a 1024-byte catalog update covering hero and sword.
            Catalog.Catalog.AddCatalogUpdate("remote", 1024, "hero", "sword");
            var manager = AddressablesAssetManager.Instance;
            manager.StartCheckContentUpdate();
            Assert.True(manager.IsUpdating);
            Player.Frames(10);
            Assert.False(manager.IsUpdating);
            var size = Catalog.GetDownloadSizeAsync(new[] { "hero", "sword" });
            Player.Frame();
            // After the check has finished, both keys are already downloaded, so nothing is left
            // to fetch.
            Assert.Equal(0, size.Result);
        }

        [Fact]
        public void PreloadSpritesHoldsItsSpritesWhileEnabled()
        {
            var sword = new Sprite();
            Catalog.Catalog.Add("sword", sword);
            var go = Make("Preload");
            go.SetActive(false);
            go.AddComponent<PreloadSprites>().AssetNames = new[] { "sword", "missing" };
            go.SetActive(true);
            Player.Frames(5);
            // The missing name is skipped, so sword is the only load held.
            Assert.Equal(1, Catalog.Catalog.LoadCount(sword));
            go.SetActive(false);
            Assert.Equal(0, Catalog.Catalog.LoadCount(sword));
            // Deactivated while loading: released when the load ends, and the list released before
            // is not released again (another holder keeps its load).
            Run(Addressables.LoadAssetAsync<Sprite>("sword"));
            go.SetActive(true);
            go.SetActive(false);
            Player.Frames(5);
            // The one remaining load is the test's own; the preload's late load is released when
            // it ends, and its earlier release is not repeated.
            Assert.Equal(1, Catalog.Catalog.LoadCount(sword));
        }
    }
}
