using System;
using System.Collections.Generic;
using System.IO.Compression;
using Carbon.Platform;
using Carbon.Platform.Logging;
using Carbon.Core;

namespace Carbon.Attributes
{
    /// <summary>
    /// An attribute database that reads its attribute objects from a zip archive.
    /// </summary>
    public class ArchiveAttributeDatabase
        : AttributeDatabase
    {
        /// <summary>
        /// File extension we assume all archives use.
        /// </summary>
        public const string kArchiveExtension = ".zip";

        private string mArchivePath;

        #region Overrides

        protected override IEnumerable<AttributeFile> ListAllAttributeFiles()
        {
            using (var archive = new ZipArchive(System.IO.File.OpenRead(mArchivePath), ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    var file = new AttributeFile(entry.Name, ".json", entry.FullName, entry.Length);

                    yield return file;
                }
            }
        }

        public override Path<HostPathSystem> RootPath
        {
            get
            {
                var exeDirPath = Platform.GetExecutableDirectoryPath();
                var exeDirFactory = new HostPath.Array.Factory(exeDirPath);

                var pathExtension = PathExtensions.GetPathExtension(mArchivePath);
                var archiveFileName = PathExtensions.GetFileName(mArchivePath, pathExtension);

                var result = exeDirFactory.GetDeadEndPath(archiveFileName, pathExtension);

#if DEBUG
                Platform.Logger.Log(String.Format("{0} ArchiveAttributeDatabase.RootPath {1}", Carbon.Core.Utility.Env.FormattedTime, result));
#endif

                return (Path<HostPathSystem>)result;
            }
        }

        #endregion
    }
}
