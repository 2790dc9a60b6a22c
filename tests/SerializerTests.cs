/*
 * Checks that AttributeSerializer writes records to text files and reads them back with their
 * values, references, nested objects and lists intact, while members marked with JsonIgnore are
 * left out. RoundTrip writes a record into the test's temp folder under its Name and reads it back
 * declared as ObjectBase, so the stored type name alone decides the class that comes back. Other
 * tests check the written layout, with the type first and the ID last. They also check how
 * TryDeserialize and Deserialize report bad input, and that
 * AttributeDatabaseUtility.TryGetAttributeId finds the ID in a long written file.
 */
using System;
using System.IO;
using System.Linq;
using Carbon.Core.Collections;
using Xunit;

namespace Carbon.Attributes.Tests
{
    public class SerializerTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test writes into its own fresh
        /// folder; nothing here deletes it afterwards.
        /// </summary>
        readonly string mFolder = Records.NewFolder();
        readonly AttributeSerializer mSerializer = new AttributeSerializer();

        /// <summary>
        /// The file name comes from record.Name, so two records with the same Name in one test
        /// would overwrite each other's file. Assert.IsType needs the exact runtime type, so a
        /// record read back as a base class would fail.
        /// </summary>
        T RoundTrip<T>(T record) where T : ObjectBase
        {
            var path = Path.Combine(mFolder, record.Name + ".txt");
            mSerializer.Serialize(record, path);
            return Assert.IsType<T>(mSerializer.Deserialize(path, typeof(ObjectBase)));
        }

        [Fact]
        public void Records_of_the_module_come_back_with_their_values()
        {
            var strings = Records.Make<GameMiscellaneousLocalizationAttributes>(1);
            strings.EasyDifficultyString = "Easy";
            strings.HardDifficultyString = "Hard \"quoted\"";
            strings.EditorDisplayName = "Strings";
            var readStrings = RoundTrip(strings);
            // NormalDifficultyString is never set and must stay null, and the escaped quotes in
            // the hard string must survive the JSON text.
            Assert.Equal(("Easy", null, "Hard \"quoted\"", "Strings", new Suid(1)),
                (readStrings.EasyDifficultyString, readStrings.NormalDifficultyString, readStrings.HardDifficultyString, readStrings.EditorDisplayName, readStrings.ID));

            var hints = Records.Make<GameHintCollectionAttributes>(2);
            hints.AllowMerging = false;
            hints.Weight = 2.5f;
            hints.InfoViewAttributes.Add(Records.RefTo<ObjectBase>(1));
            var readHints = RoundTrip(hints);
            Assert.False(readHints.AllowMerging);
            Assert.Equal(2.5f, readHints.Weight);
            // References made by Records.RefTo carry only an ID and no object, and that ID is all
            // that comes back.
            Assert.Equal(new Suid(1), Assert.Single(readHints.InfoViewAttributes).ReferenceID);

            var composite = Records.Make<CompositePoolAttributes>(3);
            composite.Pools = new[] { Records.RefTo<PoolAttributesBase>(4), Records.RefTo<PoolAttributesBase>(5) };
            Assert.Equal(new[] { new Suid(4), new Suid(5) }, RoundTrip(composite).Pools.Select(r => r.ReferenceID));

            var pool = Records.Make<PoolAttributes>(4);
            pool.Configuration = new Carbon.Core.Pooling.PoolConfiguration();
            // Only the presence of the nested configuration is checked, not its contents.
            Assert.NotNull(RoundTrip(pool).Configuration);
        }

