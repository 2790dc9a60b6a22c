using System;
using System.Collections.Generic;
using Carbon.Core;

namespace Carbon.Attributes
{
    /// <summary>
    /// Generic failure object, for any situation preventing an attribute object from fully loading into memory.
    /// </summary>
    public class AttributeLoadFailure
    {
        #region Fields

        /// <summary>
        /// Every failure carries the path of the object that failed. Setters are private, so values
        /// are fixed once the failure is created.
        /// </summary>
        private Path<AttributePathSystem> mPath;
        /// <summary>
        /// May be null when the object could not be created at all, for example when its type name
        /// failed to resolve.
        /// </summary>
        private ObjectBase mObj;
        private string mMessage;
        private Suid mID;

        #endregion
        
        #region Properties

        /// <summary>
        /// The path of the object.
        /// </summary>
        public Path<AttributePathSystem> Path 
        {
            get {return mPath;}
            private set {mPath = value;}
        }

        /// <summary>
        /// The object.
        /// </summary>
        public ObjectBase Obj 
        {
            get {return mObj;}
            private set {mObj = value;}
        }

        /// <summary>
        /// The error message.
        /// </summary>
        public string Message 
        {
            get {return mMessage;}
            private set {mMessage = value;}
        }

        /// <summary>
        /// The id of the object; empty when it could not be read.
        /// </summary>
        public Suid ID
        {
            get {return mID;}
            private set {mID = value;}
        }

        #endregion

        #region Constructors

        public AttributeLoadFailure(Path<AttributePathSystem> path, Suid id, ObjectBase obj, string message)
        {
            mPath = path;
            mID = id;
            mObj = obj;
            mMessage = message;
        }

        #endregion
    }

    /// <summary>
    /// Represents a single attribute object whose file could not be parsed.
    /// </summary>
    public class AttributeLoadParseErrorFailure
        : AttributeLoadFailure
    {
        public AttributeLoadParseErrorFailure(Path<AttributePathSystem> path, Suid id, ObjectBase obj, string message)
            : base(path, id, obj, message)
        {
        }
    }

    /// <summary>
    /// Represents a single attribute object that could not be loaded
    /// because of a lingering unresolved type name. 
    /// </summary>
    public class AttributeLoadTypeNotFoundFailure
        : AttributeLoadFailure
    {
        #region Fields

        /// <summary>
        /// Kept as a raw string because the name did not resolve to a Type.
        /// </summary>
        private string mTypeName;

        #endregion

        #region Properties

        /// <summary>
        /// The type that failed to load.
        /// </summary>
        public string TypeName 
        {
            get {return mTypeName;}
            private set {mTypeName = value;}
        }

        #endregion

        public AttributeLoadTypeNotFoundFailure(Path<AttributePathSystem> path, Suid id, ObjectBase obj, string message, string typeName)
            : base(path, id, obj, message)
        {
            mTypeName = typeName;
        }
    }

    /// <summary>
    /// Represents a single attribute object that could not be loaded
    /// due to an internal error.
    /// </summary>
    public class AttributeLoadInternalFailure
        : AttributeLoadFailure
    {
        #region Fields

        /// <summary>
        /// Holds the exception caught while loading, so its stack trace survives for diagnosis.
        /// </summary>
        private Exception mInternalError;

        #endregion

        #region Properties

        /// <summary>
        /// The exception that occurred.
        /// </summary>
        public Exception InternalError 
        {
            get {return mInternalError;}
            private set {mInternalError = value;}
        }

        #endregion

        public AttributeLoadInternalFailure(Path<AttributePathSystem> path, Suid id, ObjectBase obj, string message, Exception internalError)
            : base(path, id, obj, message)
        {
            mInternalError = internalError;
        }
    }

    /// <summary>
    /// Represents a single attribute object that could not be loaded 
    /// because of unresolved runtime references.
    /// </summary>
    public class AttributeLoadMissingReferencesFailure
        : AttributeLoadFailure
    {
        #region Fields

        /// <summary>
        /// IDs of the referenced objects that could not be found; one failure may list several.
        /// </summary>
        private ICollection<Suid> mReferenceIDs;

        #endregion

        #region Properties

        /// <summary>
        /// The broken references.
        /// </summary>
        public ICollection<Suid> ReferenceIDs 
        {
            get {return mReferenceIDs;}
            private set {mReferenceIDs = value;}
        }

        #endregion

        public AttributeLoadMissingReferencesFailure(Path<AttributePathSystem> path, Suid id, ObjectBase obj, string message, ICollection<Suid> referenceIDs)
            : base(path, id, obj, message)
        {
            mReferenceIDs = referenceIDs;
        }
    }
}
