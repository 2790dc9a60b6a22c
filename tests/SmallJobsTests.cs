/*
 * Tests small building blocks of the attribute module, using in-memory records made by
 * Records.Make and Records.RefTo. They cover Suid text and binary forms, StreamableAssetDescriptor
 * equality, ObjectBase labels and comparers, and how References are made, compared and added to
 * collections. They also cover AttributePathSystem operations and their mapping to host and
 * Windows paths, and AttributeDatabaseHelper.BuildTypeIndex. The pool test alone goes through
 * files: it writes records into type-named subfolders of a fresh folder, loads them with
 * SourceAttributeObjectLoader and BaseAttributeDatabase, and then follows composite pools down to
 * their configurations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Carbon.Core;
using Carbon.Core.Collections;
using Carbon.Core.IO.Streams;
using Xunit;

namespace Carbon.Attributes.Tests
{
    public class SmallJobsTests
    {
        /// <summary>
        /// DeepReference derives from Reference&lt;WeaponAttributes&gt; instead of being one, and
        /// GetEmptyReference(Type) rejects it with InvalidOperationException.
        /// </summary>
        class DeepReference : Reference<WeaponAttributes> { }

        [Fact]
        public void Suids_parse_print_order_compare_and_stream()
        {
            Assert.Equal("SUID(42)", Suid.Parse("SUID(42)").ToString());
            // Parse needs the "SUID(n)" form that ToString prints; a bare number throws.
            Assert.ThrowsAny<Exception>(() => Suid.Parse("42"));

            Assert.Equal(new[] { new Suid(1), new Suid(2), new Suid(3) }, new[] { new Suid(3), new Suid(1), new Suid(2) }.OrderBy(s => s));
            // A string that prints the same as the Suid still compares as -1, so CompareTo does
            // not treat non-Suid arguments as equal.
            Assert.Equal(-1, new Suid(1).CompareTo("SUID(1)"));
            Assert.True(new Suid(5) == (object)new Suid(5));
            Assert.True((object)new Suid(5) != new Suid(6));
            // A Suid is never equal to its raw ulong, whether through == with object or through
            // Equals.
            Assert.False(new Suid(5) == (object)5UL);
            Assert.False(new Suid(5).Equals(5UL));

            var stream = new MemoryStream();
            new Suid(123456789012345).Write(new BinaryStreamWriter(stream));
            // The stream is rewound after writing; without that the reader would start at the end
            // and find no bytes.
            stream.Position = 0;
            var read = new Suid();
            read.Read(new BinaryStreamReader(stream));
            Assert.Equal(new Suid(123456789012345), read);
        }

        [Fact]
        public void Asset_descriptors_compare_without_labels_and_print_bundle_and_path()
        {
            var a = new StreamableAssetDescriptor { AssetBundleToLoad = "bundle", PathToAssetInBundle = "path/model", AssetGUID = "g", AssetLabels = new[] { "x" } };
            // Because changing b.AssetGUID later makes the comparer report a difference, b is a
            // separate copy of a. The labels differ, yet equality and hash codes still match, so
            // labels take no part in either.
            var b = a;
            b.AssetLabels = new[] { "y" };

            Assert.True(a.Equals(b));
            Assert.True(StreamableAssetDescriptor.kDefaultComparer.Equals(a, b));
            Assert.Equal(StreamableAssetDescriptor.kDefaultComparer.GetHashCode(a), b.GetHashCode());
            b.AssetGUID = "other";
            Assert.False(StreamableAssetDescriptor.kDefaultComparer.Equals(a, b));
            // kNoAsset is the invalid descriptor, while one with a bundle, path and GUID counts as
            // valid.
            Assert.True(a.IsValid());
            Assert.False(StreamableAssetDescriptor.kNoAsset.IsValid());

            // ToString output parses back with the same bundle and path.
            var parsed = StreamableAssetDescriptor.FromString(a.ToString());
            Assert.Equal(("bundle", "path/model"), (parsed.AssetBundleToLoad, parsed.PathToAssetInBundle));
        }

        [Fact]
        public void Records_display_and_order_by_id()
        {
            // Without a display name, ToString is built from Name. For example, "WEAPON_big_gun"
            // gives "Weapon_Big Gun": the part before the first underscore keeps only its first
            // capital, and the rest becomes capitalized words split by spaces.
            var named = Records.Make<WeaponAttributes>(2, "WEAPON_big_gun");
            Assert.Equal("Weapon_Big Gun", named.ToString());
            var displayed = Records.Make<WeaponAttributes>(1, "WEAPON_big_gun");
            displayed.EditorDisplayName = "Big Gun";
            Assert.Equal("WEAPON_big_gun - Big Gun", displayed.ToString());
            // The first flag gives a three-line label: the bold display name, then the type name,
            // then the file name with .json. The second flag puts the name and file on one line.
            // With both flags false the label is the same as ToString.
            Assert.Equal("<b>Big Gun</b>\nWeaponAttributes\nWEAPON_big_gun.json", displayed.GetEditorDisplayLabel(true, false));
            Assert.Equal("<b>Big Gun</b> - WEAPON_big_gun.json", displayed.GetEditorDisplayLabel(false, true));
            Assert.Equal(displayed.ToString(), displayed.GetEditorDisplayLabel(false, false));

            // ObjectBaseComparer orders by ID, so displayed (ID 1) comes before named (ID 2)
            // although both have the same Name. The equality comparer lets the set drop the
            // repeated named, which leaves 2 entries.
            Assert.Equal(new[] { displayed, named }, new[] { named, displayed }.OrderBy(o => o, ObjectBaseComparer.Instance));
            var set = new HashSet<ObjectBase>(ObjectBaseEqualityComparer.Instance) { named, named, displayed };
            Assert.Equal(2, set.Count);
        }

        [Fact]
        public void References_are_made_compared_and_collected()
        {
            var gun = Records.Make<WeaponAttributes>(1);
            var reference = Reference.CreateReferenceTo(gun);
            Assert.Equal(gun.ID, reference.ReferenceID);
            // The explicit cast hands back the very object the reference was made from.
            Assert.Same(gun, (WeaponAttributes)reference);
            Assert.False(reference.IsEmpty());

            var empty = Reference.GetEmptyReference<WeaponAttributes>();
            Assert.True(empty.IsEmpty());
            Assert.Equal(Suid.Empty, empty.ReferenceID);
            Assert.Throws<InvalidOperationException>(() => Reference.GetEmptyReference(typeof(DeepReference)));

            // Two references are equal when both the referenced type and the ID match. A reference
            // to ObjectBase with ID 1, or to WeaponAttributes with ID 2, is not equal, and hash
            // codes agree for equal ones.
            Assert.Equal(reference, Records.RefTo<WeaponAttributes>(1));
            Assert.Equal(reference.GetHashCode(), Records.RefTo<WeaponAttributes>(1).GetHashCode());
            Assert.NotEqual<Reference>(reference, Records.RefTo<ObjectBase>(1));
            Assert.NotEqual(reference, Records.RefTo<WeaponAttributes>(2));
            Assert.False(reference.Equals(null));

            var other = Records.Make<WeaponAttributes>(2);
            var collection = new Collection<WeaponAttributes>();
            // The repeated reference and the empty one are skipped, leaving gun then other in
            // their first-seen order.
            new[] { reference, Reference.CreateReferenceTo(other), reference, empty }.AddReferencesArrayToCollection(collection);
            Assert.Equal(new[] { gun, other }, collection);

            var pool = Records.Make<PoolAttributes>(3);
            var pools = new Collection<PoolAttributes>();
            var mixed = new Reference<PoolAttributesBase>[] { Reference.CreateReferenceTo<PoolAttributesBase>(pool), Reference.CreateReferenceTo<PoolAttributesBase>(Records.Make<CompositePoolAttributes>(4)) };
            // The array holds a pool and a composite, twice each. Only the PoolAttributes record
            // goes in, and only once, and TryAddUniqueReference with the same pool adds nothing
            // more.
            pools.AddValidUniqueReferencesOfCollectionType(mixed.Concat(mixed).ToArray());
            pools.TryAddUniqueReference(mixed[0]);
            Assert.Equal(new[] { pool }, pools);

            // The temp reference is built from the reference type alone, and it reports
            // WeaponAttributes both as its reference type and as its object type.
            var temp = ReferenceHelper.CreateTempReference(typeof(Reference<WeaponAttributes>), gun);
            Assert.Equal((typeof(WeaponAttributes), gun.ID, typeof(WeaponAttributes)), (temp.GetReferenceType(), temp.ReferenceID, temp.ReferenceObjectType));
        }

        [Fact]
        public void Pool_configurations_come_from_pools_through_nested_composites()
        {
            // Files go into subfolders named after their types. Outer points at pool A and at
            // Inner, which points at B, so the flattened configurations come out as A then B.
            // Empty has Pools unset and yields nothing.
            var folder = Records.NewFolder();
            Records.Write(folder, "PoolAttributes/A.txt", new PoolAttributes { _ID = new Suid(1), Configuration = new Carbon.Core.Pooling.PoolConfiguration() });
            Records.Write(folder, "PoolAttributes/B.txt", new PoolAttributes { _ID = new Suid(2), Configuration = new Carbon.Core.Pooling.PoolConfiguration() });
            Records.Write(folder, "CompositePoolAttributes/Inner.txt", new CompositePoolAttributes { _ID = new Suid(3), Pools = new[] { Records.RefTo<PoolAttributesBase>(2) } });
            Records.Write(folder, "CompositePoolAttributes/Outer.txt", new CompositePoolAttributes { _ID = new Suid(4), Pools = new[] { Records.RefTo<PoolAttributesBase>(1), Records.RefTo<PoolAttributesBase>(3) } });
            Records.Write(folder, "CompositePoolAttributes/Empty.txt", new CompositePoolAttributes { _ID = new Suid(5) });
            var loader = new SourceAttributeObjectLoader(folder);
            loader.AddTypesFromAllLoadedAssemblies();
            var database = new BaseAttributeDatabase(loader);
            // Load(true) must return an empty result for these five files before any lookup by
            // name.
            Assert.Empty(database.Load(true));

            var a = database.GetObject<PoolAttributes>("A");
            Assert.Same(a.Configuration, Assert.Single(a.GetPoolConfigurations()));
            Assert.Equal(new[] { a.Configuration, database.GetObject<PoolAttributes>("B").Configuration },
                database.GetObject<CompositePoolAttributes>("Outer").GetPoolConfigurations());
            Assert.Empty(database.GetObject<CompositePoolAttributes>("Empty").GetPoolConfigurations());
        }

        [Fact]
        public void Attribute_paths_compare_split_and_map_to_source_paths()
        {
            var system = AttributePathSystem.Default;
            // Equivalence ignores letter case in both the folder part and the extension.
            Assert.True(system.Equivalent("Pool/A.txt", "pool/a.TXT"));
            Assert.False(system.Equivalent("Pool/A.txt", "Pool/B.txt"));
            Assert.True(system.StartsWith("PoolAttributes/Bullets.txt", "poolattributes/"));
            Assert.False(system.StartsWith("Other/Bullets.txt", "PoolAttributes/"));
            // A path shorter than the prefix never starts with it.
            Assert.False(system.StartsWith("Pool", "PoolAttributes/"));
            // Split keeps each separator attached to the component before it, and a leading "/"
            // becomes its own element.
            Assert.Equal(new[] { "/", "a/", "b" }, system.Split("/a/b"));

            var elements = new List<(PathElementKind, string)>();
            // The cast reaches the concrete enumerator, whose CurrentString gives the text of each
            // element alongside its Kind.
            var split = ((AttributePathSystem.SplitElementsEnumerable)system.SplitElements("a/../b")).GetEnumerator();
            while (split.MoveNext())
                elements.Add((split.Current.Kind, split.CurrentString));
            Assert.Equal(new[] { (PathElementKind.Component, "a"), (PathElementKind.Separator, "/"), (PathElementKind.Parent, ".."),
                                 (PathElementKind.Separator, "/"), (PathElementKind.Component, "b") }, elements);
            // In this system a plain relative path such as "a/b" counts as absolute. Any ".." or
            // "." segment makes a path neither normal nor absolute.
            Assert.True(system.IsNormal("a/b") && system.IsAbsolute("a/b"));
            Assert.False(system.IsNormal("a/../b") || system.IsAbsolute("a/../b"));
            Assert.False(system.IsNormal("./a") || system.IsAbsolute("./a"));

            Assert.Equal("Bullets.txt", system.RelativeTo("PoolAttributes/Bullets.txt", "PoolAttributes/"));
            Assert.Equal("Bullets.txt", system.RelativeTo("PoolAttributes/Bullets.txt", "PoolAttributes"));
            // The prefix may be given with or without a trailing slash. It matches only whole
            // components, so "PoolAttributeX" and "PoolAttributesOld" do not start with
            // "PoolAttributes".
            Assert.True(system.StartsWith("PoolAttributes/Bullets.txt", "PoolAttributes"));
            Assert.False(system.StartsWith("PoolAttributeX/Bullets.txt", "PoolAttributes"));
            Assert.False(system.StartsWith("PoolAttributesOld/Bullets.txt", "PoolAttributes"));

            Assert.True(AttributePathSystem.Root.IsRoot());
            Assert.False(new Path<AttributePathSystem>("a").IsRoot());
            // The root itself has no source path and maps to null.
            Assert.Null(AttributePathSystem.Root.ToSourcePath(new Path<HostPathSystem>("/data/")));

            var root = new Path<WindowsPathSystem>("C:\\data\\");
            // Attribute paths join onto a Windows root with backslashes, and FromSourcePath strips
            // that root off again. A file on another drive keeps its drive as "/D:/other/A.txt". A
            // rooted path given without a root loses its leading separator.
            Assert.Equal("C:\\data\\Pool\\A.txt", new Path<AttributePathSystem>("Pool/A.txt").ToSourcePath(root).Value);
            Assert.Equal("Pool/A.txt", AttributePathUtility.FromSourcePath(new Path<WindowsPathSystem>("C:\\data\\Pool\\A.txt"), root).Value);
            Assert.Equal("/D:/other/A.txt", AttributePathUtility.FromSourcePath(new Path<WindowsPathSystem>("D:\\other\\A.txt"), root).Value);
            Assert.Equal("Pool/A.txt", AttributePathUtility.FromSourcePath(new Path<WindowsPathSystem>("\\Pool\\A.txt")).Value);
            Assert.Equal("Pool", AttributePathUtility.FromDirectory(new Path<WindowsPathSystem>("C:\\data\\Pool"), root).Value);
            Assert.Equal("Pool/Guns", AttributePathUtility.FromDirectory(new Path<WindowsPathSystem>("\\Pool\\Guns")).Value);
        }

        [Fact]
        public void The_type_index_holds_one_sorted_array_per_type_and_can_be_built_again()
        {
            // Records are deliberately out of ID order and keyed by ID, so the test shows that the
            // index sorts each per-type array.
            var records = new ObjectBase[] { Records.Make<PoolAttributes>(3), Records.Make<WeaponAttributes>(9), Records.Make<PoolAttributes>(1), Records.Make<PoolAttributes>(2) };
            var bySuid = records.ToDictionary(o => o.ID);

            // Each pass builds a new index from the same bySuid, so the first build must leave the
            // source dictionary usable for the second.
            for (int build = 0; build < 2; build++)
            {
                var byType = new Dictionary<Type, ObjectBase[]>();
                AttributeDatabaseHelper.BuildTypeIndex(bySuid, byType);
                Assert.Equal(new ulong[] { 1, 2, 3 }, byType[typeof(PoolAttributes)].Select(o => o.ID.RawData));
                Assert.Equal(new ulong[] { 9 }, byType[typeof(WeaponAttributes)].Select(o => o.ID.RawData));
                Assert.Equal(2, byType.Count);
            }
        }
    }
}
