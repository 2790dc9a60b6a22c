/*
 * Loads attribute text files packed in a zip archive, plus one binary package entry at the archive
 * root. ListAllAttributeFiles copies each eligible entry under the Attributes folder into memory
 * and yields it. Entries whose type root is lazy are not yielded; only their attribute ID is
 * recorded against the entry path. OpenAttributeFileForReading reopens the archive and looks the
 * ID up in that map, so it finds lazy attributes only after a full enumeration has run. Each
 * method opens its own read-only handle on the archive file and closes it before returning or
 * finishing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Carbon.Core;

namespace Carbon.Attributes
{
    public class ArchiveAttributeObjectLoader : AttributeObjectLoaderBase
    {
        public const string kArchiveExtension = ".zip";

        private const string kArchiveRootFolder = "Attributes";
        private const string kArchiveBinary = "Package.bin";

        private readonly string mArchivePath;
        /// <summary>
        /// Filled during enumeration, for lazy entries only, and keyed by the ID read from the
        /// entry's text. The value is the full entry name including the Attributes/ prefix, which
        /// is the form GetEntry needs.
        /// </summary>
        private readonly IDictionary<Suid, string> mAttributeIdToArchiveEntryPath = new Dictionary<Suid, string>();

        protected override IEnumerable<AttributeFile> ListAllAttributeFiles()
        {
            // The archive handle stays open across yields because this is an iterator. It closes
            // when the caller finishes enumerating or disposes the enumerator. Yielded files do
            // not depend on it, since their bytes are copied first.
            using (FileStream archiveStream = new FileStream(mArchivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (ZipArchive archive = new ZipArchive(archiveStream, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // The root folder's name and its separator, so an entry such as
                        // AttributesOld/x.txt does not pass here.
                        if (!entry.FullName.StartsWith(kArchiveRootFolder + "/"))
                        {
                            continue;
                        }

                        // Entries that the Windows path rules flag Invalid, TooLong or
                        // ForbiddenUnderscoreHack are dropped before any path is built from them.
                        PathProperty pathProps = WindowsPathSystem.Default.GetProperties(entry.FullName);
                        if (pathProps.HasFlag(PathProperty.Invalid) ||
                            pathProps.HasFlag(PathProperty.TooLong) ||
                            pathProps.HasFlag(PathProperty.ForbiddenUnderscoreHack))
                        {
                            continue;
                        }

                        // Strips the root folder, so an entry Attributes/Units/Tank.txt yields a
                        // path for Units/Tank.txt, the form the attribute path conversion below
                        // takes.
                        Carbon.Core.Path<WindowsPathSystem> path = Carbon.Core.Path<WindowsPathSystem>
                            .MakeNormal(entry.FullName)
                            .RelativeTo(Carbon.Core.Path<WindowsPathSystem>.Raw(kArchiveRootFolder));

                        // Directory entries are skipped, and so is an entry that is the root
                        // folder itself, which leaves an empty relative path.
                        if (path.IsDirectory)
                        {
                            continue;
                        }

                        if (string.IsNullOrWhiteSpace(path.Value))
                        {
                            continue;
                        }

                        // Only entries whose extension matches the source loader's attribute
                        // extension, .txt, are read.
                        if (Carbon.Core.Path<WindowsPathSystem>.EquivalentStr(path.GetExtension(), SourceAttributeObjectLoader.kAttributeFileExtension) == false)
                        {
                            continue;
                        }

                        // Read ZipArchive's entry into a memory stream so it can be passed along like a normal file stream.
                        MemoryStream memStream;
                        {
                            // The check uses the entry's uncompressed length and runs before the
                            // buffer is allocated, so an oversized entry never gets a buffer of
                            // its size.
                            if (entry.Length >= kMaxAttributeSize)
                            {
                                Log.Error(Log.Channel.AttributeArchive, "Attribute file \"{0}\" in archive \"{1}\" is unreasonably large ({2} bytes), skipping it for our own health", path, mArchivePath, entry.Length);
                                continue;
                            }

                            using (Stream entryStream = entry.Open())
                            {
                                byte[] bytes = new byte[entry.Length];

                                try
                                {
                                    int totalRead = 0;
                                    int read;
                                    // Read may return fewer bytes than asked. The loop keeps
                                    // reading until the buffer is full or the stream reports its
                                    // end by returning 0.
                                    while (totalRead < bytes.Length && (read = entryStream.Read(bytes, totalRead, bytes.Length - totalRead)) > 0)
                                    {
                                        totalRead += read;
                                    }

                                    // A short read, for example 60 of an expected 100 bytes, means
                                    // the entry's data ended early. The entry is logged and
                                    // skipped rather than passed on partly filled.
                                    if (totalRead != bytes.Length)
                                    {
                                        Log.Error(Log.Channel.AttributeArchive, "Failed to read all data from attribute file \"{0}\" in archive {1}", path, mArchivePath);
                                        continue;
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log.Error(Log.Channel.AttributeArchive, "Exception while reading attribute file \"{0}\" from archive {1}: {2}", path, mArchivePath, e.ToString());
                                    continue;
                                }

                                memStream = new MemoryStream(bytes);
                            }
                        }

                       
                        // The type root decides whether this entry is loaded now or only indexed
                        // for later lookup by ID.
                        var attributePath = AttributePathUtility.FromSourcePath<WindowsPathSystem>(path);
                        var attributeTypeRoot = AttributePathUtility.SplitTypeRoot(attributePath);

                        if (mLazyTypeRoots.Contains(attributeTypeRoot))
                        {
                            try
                            {
                                // A duplicate ID makes Add throw, and the catch below logs it, so
                                // the first entry with a given ID keeps the mapping. An entry
                                // whose ID cannot be read is dropped without a log.
                                if (AttributeDatabaseUtility.TryGetAttributeId(memStream, out Suid id))
                                {
                                    mAttributeIdToArchiveEntryPath.Add(id, entry.FullName);
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Error(Log.Channel.AttributeSource, "[VS] Unable to get the ID of the following lazy attribute: {0}. Exception occurred: {1}", attributePath, e);
                                continue;
                            }
                        }
                        else
                        {
                            // The reader wraps the in-memory copy, so the caller owns it and can
                            // read it after the archive is closed.
                            yield return new AttributeFile(attributePath, new StreamReader(memStream));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For an unmapped ID this returns an AttributeFile with neither path nor contents. If the
        /// mapped entry is missing from the archive, only RelativePath is set. Contents is set only
        /// when the entry was copied.
        /// </summary>
        public override AttributeFile OpenAttributeFileForReading(Suid attributeId)
        {
            AttributeFile retVal = new AttributeFile();
            MemoryStream memStream = new MemoryStream();
            {
                using (FileStream archiveStream = new FileStream(mArchivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (ZipArchive archive = new ZipArchive(archiveStream, ZipArchiveMode.Read))
                {
                    if (!mAttributeIdToArchiveEntryPath.TryGetValue(attributeId, out string attributeArchiveEntryPath))
                    {
                        Log.Error(Log.Channel.AttributeSource, "[VS] Attribute #{0} is not mapped to an archive entry.", attributeId);
                        return retVal;
                    }

                    // Rebuilds the relative path the same way enumeration did, so RelativePath
                    // matches what ListAllAttributeFiles produced for this entry.
                    Carbon.Core.Path<WindowsPathSystem> path = Carbon.Core.Path<WindowsPathSystem>.MakeNormal(attributeArchiveEntryPath).RelativeTo(Carbon.Core.Path<WindowsPathSystem>.Raw(kArchiveRootFolder));

                    retVal.RelativePath = AttributePathUtility.FromSourcePath<WindowsPathSystem>(path);

                    ZipArchiveEntry entry = archive.GetEntry(attributeArchiveEntryPath);

                    if (entry == null)
                    {
                        return retVal;
                    }

                    using (Stream entryStream = entry.Open())
                    {
                        entryStream.CopyTo(memStream);
                    }
                }
            }

            // CopyTo leaves the position at the end; rewinding lets the reader start at the first
            // byte.
            memStream.Position = 0;

            retVal.Contents = new StreamReader(memStream);

            return retVal;
        }

        /// <summary>
        /// Names the package entry inside the archive, not a file on disk.
        /// </summary>
        public override string GetBinaryFilePath()
        {
            return kArchiveBinary;
        }

        /// <summary>
        /// Returns null when the archive cannot be opened, or when it has no Package.bin entry at
        /// its root.
        /// </summary>
        public override byte[] OpenBinaryFileForReading()
        {
            try
            {
                // Opening with FileShare.None throws an IOException while another handle has the
                // file open, and also when the file is missing. In both cases the method returns
                // null instead of reading.
                using (FileStream archiveStream = new FileStream(mArchivePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    archiveStream.Close();
                }
            }
            catch (IOException)
            {
                return null;
            }

            byte[] binaryData = null;
            MemoryStream memStream = new MemoryStream();
            {
                using (FileStream archiveStream = new FileStream(mArchivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (ZipArchive archive = new ZipArchive(archiveStream, ZipArchiveMode.Read))
                {
                    // The binary sits at the archive root, not under the Attributes folder.
                    ZipArchiveEntry entry = archive.GetEntry(kArchiveBinary);

                    if (entry != null)
                    {
                        using (Stream entryStream = entry.Open())
                        {
                            entryStream.CopyTo(memStream);
                            binaryData = memStream.ToArray();
                        }
                    }
                }
            }

            return binaryData;
        }

        /// <summary>
        /// Only stores the path; nothing touches the file until a method is called.
        /// </summary>
        public ArchiveAttributeObjectLoader(string archivePath)
        {
            mArchivePath = archivePath;
        }
    }
}
