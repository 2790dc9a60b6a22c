/*
 * Identifies a streamable asset by bundle name, path inside the bundle and GUID, with optional
 * labels. Both the struct's own equality and kDefaultComparer compare only the three strings
 * ordinally, and the labels are ignored. kNoAsset marks the absent asset, and IsValid tests
 * against it. ToString and FromString convert to and from a bundle:path string.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Carbon.Attributes
{
	[Serializable]
	public struct StreamableAssetDescriptor : IEquatable<StreamableAssetDescriptor>
	{
		const string kNoneAssetName = "None";
		public static readonly StreamableAssetDescriptor kNoAsset = new StreamableAssetDescriptor
		{
			AssetBundleToLoad = kNoneAssetName,
			PathToAssetInBundle = kNoneAssetName,
			AssetGUID = kNoneAssetName,
			AssetLabels = Array.Empty<string>(),
		};

		class StreamableAssetDescriptorComparer : IEqualityComparer<StreamableAssetDescriptor>
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			public bool Equals( StreamableAssetDescriptor x, StreamableAssetDescriptor y )
			{
				// takes the most time, so do this one first
				if ( !string.Equals( x.AssetBundleToLoad, y.AssetBundleToLoad, StringComparison.Ordinal ) )
					return false;

				// last most time, so do this second
				if ( !string.Equals( x.PathToAssetInBundle, y.PathToAssetInBundle, StringComparison.Ordinal ) )
					return false;

				// least time, so do this last
				if ( !string.Equals( x.AssetGUID, y.AssetGUID, StringComparison.Ordinal ) )
					return false;

				return true;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			public int GetHashCode(StreamableAssetDescriptor obj)
			{
				int hash = obj.AssetBundleToLoad?.GetHashCode() ?? 0;
				// Each step shifts the running hash left by four bits and XORs in the next
				// string's hash; a null string adds 0, so null fields do not throw.
				hash = hash << 4 ^ ( obj.PathToAssetInBundle?.GetHashCode() ?? 0 );
				return hash << 4 ^ ( obj.AssetGUID?.GetHashCode() ?? 0 );
			}
		}
		
		public static readonly IEqualityComparer<StreamableAssetDescriptor> kDefaultComparer = new StreamableAssetDescriptorComparer();

		public string AssetBundleToLoad;
		public string PathToAssetInBundle;
		public string AssetGUID;
		public string[] AssetLabels;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool IsValid()
		{
			// Only the three strings are compared, so any descriptor whose bundle, path and GUID
			// are all "None" counts as invalid, whatever its labels.
			return Equals(kNoAsset) == false;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool Equals(StreamableAssetDescriptor other)
		{
			// String == compares ordinally, so this agrees with kDefaultComparer.Equals.
			return AssetBundleToLoad == other.AssetBundleToLoad && PathToAssetInBundle == other.PathToAssetInBundle && AssetGUID == other.AssetGUID;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override int GetHashCode()
		{
			return kDefaultComparer.GetHashCode( this );
		}
		
		const char kPathSeparatorCharacter = ':';
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override string ToString()
		{
			// Only the bundle and path are written, separated by ':'; the GUID and labels are not
			// part of the string.
			return $"{AssetBundleToLoad}{kPathSeparatorCharacter}{PathToAssetInBundle}";
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static StreamableAssetDescriptor FromString( string sadString )
		{
			// Splits on ':' and takes the first two parts; a string with no ':' throws on index 1,
			// and the GUID and labels are left null. For example, "Chars:Hero/Model" gives bundle
			// Chars and path Hero/Model.
			string[] sadStringArr = sadString.Split( kPathSeparatorCharacter );
			return new StreamableAssetDescriptor
			{
				AssetBundleToLoad = sadStringArr[0],
				PathToAssetInBundle = sadStringArr[1]
			};
		}
	}
}
