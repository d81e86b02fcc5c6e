/*
 * Covers the entity layer: registering class-id ranges, configs and constructors with the shared
 * EntityManager, creating entities with owners, evolving and dropping them, and filling their
 * fields from EntityInit and FieldUpdate messages. TestHero maps every field kind through
 * UpdatableField attributes, two of them nested under "st", so each conversion can be checked.
 * Register runs only once per process because the manager is shared; the tests use distinct rids
 * and drop what they create.
 */
using System;
using System.Collections.Generic;
using Bloom.QuavoTra.Common;
using Bloom.QuavoTra.Gameplay;
using Xunit;

namespace Bloom.QuavoTra.Tests
{
    public struct HeroConfig : IEntityConfig
    {
        public int ClassID { get; set; }
        /// <summary>
        /// Set per config, so an entity's Title shows which config it was built from.
        /// </summary>
        public string Title;
    }

    public class TestHero : EntityObject<HeroConfig>, IUpdatableObject
    {
        [UpdatableField("s")] public string S;
        [UpdatableField("i16")] public short I16;
        [UpdatableField("i32")] public int I32;
        [UpdatableField("i64")] public long I64;
        [UpdatableField("ch")] public char Ch;
        [UpdatableField("by")] public byte By;
        [UpdatableField("d")] public double D;
        [UpdatableField("f")] public float F;
        [UpdatableField("b")] public bool B;
        /// <summary>
        /// A two-part name places atk under the st object of a message; Def is a property, so both
        /// fields and properties get set.
        /// </summary>
        [UpdatableField("st", "atk")] public int Atk;
        [UpdatableField("st", "def")] public int Def { get; set; }
        /// <summary>
        /// Counts FinishInit calls; the init test expects exactly one.
        /// </summary>
        public int Inits;

        public TestHero(int classID, string rid) : base(classID, rid) { }
        public void FinishInit() => Inits++;
        public string Title => Config.Title;
        public List<EntityObject> Children => children;

        static bool registered;

        /// <summary>Types et_hero (7000-7099, config 7001 given before the type) and et_pet (7100-7199).</summary>
        public static void Register()
        {
            // The guard keeps several tests from registering the same types twice. Config 7001 is
            // given before its type range exists and 7101 after, and both must still resolve.
            if (registered) return;
            registered = true;
            var em = EntityManager.Instance;
            em.ConfigEntity(new HeroConfig { ClassID = 7001, Title = "early" }, "et_early");
            em.ConfigEntityType("et_hero", 7000, 7099);
            em.ConfigEntityType("et_pet", 7100, 7199);
            em.ConfigEntity(new HeroConfig { ClassID = 7101, Title = "late" }, "et_late");
            em.RegisterClassType("et_hero", (id, rid) => new TestHero(id, rid));
            em.RegisterClassType("et_pet", (id, rid) => new TestHero(id, rid));
            UpdatableHelper.RegisterUpdatableObject<TestHero>();
        }
    }

    public class EntityTests
    {
        static EntityManager Em => EntityManager.Instance;

        [Fact]
        public void TypesConfigsCreationOwnersEvolveAndDrop()
        {
            TestHero.Register();
            // 7500 lies in no registered range, so its class type is null.
            Assert.Equal(("et_hero", "et_pet", null), (Em.GetClassType(7001), Em.GetClassType(7101), Em.GetClassType(7500)));
            var owner = (TestHero)Em.CreateEntity(7001, "et_o");
            // Creating by config name with an owner rid links both ways: Owner points at the
            // owner, whose children include the pet.
            var pet = (TestHero)Em.CreateEntity("et_late", "et_p", "et_o");
            Assert.Equal(("early", "late", 7101), (owner.Title, pet.Title, pet.ClassID));
            Assert.Same(owner, pet.Owner);
            Assert.Contains(pet, owner.Children);
            Assert.Same(pet, Em.GetObjectByRID("et_p"));

            pet.I32 = 9;
            // Evolve moves the entity to a new class id and rid: the old rid stops resolving and
            // fields are reset, so I32 goes from 9 back to 0.
            pet.Evolve(7102, "et_p2");
            Assert.Null(Em.GetObjectByRID("et_p"));
            Assert.Same(pet, Em.GetObjectByRID("et_p2"));
            Assert.Equal((7102, 0), (pet.ClassID, pet.I32));

            // Dropping removes the rid mapping and takes the pet out of its owner's children.
            Em.Drop("et_p2");
            Assert.Null(Em.GetObjectByRID("et_p2"));
            Assert.DoesNotContain(pet, owner.Children);
            Em.Drop("et_o");
        }

