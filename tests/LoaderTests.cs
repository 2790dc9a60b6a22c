/*
 * Holds SourceAttributeObjectLoader (a folder on disk) and ArchiveAttributeObjectLoader (a zip
 * file) to one expected result over the same records. WriteSourceFolder lays out the files. Zip
 * copies them into an archive, with the records under "Attributes/" and the package at its root.
 * AssertLoadedAsTheGameExpects checks what either loader must then report. Each test instance gets
 * a fresh root folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Carbon.Attributes.Tests
{
    public class LoaderTests
    {
        readonly string mRoot = Records.NewFolder();

        /// <summary>A source folder: records at two depths, a disabled one, a broken one, a lazy one.</summary>
        void WriteSourceFolder()
        {
            // Bullets sits one folder deep and BigGun three. The trailing "~" of OldGun~ disables
            // it, and Broken.txt holds JSON that stops partway.
            Records.Write(mRoot, "PoolAttributes/Bullets.txt", Records.Make<PoolAttributes>(1));
            Records.Write(mRoot, "WeaponAttributes/Guns/Big/BigGun.txt", Records.Make<WeaponAttributes>(2));
            Records.Write(mRoot, "WeaponAttributes/OldGun~.txt", Records.Make<WeaponAttributes>(3));
            Records.Write(mRoot, "LazyAttributes/Sleepy.txt", Records.Make<LazyAttributes>(4));
            File.WriteAllText(Path.Combine(mRoot, "WeaponAttributes", "Broken.txt"), "{ \"Damage\" : ");
            // A binary file at the root, which the loaders expose as BinaryObject.
            File.WriteAllBytes(Path.Combine(mRoot, "Package.bin"), new byte[] { 1, 2, 3 });
        }

        static T Loaded<T>(T loader) where T : AttributeObjectLoaderBase
        {
            // Type registration is expected to report nothing.
            Assert.Empty(loader.AddTypesFromAllLoadedAssemblies());
            return loader;
        }

        static void AssertLoadedAsTheGameExpects(AttributeObjectLoaderBase loader)
        {
            var failures = loader.LoadAllObjects(out var included, out var excluded).ToList();

            // Only BigGun and Bullets are included: the lazy Sleepy is left out, and the disabled
            // OldGun~ comes back only as its ID in excluded.
            Assert.Equal(new[] { ("BigGun", "WeaponAttributes/Guns/Big", 2UL), ("Bullets", "PoolAttributes", 1UL) },
                included.Select(o => (o.Name, o.Directory.Value, o.ID.RawData)).OrderBy(t => t.Item1));
            Assert.Equal(new Suid(3), Assert.Single(excluded));
            // Broken.txt gives the single failure, a parse error whose path keeps the file
            // extension.
            var failure = Assert.IsType<AttributeLoadParseErrorFailure>(Assert.Single(failures));
            Assert.Equal("WeaponAttributes/Broken.txt", failure.Path.Value);
            Assert.Contains("WeaponAttributes/Broken.txt", failure.Message);
            Assert.Equal(new byte[] { 1, 2, 3 }, loader.BinaryObject);

            // A lazy record is still found by its ID, through its relative path with the
            // extension.
            var lazy = loader.OpenAttributeFileForReading(new Suid(4));
            Assert.Equal("LazyAttributes/Sleepy.txt", lazy.RelativePath.Value);
            Assert.True(AttributeSerializer.TryDeserialize(lazy.Contents, out var sleepy, out _));
            Assert.IsType<LazyAttributes>(sleepy);
        }

        [Fact]
        public void Types_of_marked_assemblies_are_registered_and_lazy_ones_known()
        {
            var loader = Loaded(new SourceAttributeObjectLoader(mRoot));

            Assert.Subset(loader.Types.ToHashSet(), new[] { typeof(PoolAttributes), typeof(CompositePoolAttributes), typeof(GameHintCollectionAttributes),
                typeof(GameMiscellaneousLocalizationAttributes), typeof(WeaponAttributes), typeof(LazyAttributes) }.ToHashSet());
            // PoolAttributesBase and Stats are not registered, although records use them.
            Assert.DoesNotContain(typeof(PoolAttributesBase), loader.Types);
            Assert.DoesNotContain(typeof(Stats), loader.Types);
            Assert.True(loader.IsLazyType(typeof(LazyAttributes)));
            Assert.False(loader.IsLazyType(typeof(WeaponAttributes)));
        }

        [Fact]
        public void A_source_folder_loads_its_records_at_any_depth()
        {
            WriteSourceFolder();
            var loader = Loaded(new SourceAttributeObjectLoader(mRoot));

            AssertLoadedAsTheGameExpects(loader);

            // Host paths map a record's relative path onto the root folder on disk.
            Assert.Equal(Path.Combine(mRoot, "PoolAttributes", "Bullets.txt"),
                loader.GetObjectHostPath(new Carbon.Core.Path<AttributePathSystem>("PoolAttributes/Bullets.txt")).Value);
        }

        [Fact]
        public void A_source_folder_without_package_gives_no_binary_and_unknown_ids_give_an_empty_file()
        {
            Records.Write(mRoot, "PoolAttributes/Bullets.txt", Records.Make<PoolAttributes>(1));
            var loader = Loaded(new SourceAttributeObjectLoader(mRoot));
            loader.LoadAllObjects(out var included, out _);

            Assert.Single(included);
            Assert.Null(loader.BinaryObject);
            AttributeFile file = default;
            // An unknown ID logs its #SUID form and gives a file with null contents, without
            // throwing.
            Assert.Contains("#SUID(77)", Records.CaptureLog(() => file = loader.OpenAttributeFileForReading(new Suid(77))));
            Assert.Null(file.Contents);
        }

        string Zip(params (string entry, string content)[] extra)
        {
            WriteSourceFolder();
            var zipPath = Path.Combine(Records.NewFolder(), "Data" + ArchiveAttributeObjectLoader.kArchiveExtension);
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (var file in Directory.EnumerateFiles(mRoot, "*", SearchOption.AllDirectories))
                {
                    var relative = Path.GetRelativePath(mRoot, file).Replace('\\', '/');
                    // Only Package.bin stays at the archive root; every other file goes under
                    // "Attributes/", where the archive loader reads records.
                    archive.CreateEntryFromFile(file, relative == "Package.bin" ? relative : "Attributes/" + relative);
                }
                foreach (var (entry, content) in extra)
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(entry).Open()))
                        writer.Write(content);
                }
            }
            return zipPath;
        }

        [Fact]
        public void A_zip_archive_loads_the_records_under_its_attributes_folder()
        {
            var record = new AttributeSerializer();
            var stray = Path.Combine(Records.NewFolder(), "Stray.txt");
            // A valid record, Suid(50), whose text is copied into entries that the loader must
            // skip; if any of them were read, the included list would gain a record.
            record.Serialize(Records.Make<WeaponAttributes>(50), stray);
            var strayText = File.ReadAllText(stray);

            // The extra entries lie outside Attributes/, do not end in .txt, are a directory
            // entry, contain '|' or have a name over 300 characters; the shared assertion allows
            // none of them to add a record or a failure.
            var loader = Loaded(new ArchiveAttributeObjectLoader(Zip(
                ("Other/Stray.txt", strayText),
                ("Attributes/WeaponAttributes/Notes.md", strayText),
                ("Attributes/WeaponAttributes/Empty/", ""),
                ("Attributes/WeaponAttributes/Bad|Name.txt", strayText),
                ("Attributes/WeaponAttributes/" + new string('a', 300) + ".txt", strayText))));

            AssertLoadedAsTheGameExpects(loader);
        }

        [Fact]
        public void Both_loaders_give_the_same_attribute_paths()
        {
            var archive = Loaded(new ArchiveAttributeObjectLoader(Zip()));
            var source = Loaded(new SourceAttributeObjectLoader(mRoot));

            string Paths(AttributeObjectLoaderBase loader)
            {
                loader.LoadAllObjects(out var included, out _);
                return string.Join(",", included.Select(o => o.Path.Value).OrderBy(p => p));
            }

            // Paths are relative to the attribute root, use '/' and drop the ".txt" extension,
            // whichever loader read them.
            Assert.Equal("PoolAttributes/Bullets,WeaponAttributes/Guns/Big/BigGun", Paths(source));
            Assert.Equal(Paths(source), Paths(archive));
        }
    }
}