        [Fact]
        public void Numbers_enums_ids_nested_objects_and_lists_come_back_and_ignored_members_do_not()
        {
            var weapon = Records.Make<WeaponAttributes>(10);
            weapon.Damage = -7;
            weapon.Rarity = Rarity.Rare;
            weapon.Owner = new Suid(99);
            weapon.Stats = new Stats { Power = 3, Inner = new Stats { Power = 4 } };
            weapon.Levels = new[] { 1, 2 };
            weapon.Parts.Add(Records.RefTo<WeaponAttributes>(11));
            weapon.Upgrade = Records.RefTo<WeaponAttributes>(12);
            weapon.Scratch = "not saved";

            var read = RoundTrip(weapon);

            Assert.Equal((-7, Rarity.Rare, new Suid(99), 3, 4), (read.Damage, read.Rarity, read.Owner, read.Stats.Power, read.Stats.Inner.Power));
            Assert.Equal(new[] { 1, 2 }, read.Levels);
            Assert.Equal(new Suid(11), Assert.Single(read.Parts).ReferenceID);
            Assert.Equal(new Suid(12), read.Upgrade.ReferenceID);
            // Scratch has JsonIgnore Both, so it reads back null, and neither its name nor its
            // value may appear anywhere in the written text.
            Assert.Null(read.Scratch);
            var text = File.ReadAllText(Path.Combine(mFolder, weapon.Name + ".txt"));
            Assert.DoesNotContain("Scratch", text);
            Assert.DoesNotContain("not saved", text);
        }

        [Fact]
        public void A_file_names_its_type_first_ends_with_the_id_and_replaces_the_old_file()
        {
            var path = Path.Combine(mFolder, "Strings.txt");
            // The file is filled with 5000 'x' characters first, so any leftover tail would show
            // up if Serialize appended or only overwrote the start of the file.
            File.WriteAllText(path, new string('x', 5000));

            mSerializer.Serialize(Records.Make<GameMiscellaneousLocalizationAttributes>(42), path);

            // Blank lines are dropped. Index 1 is then the first line inside the opening brace,
            // and Length - 2 is the last line before the closing brace.
            var lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToArray();
            Assert.Contains($"\"$type\" : \"{typeof(GameMiscellaneousLocalizationAttributes).FullName}\"", lines[1]);
            // The ID is written as a bare number on the object's last member line, for example
            // "ID" : 42.
            Assert.Matches("^\\s*\"ID\"\\s*: 42$", lines[lines.Length - 2]);
            Assert.DoesNotContain("xxxx", File.ReadAllText(path));
        }

        [Fact]
        public void Bad_input_gives_false_with_the_error_or_throws()
        {
            // Truncated JSON must give false, a null object and a non-null error rather than
            // throw.
            Assert.False(mSerializer.TryDeserialize(new StringReader("{ \"ID\" : "), "broken", typeof(ObjectBase), out var obj, out var error));
            Assert.Null(obj);
            Assert.NotNull(error);

            var path = Path.Combine(mFolder, "broken.txt");
            File.WriteAllText(path, "{ not json");
            // The file-based Deserialize throws on unparsable text instead of returning a flag.
            Assert.ThrowsAny<Exception>(() => mSerializer.Deserialize(path, typeof(ObjectBase)));

            // Empty input counts as nothing to read. It gives false with a null error, unlike a
            // real failure.
            Assert.False(AttributeSerializer.TryDeserialize(new StringReader(""), out var empty, out var emptyError));
            Assert.Null(empty);
            Assert.Null(emptyError);

            // An unknown $type still yields an error object, and its message names the type that
            // could not be found.
            Assert.False(AttributeSerializer.TryDeserialize(new StringReader("{ \"$type\" : \"Nowhere.Missing\", \"ID\" : 1 }"), out _, out var typeError));
            Assert.Contains("Nowhere.Missing", typeError.Message);
        }

        [Fact]
        public void The_id_is_read_from_the_end_of_a_written_file()
        {
            // The large ID and 500 levels make the file long, so the ID sits far from the start of
            // the stream.
            var record = Records.Make<WeaponAttributes>(123456789012);
            record.Levels = Enumerable.Range(0, 500).ToArray();
            var path = Records.Write(mFolder, "Weapon.txt", record);

            Assert.True(AttributeDatabaseUtility.TryGetAttributeId(File.OpenRead(path), out var id));
            Assert.Equal(record.ID, id);

            // A stream holding only "{}" has no ID, which gives false and leaves the out value as
            // Suid.Empty.
            Assert.False(AttributeDatabaseUtility.TryGetAttributeId(new MemoryStream(new byte[] { (byte)'{', (byte)'}' }), out var none));
            Assert.Equal(Suid.Empty, none);
        }
    }
}