        [Fact]
        public void EntityInitAndFieldUpdateSetFieldsAndFireListeners()
        {
            TestHero.Register();
            int fired = 0;
            Action<TestHero> created = h => h.OnFieldUpdate("st", () => fired++);
            // Each new entity gets a listener on st, which counts the init message's st object
            // once and each later change to st.
            Em.OnEntityCreated(created);
            Em.CreateEntity(7001, "et_owner");
            // The message is rid, class id, then a field object: owner_rid sets Owner, ch 65
            // becomes 'A', and the st object fills Atk and Def.
            EntityInit.Process(Peer.Msg("[\"et_e\",7002,{\"owner_rid\":\"et_owner\",\"s\":\"x\",\"i16\":1,\"i32\":2,\"i64\":3,\"ch\":65,\"by\":7,\"d\":1.5,\"f\":2.5,\"b\":true,\"st\":{\"atk\":4,\"def\":5}}]"));
            Em.RemoveEntityCreate(created);
            var e = (TestHero)Em.GetObjectByRID("et_e");
            Assert.Equal(("x", (short)1, 2, 3L, 'A', (byte)7, 1.5, 2.5f, true), (e.S, e.I16, e.I32, e.I64, e.Ch, e.By, e.D, e.F, e.B));
            Assert.Equal((4, 5, 1, 2), (e.Atk, e.Def, e.Inits, fired));
            Assert.Equal("et_owner", e.Owner.RID);

            FieldUpdate.Process(Peer.Msg("[\"et_e\",null,\"i32\",9]"));
            // An update gives rid, an optional group, a field and a value: no group with i32 sets
            // I32 to 9, group st with atk sets Atk to 8, and each st change raises fired.
            FieldUpdate.Process(Peer.Msg("[\"et_e\",\"st\",\"atk\",8]"));
            Assert.Equal((9, 8, 3), (e.I32, e.Atk, fired));
            // Replacing st with an object that lacks atk resets Atk to 0 while setting Def to 6.
            FieldUpdate.Process(Peer.Msg("[\"et_e\",null,\"st\",{\"def\":6}]"));
            Assert.Equal((0, 6, 4), (e.Atk, e.Def, fired));

            // ClearField resets every updatable field to its default.
            e.ClearField();
            Assert.Equal((null, (short)0, 0, 0L, '\0', (byte)0, 0d, 0f, false, 0, 0), (e.S, e.I16, e.I32, e.I64, e.Ch, e.By, e.D, e.F, e.B, e.Atk, e.Def));
            Em.Drop("et_e");
            Em.Drop("et_owner");
        }
    
        sealed class Lines : List<string>, ILogOutput
        {
            public bool On = true;
            /// <summary>
            /// Messages are kept only while On is true, so output after Process cannot change the
            /// list while it is checked.
            /// </summary>
            public void Write(LogLevel level, string category, string message) { if (On) Add(message); }
        }

        [Fact]
        public void FieldUpdateForAnUnknownEntityLogsItsRid()
        {
            var lines = new Lines();
            // Raising this category to Debug lets its lower-level messages, such as the
            // unknown-rid line, reach the output.
            Log.SetCategoryLevel("EntityInit", LogLevel.Debug);
            Log.AddOutput(lines);
            FieldUpdate.Process(Peer.Msg("[\"et_none\",null,\"i32\",1]"));
            lines.On = false;
            Assert.Contains(lines, l => l.Contains("et_none"));
        }
    }
}
