/*
 * One tooltip parameter, binding a referenced data object to a property path written as text. On
 * load, Path is parsed into a BBIPropertyPath using the database's cached dereference converters
 * and stored in PropertyPath. GetRootContextObject hands autocomplete the loaded DataContext as
 * the root against which Path is resolved.
 */
using System;

using LitJson;

using Carbon.Core;
using Carbon.Core.Utility;
using Type = System.Type;

namespace Carbon.Attributes
{
    public class TooltipParameter : IAutocompletePathContextProvider, IPostProcessed
    {
        #region Fields

        private Reference<ObjectBase> mDataContext;
        private string mPath;
        private BBIPropertyPath mPropertyPath;

        #endregion

        #region Properties

        [RequiredReference]
        [PropertyMetadata(true, "", "", "")]
        public Reference<ObjectBase> DataContext
        {
            get { return mDataContext; }
            set { mDataContext = value; }
        }
        
        [AutocompletedPropertyProperty]
        [RequiredString]
        [PropertyMetadata(true, "", "", "")]
        public string Path
        {
            get { return mPath; }
            set { mPath = value; }
        }

        /// <summary>
        /// Ignored when deserializing and binary serializing, so its value after loading comes from
        /// OnLoad parsing Path, not from stored data.
        /// </summary>
        [JsonIgnore(JsonIgnore.Marshalling.Deserializing | JsonIgnore.Marshalling.BinarySerializing)]
        [PropertyMetadata(false, "", "", "")]
        [DirectCopyOnMigration]
        public BBIPropertyPath PropertyPath
        {
            get { return mPropertyPath; }
            set { mPropertyPath = value; }
        }

        #endregion

        #region IAutocompletePathContextProvider implementation

        public object GetRootContextObject()
        {
            // Loads the DataContext reference; the property is marked as a required reference.
            return DataContext.ConstLoad<ObjectBase>();
        }

        #endregion

        #region IPostProcessed implementation

        void IPostProcessed.OnLoad(IAttributeDatabase db)
        {
            // The parser is given a lambda that passes each type it meets to
            // db.GetCachedDereferenceConverter; parsing happens before AssertDone is called.
            this.PropertyPath = PathExtensions.ParsePropertyPath<BBIPropertyPath>(this.Path, (t) => { return db.GetCachedDereferenceConverter(t); });
            db.AssertDone("TooltipParameter");
        }

        #endregion
    }
}
