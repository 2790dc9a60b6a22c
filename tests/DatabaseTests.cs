/*
 * Exercises BaseAttributeDatabase and DeltaAttributeDatabase on records written to one base folder
 * and two delta folders, which the constructor fills before every test. The class is also its own
 * post processor provider and processor, so mPostProcessed records each database whose post
 * processing ran and lets tests count those runs. Each test loads the base through LoadBase and
 * may layer deltas with LoadDelta. It then checks lookups, reference linking, failures, cloning,
 * unloading and lazy loading against the IDs and names set up here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carbon.Core.Services;
using Xunit;

namespace Carbon.Attributes.Tests
{
    public class DatabaseTests : IDatabasePostProcessorProvider, IDatabasePostProcessor
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets fresh folders and an empty
        /// mPostProcessed.
        /// </summary>
        readonly string mBase = Records.NewFolder();
        readonly string mDelta1 = Records.NewFolder();
        readonly string mDelta2 = Records.NewFolder();
        readonly List<IAttributeDatabase> mPostProcessed = new List<IAttributeDatabase>();

        public IEnumerable<IDatabasePostProcessor> PostProcessors => new[] { this };

        public void PostProcess(IAttributeDatabase attributeDB) => mPostProcessed.Add(attributeDB);

        public DatabaseTests()
        {
            // Base set: pools 1 and 2, composite 3 pointing at both, Gun 10 pointing at BigGun 11
            // and at lazy Sleepy 20, Sleepy pointing back at Gun, Dozy 21, Hints 30 with a
            // reference to the absent Suid(99), and Broken 40, whose OnLoad fails in these tests.
            Records.Write(mBase, "PoolAttributes/Bullets.txt", Records.Make<PoolAttributes>(1, "Bullets"));
            Records.Write(mBase, "PoolAttributes/Shells.txt", Records.Make<PoolAttributes>(2, "Shells"));
            var composite = Records.Make<CompositePoolAttributes>(3, "All");
            composite.Pools = new[] { Records.RefTo<PoolAttributesBase>(1), Records.RefTo<PoolAttributesBase>(2) };
            Records.Write(mBase, "CompositePoolAttributes/All.txt", composite);
            var gun = Records.Make<WeaponAttributes>(10, "Gun");
            gun.Damage = 1;
            gun.Upgrade = Records.RefTo<WeaponAttributes>(11);
            // Parts holds a second reference to the same record, so references inside lists are
            // checked as well.
            gun.Parts.Add(Records.RefTo<WeaponAttributes>(11));
            gun.Lazy = Records.RefTo<LazyAttributes>(20);
            // Nested values that are not records, used to check whether a delta copies them or
            // shares them.
            gun.Mount = new Mount { Stats = new Stats { Power = 1 } };
            Records.Write(mBase, "WeaponAttributes/Gun.txt", gun);
            Records.Write(mBase, "WeaponAttributes/BigGun.txt", Weapon(11, "BigGun", 5));
            var sleepy = Records.Make<LazyAttributes>(20, "Sleepy");
            sleepy.Weapon = Records.RefTo<WeaponAttributes>(10);
            Records.Write(mBase, "LazyAttributes/Sleepy.txt", sleepy);
            Records.Write(mBase, "LazyAttributes/Dozy.txt", Records.Make<LazyAttributes>(21, "Dozy"));
            var hints = Records.Make<GameHintCollectionAttributes>(30, "Hints");
            hints.InfoViewAttributes.Add(Records.RefTo<ObjectBase>(10));
            hints.InfoViewAttributes.Add(Records.RefTo<ObjectBase>(99));
            Records.Write(mBase, "GameHintCollectionAttributes/Hints.txt", hints);
            Records.Write(mBase, "BrokenAttributes/Broken.txt", Records.Make<BrokenAttributes>(40, "Broken"));

            // Delta1 overrides BigGun, adds NewGun 12, disables pools 1 and 2 with "~" names yet
            // includes ID 2 again as NewShells, and replaces Sleepy with one that has no weapon;
            // delta2 overrides BigGun once more.
            Records.Write(mDelta1, "WeaponAttributes/BigGun.txt", Weapon(11, "BigGun", 50));
            Records.Write(mDelta1, "WeaponAttributes/NewGun.txt", Weapon(12, "NewGun", 7));
            Records.Write(mDelta1, "PoolAttributes/Bullets~.txt", Records.Make<PoolAttributes>(1, "Bullets~"));
            Records.Write(mDelta1, "PoolAttributes/Shells~.txt", Records.Make<PoolAttributes>(2, "Shells~"));
            Records.Write(mDelta1, "PoolAttributes/NewShells.txt", Records.Make<PoolAttributes>(2, "NewShells"));
            Records.Write(mDelta1, "LazyAttributes/Sleepy.txt", Records.Make<LazyAttributes>(20, "Sleepy"));
            Records.Write(mDelta2, "WeaponAttributes/BigGun.txt", Weapon(11, "BigGun", 500));
        }

        static WeaponAttributes Weapon(ulong id, string name, int damage)
        {
            var weapon = Records.Make<WeaponAttributes>(id, name);
            weapon.Damage = damage;
            return weapon;
        }

        /// <summary>
        /// A loader needs its record types registered before it loads; these come from every loaded
        /// assembly.
        /// </summary>
        static SourceAttributeObjectLoader Loader(string folder)
        {
            var loader = new SourceAttributeObjectLoader(folder);
            loader.AddTypesFromAllLoadedAssemblies();
            return loader;
        }

        BaseAttributeDatabase LoadBase(out ICollection<AttributeLoadFailure> failures, bool doOnLoad = true)
        {
            var database = new BaseAttributeDatabase(Loader(mBase));
            failures = database.Load(doOnLoad, PostProcessors);
            return database;
        }

        DeltaAttributeDatabase LoadDelta(IAttributeDatabase baseDatabase, params string[] deltaFolders)
        {
            var delta = new DeltaAttributeDatabase();
            delta.SetupAutoLoad(baseDatabase, deltaFolders.Select(Loader).ToArray(), true);
            ((IUse<IDatabasePostProcessorProvider>)delta).Bind(this);
            ((ISetUp)delta).SetUp();
            return delta;
        }

        /// <summary>
        /// Keeps the order in which the query gave the records, so the assertions check order too.
        /// </summary>
        static ulong[] Ids(IEnumerable<ObjectBase> records) => records.Select(o => o.ID.RawData).ToArray();

        [Fact]
        public void The_base_database_loads_every_record_and_answers_queries()
        {
            var database = LoadBase(out _);

            // Types come in name order (CompositePool, GameHintCollection, Pool, Weapon), with IDs
            // within each. Lazy records 20 and 21 are not loaded, and Broken 40 was removed after
            // its OnLoad failed.
            Assert.Equal(new ulong[] { 3, 30, 1, 2, 10, 11 }, Ids(database.GetAllStableOrder()));
            Assert.Equal("Bullets", database.GetObject(new Suid(1)).Name);
            Assert.Equal(new Suid(11), database.GetObject<WeaponAttributes>("biggun").ID);
            Assert.Null(database.GetObject(new Suid(999)));
            Assert.Null(database.GetObject("Nothing"));
            Assert.Equal(new ulong[] { 1, 2 }, Ids(database.GetAll(typeof(PoolAttributes))));
            Assert.Equal(new ulong[] { 3, 1, 2 }, Ids(database.GetAll<PoolAttributesBase>(true)));
            // An exact-type query on a base class: no record has that type itself.
            Assert.Empty(database.GetAll(typeof(PoolAttributesBase)));
            Assert.Equal(Ids(database.GetAll()), Ids(database.GetAllStableOrder()));
        }

        [Fact]
        public void References_are_linked_and_missing_ones_reported()
        {
            var database = LoadBase(out var failures);
            var gun = database.GetObject<WeaponAttributes>("Gun");
            var bigGun = database.GetObject<WeaponAttributes>("BigGun");

            Assert.Equal(new ObjectBase[] { database.GetObject("Bullets"), database.GetObject("Shells") },
                database.GetObject<CompositePoolAttributes>("All").Pools.Select(r => r.ReferenceObject));
            Assert.Same(bigGun, (WeaponAttributes)gun.Upgrade);
            Assert.Same(bigGun, gun.Parts[0].ReferenceObject);
            // The lazy target 20 is not loaded, so the reference stays lazy and empty instead of
            // being reported missing.
            Assert.True(gun.Lazy.IsLazy);
            Assert.True(gun.Lazy.IsEmpty());
            Assert.NotNull(bigGun.Upgrade);
            // A reference that was never set is an empty reference object, not null.
            Assert.Equal(Suid.Empty, bigGun.Upgrade.ReferenceID);

            // Only Hints' Suid(99) is missing; its path is the relative path without the
            // extension.
            var missing = Assert.Single(failures.OfType<AttributeLoadMissingReferencesFailure>());
            Assert.Equal(new[] { new Suid(99) }, missing.ReferenceIDs);
            Assert.Equal("GameHintCollectionAttributes/Hints", missing.Path.Value);
        }

        [Fact]
        public void Post_processing_unloads_what_fails_and_runs_database_processors_once()
        {
            var database = LoadBase(out var failures);

            var failure = Assert.Single(failures.OfType<AttributeLoadInternalFailure>());
            Assert.Equal((new Suid(40), "broken on purpose"), (failure.ID, failure.InternalError.Message));
            Assert.Null(database.GetObject(new Suid(40)));
            Assert.Null(database.GetObject("Broken"));
            Assert.Empty(database.GetAll<BrokenAttributes>());
            // The processors ran once, for this database, after Broken was removed.
            Assert.Equal(new IAttributeDatabase[] { database }, mPostProcessed);

            // Without OnLoad nothing fails or is removed and no processor runs, so mPostProcessed
            // still holds one entry.
            var unprocessed = LoadBase(out var noFailures, doOnLoad: false);
            Assert.NotNull(unprocessed.GetObject("Broken"));
            Assert.Empty(noFailures.OfType<AttributeLoadInternalFailure>());
            Assert.Single(mPostProcessed);
        }

        [Fact]
        public void A_delta_database_layers_its_loaders_over_clones_of_the_base()
        {
            var baseDatabase = LoadBase(out _);
            // Clears the base's own entry, so only the delta's run is counted.
            mPostProcessed.Clear();
            DeltaAttributeDatabase delta = null;
            var log = Records.CaptureLog(() => delta = LoadDelta(baseDatabase, mDelta1, mDelta2));

            // Delta1's "~" record for ID 1 removes Bullets, leaving one of All's two references
            // unresolved; the delta logs this instead of returning it.
            Assert.Contains("CompositePoolAttributes/All (SUID(3)): 1 reference(s) could not be resolved", log);

            // Later delta folders win: 5 in the base, then 50, then 500.
            Assert.Equal(500, delta.GetObject<WeaponAttributes>(new Suid(11)).Damage);
            Assert.Equal(7, delta.GetObject<WeaponAttributes>("NewGun").Damage);
            Assert.Null(delta.GetObject(new Suid(1)));
            // When one delta has both a disabled "~" record and an included record with the same
            // ID, the included one is kept.
            Assert.Equal("NewShells", delta.GetObject(new Suid(2)).Name);

            var gun = delta.GetObject<WeaponAttributes>("Gun");
            var baseGun = baseDatabase.GetObject<WeaponAttributes>("Gun");
            // Unchanged base records are cloned into the delta. The clone's references point at
            // the delta's records, while the base's still point at base records.
            Assert.NotSame(baseGun, gun);
            Assert.Equal((new Suid(10), "Gun", "WeaponAttributes"), (gun.ID, gun.Name, gun.Directory.Value));
            Assert.Same(delta.GetObject(new Suid(11)), gun.Upgrade.ReferenceObject);
            // Nested values are copied as well, so changing the delta's record (Damage = 99)
            // leaves the base record as it was.
            Assert.NotSame(baseGun.Mount.Stats, gun.Mount.Stats);
            gun.Damage = 99;
            Assert.Equal(1, baseGun.Damage);
            Assert.Same(baseDatabase.GetObject(new Suid(11)), baseGun.Upgrade.ReferenceObject);
            Assert.Equal(new IAttributeDatabase[] { delta }, mPostProcessed);

            // A second Load finds nothing to do: it returns no failures and does no second post
            // processing.
            Assert.Empty(delta.Load());
            Assert.Single(mPostProcessed);
            ((ISetUp)delta).TearDown();
            Assert.Null(delta.Types);
            Assert.Null(delta.GetObject("Gun"));
            Assert.Empty(delta.GetAll(typeof(WeaponAttributes)));
        }

        [Fact]
        public void Loading_deltas_directly_reports_failures_and_custom_literals_are_copied()
        {
            var baseDatabase = LoadBase(out _);
            var delta = new DeltaAttributeDatabase();
            // Mount is marked as a custom literal, so clones share it by reference: below,
            // Mount.Stats is the base's own object, unlike in the previous test.
            delta.AddCustomLiteral(typeof(Mount));

            // Called directly, the delta returns its failures instead of logging them; ID 3 lacks
            // Suid(1) because delta1 disables Bullets.
            var failures = delta.LoadObjectDeltas(baseDatabase, new[] { Loader(mDelta1) }, true);

            Assert.Equal(50, delta.GetObject<WeaponAttributes>(new Suid(11)).Damage);
            Assert.Same(baseDatabase.GetObject<WeaponAttributes>("Gun").Mount.Stats, delta.GetObject<WeaponAttributes>("Gun").Mount.Stats);
            Assert.Equal(new[] { new Suid(1) }, failures.OfType<AttributeLoadMissingReferencesFailure>().Single(f => f.ID == new Suid(3)).ReferenceIDs);
        }

        [Fact]
        public void Unloading_brings_back_the_base_record_and_duplicates_are_refused()
        {
            var baseDatabase = LoadBase(out _);
            var delta = LoadDelta(baseDatabase, mDelta1);

            // Unloading an overriding record brings back the base record as a new clone (Damage
            // 5), indexed by ID, name and type.
            delta.UnloadObject(delta.GetObject(new Suid(11)));
            var restored = delta.GetObject<WeaponAttributes>(new Suid(11));
            Assert.Equal(5, restored.Damage);
            Assert.NotSame(baseDatabase.GetObject(new Suid(11)), restored);
            Assert.Same(restored, delta.GetObject("BigGun"));
            Assert.Contains(restored, delta.GetAll<WeaponAttributes>());

            // A record that only the delta had is simply gone.
            delta.UnloadObject(delta.GetObject(new Suid(12)));
            Assert.Null(delta.GetObject(new Suid(12)));
            Assert.Null(delta.GetObject("NewGun"));

            var first = delta.GetObject(new Suid(10));
            // Adding a record whose ID is already present is refused with a logged "duplicate ID",
            // and the first record stays.
            Assert.Contains("duplicate ID", Records.CaptureLog(() => delta.AddObject(Weapon(10, "Other", 0))));
            Assert.Same(first, delta.GetObject(new Suid(10)));
            var added = Weapon(14, "Added", 0);
            delta.AddObject(added);
            Assert.Same(added, delta.GetObject("Added"));
            Assert.Contains(added, delta.GetAll<WeaponAttributes>());
        }

        [Fact]
        public void Lazy_records_load_on_demand_from_the_deltas_or_the_base()
        {
            var baseDatabase = LoadBase(out _);
            Assert.Null(baseDatabase.GetObject(new Suid(20)));
            // With store false, Sleepy.Weapon is linked to the base's Gun, but Sleepy stays out of
            // the index.
            var sleepy = (LazyAttributes)baseDatabase.LazyLoadObject(new Suid(20), false);
            Assert.Same(baseDatabase.GetObject(new Suid(10)), sleepy.Weapon.ReferenceObject);
            Assert.Null(baseDatabase.GetObject(new Suid(20)));
            Assert.Same(baseDatabase.LazyLoadObject(new Suid(21), true), baseDatabase.GetObject("Dozy"));
            // the base's stored Sleepy has its weapon; the delta's own Sleepy, which overrides it, has none
            Assert.False(((LazyAttributes)baseDatabase.LazyLoadObject(new Suid(20), true)).Weapon.IsEmpty());

            var delta = LoadDelta(baseDatabase, mDelta1);
            // The delta reads lazy records from its own loaders before the base, so it gets
            // delta1's Sleepy, which has no weapon, even though the base now stores its own
            // Sleepy. With store set, the record joins the delta's ID and type indexes.
            var fromDelta = (LazyAttributes)delta.LazyLoadObject(new Suid(20), true);
            Assert.True(fromDelta.Weapon.IsEmpty());
            Assert.Same(fromDelta, delta.GetObject(new Suid(20)));
            Assert.Same(fromDelta, Assert.Single(delta.GetAll<LazyAttributes>(), o => o.ID == new Suid(20)));
            // Dozy exists only in the base folder, so the delta falls back to it.
            Assert.Equal("Dozy", delta.LazyLoadObject(new Suid(21), false).Name);
            Assert.Null(delta.LazyLoadObject(new Suid(999), true));

            var gun = delta.GetObject<WeaponAttributes>("Gun");
            // False: Gun's lazy reference could be linked, to the Sleepy that the delta now
            // stores.
            Assert.False(AttributeDatabaseUtility.ResolveLazyReferencesForObject(delta, gun));
            Assert.Same(delta.GetObject(new Suid(20)), gun.Lazy.ReferenceObject);

            var lost = Weapon(13, "Lost", 0);
            lost.Lazy = Records.RefTo<LazyAttributes>(29);
            AttributeDatabaseUtility.ResolveReferencesForObject(delta, lost);
            var missing = new List<Suid>();
            // True when a lazy target cannot be found; the missing IDs are added to the list
            // passed in.
            Assert.True(AttributeDatabaseUtility.ResolveLazyReferencesForObject(delta, lost, missing));
            Assert.Equal(new[] { new Suid(29) }, missing);
        }
    }
}
