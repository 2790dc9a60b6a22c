/*
 * Loads attribute text files from a folder tree on the host file system, plus a binary package
 * file at its root. ListAllAttributeFiles yields an open reader for each .txt file under RootPath,
 * except files under a lazy type root. For those it maps the attribute ID to the file path
 * instead. OpenAttributeFileForReading uses that map, so lazy files are found only after
 * enumeration has run.
 */
using System;
using System.Collections.Generic;
using Carbon.Core;
using Carbon.Core.IO;
using Path = Carbon.Core.Path<Carbon.Core.HostPathSystem>;


namespace Carbon.Attributes
{
    public class SourceAttributeObjectLoader : AttributeObjectLoaderBase
    {
        public const string kAttributeFileExtension = ".txt";
        public const string kArchiveBinary = "Package.bin";

        public Path RootPath { get; }

        private readonly IDictionary<Suid, string> mAttributeIdToSourceFilePath = new Dictionary<Suid, string>();

        public Path GetObjectHostPath(Carbon.Core.Path<AttributePathSystem> objectPath)
        {
            return AttributePathUtility.ToSourcePath<HostPathSystem>(objectPath, RootPath);
        }

        protected override IEnumerable<AttributeFile> ListAllAttributeFiles()
        {
            foreach (string attributeFileSystemPath in Directory.EnumerateFiles(RootPath.Value, "*" + kAttributeFileExtension, /* recursive */ true))
            {
                // The relative attribute path comes from the file's location under RootPath, and
                // its type root picks eager or lazy handling.
                var attributePath = AttributePathUtility.FromSourcePath<HostPathSystem>(Path.Raw(attributeFileSystemPath), RootPath);
                var attributeTypeRoot = AttributePathUtility.SplitTypeRoot(attributePath);

                if (mLazyTypeRoots.Contains(attributeTypeRoot))
                {
                    try
                    {
                        using (var fileReader = Carbon.Core.IO.File.OpenRead(attributeFileSystemPath))
                        {
                            // A duplicate ID makes Add throw, and the catch logs it, so the first
                            // file keeps the mapping.
                            if (AttributeDatabaseUtility.TryGetAttributeId(fileReader, out Suid id))
                            {
                                mAttributeIdToSourceFilePath.Add(id, attributeFileSystemPath);
                            }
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

                    // The yielded reader is open on the file, so the consumer must dispose it.
                    yield return new AttributeFile(attributePath, File.OpenText(attributeFileSystemPath));
                }
            }
        }

        /// <summary>
        /// Returns default for an unmapped ID. If the mapped file no longer exists, Contents is
        /// null and RelativePath is still set.
        /// </summary>
        public override AttributeFile OpenAttributeFileForReading(Suid attributeId)
        {
            // Use mapped version incase a user requests a different attribute
            if (!mAttributeIdToSourceFilePath.TryGetValue(attributeId, out string filePath))
            {
                Log.Error(Log.Channel.AttributeSource, "[VS] Attribute #{0} is not mapped to a source file path.", attributeId);
                return default;
            }
            return new AttributeFile { Contents = Carbon.Core.IO.File.Exists(filePath) ? Carbon.Core.IO.File.OpenText(filePath) : null, RelativePath = AttributePathUtility.FromSourcePath<Carbon.Core.HostPathSystem>(Path.Raw(filePath), RootPath) };
        }

        /// <summary>
        /// Appends a backslash and Package.bin to the root value, giving the same path that
        /// OpenBinaryFileForReading reads.
        /// </summary>
        public override string GetBinaryFilePath()
        {
            string binaryFilePath = '\\' + kArchiveBinary;
            return RootPath.Value + binaryFilePath;
        }

        public override byte[] OpenBinaryFileForReading()
        {
            string binaryFilePath = '\\' + kArchiveBinary;
            return Carbon.Core.IO.File.OpenBytes(RootPath.Value + binaryFilePath);
        }

        public SourceAttributeObjectLoader(string rootPath)
        {
            // The root is canonicalized once, so every path built from it uses the same form.
            RootPath = HostPathUtility.MakeCanonical(rootPath);
        }
    }
}
