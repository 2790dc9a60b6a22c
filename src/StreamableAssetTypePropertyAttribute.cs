#region Using Statements

using System;

#endregion

namespace Carbon.Attributes
{
    /// <summary>
    /// These attributes are the key to the hot-reloading feature. Only ObjectBases which declare an asset type property with this
    /// attribute can be hot-reloaded. If you want a property to support hot-reloading, you will have to make sure it declares the attribute
    /// 'UnityType' to the Unity class of your asset, e.g. for a Model property you would declare:
    /// 
    /// [StreamableAssetTypeProperty(UnityType = typeof(UnityEngine.GameObject))]
    /// public ResourceRefModel Model { get; set; }
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed class StreamableAssetTypePropertyAttribute : Attribute
    {
        /// <summary>
        /// The Unity type of the streamable asset which the decorated property on the ObjectBase references.
        /// </summary>
        public Type UnityType;
        /// <summary>
        /// The assetbundle subpath is a name which identifies this property when linking from the data file to the assets.
        /// A Widget(as in the UI widget) may have several Texture2Ds as a texture atlas which are links by the asset bundler or
        /// the asset manager in the final game to a Sprite. Differentiating between the Texture2Ds is done by a suffix. This
        /// suffix is the subpath of the property. In the case of a Sprite declared in a Widget the subpath becomes _Asset.
        /// </summary>
        public string AssetBundleSubPath;
    }
}
