/*
 * Defines the base record every attribute object derives from. It holds a file name, an editor
 * label and notes, a Suid identity and the folder the record was loaded from. The identity is
 * written to JSON once, under "ID", through _ID; ID shares the same field but is excluded from
 * JSON. Two helper classes give ObjectBase an equality comparer and an ordering for use in
 * collections. ToString builds a human-readable label once and caches it.
 */
using LitJson;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Carbon.Core;
using Carbon.Core.Async;
using Carbon.Core.Resource;
using Carbon.Localization;
using Debug = Carbon.Core.Debug;
using Carbon.Core.Extensions;
using System.Collections.Generic;
using Carbon.Core.Utility;

namespace Carbon.Attributes {
    /// <summary>
    /// Equals goes through the static object.Equals. Two nulls are equal, and otherwise it uses
    /// reference equality unless a subclass overrides Equals. The hash mixes the ID with the full
    /// type name, so equal IDs on different types usually hash apart, and null hashes to 0.
    /// </summary>
    public class ObjectBaseEqualityComparer : IEqualityComparer<ObjectBase> {
        public static readonly ObjectBaseEqualityComparer Instance = new ObjectBaseEqualityComparer();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Equals(ObjectBase x, ObjectBase y) => ObjectBase.Equals(x, y);
        [MethodImpl(MethodImplOptions.NoInlining)]
        int IEqualityComparer<ObjectBase>.GetHashCode(ObjectBase obj) => (obj != null) ? obj.ID.GetHashCode() ^ obj.GetType().ToString().GetHashCode() : 0;
    }

    public class ObjectBaseComparer : System.Collections.Generic.Comparer<ObjectBase> {
        public static readonly ObjectBaseComparer Instance = new ObjectBaseComparer();
        /// <summary>
        /// The ordering is decided entirely by AttributeDatabaseHelper.sObjectBaseComparer.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Compare(ObjectBase x, ObjectBase y) => AttributeDatabaseHelper.sObjectBaseComparer(x, y);
    }


	public class ObjectBase
	{
		[PropertyMetadata(Mutable = false), DirectCopyOnMigration]
		public string Name { get; set; } = "";

        string mEditorDisplayName = "";
		[PropertyMetadata(UserFacing = true), DirectCopyOnMigration]
		public String EditorDisplayName {
            get { return mEditorDisplayName; }
			set {
                // Null is stored as "", so the Length checks in GetEditorDisplayLabel and ToString
                // never see null.
                mEditorDisplayName = value ?? "";
			}
		}

		String mEditorNotes = "";
		[PropertyMetadata(UserFacing = true), DirectCopyOnMigration]
		public String EditorNotes {
            get { return mEditorNotes; }
			set {
				mEditorNotes = value ?? "";
			}
		}

		/// <summary>
		/// The single backing field behind both _ID and ID.
		/// </summary>
		Suid mID = Suid.Empty;

		[PropertyMetadata(Mutable = false)]
		[DirectCopyOnMigration]
		[JsonElement(Name = "ID")]
		public Suid _ID {
			get { return mID; }
			set { mID = value; }
		}

		/// <summary>
		/// The folder of the record's file below the loader's root, set when the file is loaded.
		/// </summary>
		[JsonIgnoreAttribute(JsonIgnore.Both)]
		public Path<AttributePathSystem> Directory { get; set; }

		public Path<AttributePathSystem> Path => Directory + Name;

		public Type AttributeType => GetType();

		[JsonIgnoreAttribute(JsonIgnore.Both)]
		public Suid ID {
			get { return mID; }
			private set { mID = value; }
		}

		/// <summary>
		/// Allows user to set how the 'nice name' of the object will display in editor
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public string GetEditorDisplayLabel(Boolean showType, Boolean showFileName)
		{
			// Falls back to Name when no display name is set, e.g. Name "sword" with
			// EditorDisplayName "" shows "sword".
			var displayableNiceName = (EditorDisplayName.Length > 0) ? EditorDisplayName : Name;
			var extraInfo =
				$"<b>{displayableNiceName}</b>" +
				$"\n{GetType().Name}" +
				$"\n{Name}.json";

			return this.DefaultEditorDisplayString(
				showType ? extraInfo : null,
				showFileName ? String.Format( "<b>{0}</b> - {1}.json", displayableNiceName, Name ) : null );
		}

        string mDisplayString = null;
        [MethodImpl(MethodImplOptions.NoInlining)]
		public override string ToString()
		{
            // Computed on the first call only. With a display name the label is "sword - Fire
            // Sword". Otherwise Name "a_b_c" yields the helper-formatted "a", an underscore, then
            // "b" and "c" formatted and joined by a space.
            if ( mDisplayString == null )
            {
                const String space = " ";
                if ( EditorDisplayName.Length > 0 )
                    mDisplayString = $"{Name}{space}-{space}{EditorDisplayName}";
                else
                {
                    string[] strs = Name.Split('_');
                    if ( strs.Length > 1 )
                        mDisplayString = $"{StringHelper.CapitalizeFirstLetterAndLowercaseRest( strs[0] )}_{string.Join( " ", strs.Skip( 1 ).Select( s => StringHelper.CapitalizeFirstLetterAndLowercaseRest( s ) ) )}";
                    else
                        mDisplayString = Name;
                }
            }
                return mDisplayString;
		}
	}
}
