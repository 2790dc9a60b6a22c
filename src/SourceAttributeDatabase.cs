/*
 * Attribute database backed by text files: each object lives at a host path made of the asset
 * root, its attribute path and a .txt extension. ListAllAttributeFiles scans the source subfolder
 * of every source directory for such files and yields each one together with the attribute path it
 * maps to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Carbon.Core;

namespace Carbon.Attributes
{
	public class SourceAttributeDatabase : AttributeDatabase
	{
		public const string kFileAlreadyExistsFormat = "Error: {0} already exists.";
		public const string kAttributeFileExtension = ".txt";
		public const string kAttributeFileSearchPattern = "*" + kAttributeFileExtension;

		Path<HostPathSystem> mRootPath = Path<HostPathSystem>.Get( AttributePath.GetAssetRootPath() );

		/// <summary>
		/// Gets the attribute path under which objects of the given type are stored.
		/// </summary>
		public static Path<AttributePathSystem> GetTypeRoot( Type objType )
		{
			string typeName = objType.Name;
			// For example, a type named Weapon maps to $/Weapon; only the short name is used, so
			// same-named types in different namespaces share one root.
			return Path<AttributePathSystem>.Get( "$/" ).GetChild( typeName );
		}

		public override Path<HostPathSystem> RootPath { get => mRootPath; }
		
		public Path<HostPathSystem> GetObjectHostPath( Path<AttributePathSystem> objectPath )
		{
			// The extension is added to the combined string after the root and object path are
			// joined.
			string hostPath = RootPath.Append( objectPath ).CombinedPath + kAttributeFileExtension;
			return Path<HostPathSystem>.Get( hostPath );
		}

		protected override IEnumerable<AttributeFile> ListAllAttributeFiles()
		{
			foreach ( var sourceDir in AttributePath.GetSourceDirectories() )
			{
				Debug.Log( $"On Source Dir '{sourceDir}'." );
				var foundFiles = Core.IO.Directory.SearchFiles( Core.IO.Path.Combine( sourceDir.PathSystem.ToString(), $"{AttributePath.kSourceDirectory}/" ), kAttributeFileSearchPattern, int.MaxValue );
				foreach ( var foundFile in foundFiles )
				{
					if ( foundFile != default )
					{
						string fullFilePath = foundFile.CombinedPath;
						// The .txt suffix is cut off by length, and the remainder is made relative
						// to the source directory, which gives the attribute path.
						string relativeFilePath = sourceDir.PathSystem.GetRelativePath( fullFilePath.Remove( fullFilePath.Length - kAttributeFileExtension.Length ) );
						Path<AttributePathSystem> attributePath = Path<AttributePathSystem>.Get( relativeFilePath );

						yield return new AttributeFile
						{
							hostFilePath = foundFile,
							attributePath = attributePath,
						};
					}
				}
			}

		}

	}
}
