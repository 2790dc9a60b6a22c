using System;
using System.Collections.Generic;

namespace Carbon.Attributes
{
    /// <summary>
    /// Encapsulates information about the load result
    /// </summary>
    public struct AttributeDatabaseLoadResult
    {
        #region Fields

        /// <summary>
        /// Errors that occurred before or outside per-object loading, kept apart from the
        /// per-object failures.
        /// </summary>
        private ICollection<Exception> mSetupErrors;
        private ICollection<AttributeLoadFailure> mFailedToLoad;

        #endregion

        #region Properties

        /// <summary>
        /// The fatal errors unrelated to attribute object loading.
        /// </summary>
        public ICollection<Exception> SetupErrors 
        {
            get {return mSetupErrors;}
            private set {mSetupErrors = value;}
        }
        
        /// <summary>
        /// The attribute objects that failed to load
        /// </summary>
        public ICollection<AttributeLoadFailure> FailedToLoad 
        {
            get {return mFailedToLoad;}
            private set {mFailedToLoad = value;}
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Both collections are stored as given, not copied, so later changes by the caller show
        /// through. A default struct leaves both null.
        /// </summary>
        public AttributeDatabaseLoadResult(ICollection<Exception> setupErrors, ICollection<AttributeLoadFailure> failedToLoad)
        {
            mSetupErrors = setupErrors;
            mFailedToLoad = failedToLoad;
        }

        #endregion
    }
}
