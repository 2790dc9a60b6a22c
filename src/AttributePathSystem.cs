/*
 * Implements IPathSystem for attribute paths. Only '/' separates components, comparisons ignore
 * case ordinally, and a component may contain any character. Validity, normality and absoluteness
 * are decided by walking the path with SplitElementsEnumerator, which turns each run of separators
 * or of other characters into one element. Split instead yields components that keep their
 * trailing separator. StartsWith and RelativeTo work on character counts, with RelativeTo
 * expecting a root that StartsWith has accepted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Carbon.Core;

using PathProperty = Carbon.Core.PathProperty;
using TargetType = Carbon.Core.TargetType;

namespace Carbon.Attributes
{
    public class AttributePathSystem : IPathSystem
    {
        /// <summary>
        /// Shared instance; the nested enumerators call it for separator checks.
        /// </summary>
        public static readonly AttributePathSystem Default = new AttributePathSystem();
        /// <summary>
        /// The root path is the single separator "/".
        /// </summary>
        public static readonly Path<AttributePathSystem> Root = new Path<AttributePathSystem>(kSeparator + "");

        // AttributePath is not supporting filesystem paths.
        // We only need the forward slash since the other
        // separators are a babylon concept.
        public const char kSeparator = '/';

        /// <summary>
        /// Set to StringComparer.OrdinalIgnoreCase in the static constructor.
        /// </summary>
        static readonly StringComparer      sComparer;
        /// <summary>
        /// Used with CompareOptions.OrdinalIgnoreCase, so the invariant culture chosen here does
        /// not change results.
        /// </summary>
        static readonly CompareInfo         sCompareInfo;

        public StringComparer Comparer
        {
            get { return sComparer; }
        }

        public char DefaultSeparator
        {
            get { return kSeparator; }
        }

        public bool Equivalent(string pathA, string pathB)
        {
            // The whole strings must match ignoring case: "A/b" equals "a/B", but "a/b" and "a/b/"
            // differ because their lengths differ.
            return Equivalent(pathA, 0, pathA.Length, pathB, 0, pathB.Length);
        }

        public bool Equivalent(string pathA, int startIndexA, int countA, string pathB, int startIndexB, int countB)
        {
            int comparison = sCompareInfo.Compare( pathA, startIndexA, countA, 
                                                   pathB, startIndexB, countB, 
                                                   CompareOptions.OrdinalIgnoreCase );

            return comparison == 0;
        }

        public bool IsAbsolute(string path)
        {
            // Virtual paths are essentially URIs relative to an implicit root.
            foreach (var element in SplitElements(path))
            {
                // Any Parent ("..") or Self (".") element makes the path non-absolute. No leading
                // separator is required, so "a/b" is absolute while "a/../b" is not, and an empty
                // path has no elements and counts as absolute.
                if (!((element.Kind == PathElementKind.Separator) || (element.Kind == PathElementKind.Component)))
                    return false;
            }

            return true;
        }

        public bool IsExtensionSeparator(char c)
        {
            return c == '.';
        }

        /// <summary>
        /// Repeated separators such as "a//b" still count as normal. Only "." or ".." elements make
        /// a path non-normal.
        /// </summary>
        public bool IsNormal(string path)
        {
            foreach (var element in SplitElements(path))
            {
                switch (element.Kind)
                {
                    case PathElementKind.Component:
                        // Virtual elements have no rules about characters used.
                        break;

                    case PathElementKind.Parent:
                    case PathElementKind.Self:
                        return false;
                }
            }

            return true;
        }

        public bool IsPathSeparator(char c)
        {
            return c == kSeparator;
        }

        public bool IsValid(string path)
        {
            foreach (var element in SplitElements(path))
            {
                switch (element.Kind)
                {
                    case PathElementKind.Component:
                        // IsValidName always reports Component, so this check never fails and
                        // IsValid returns true for every path, including an empty one.
                        if (!IsValidName(path, element.StartIndex, element.Length).HasFlag(PathProperty.Component))
                            return false;

                        break;
                }
            }

            return true;
        }

        public PathProperty IsValidName(string name)
        {
            return IsValidName(name, 0, name.Length);
        }

        /// <summary>
        /// The name and range are not examined.
        /// </summary>
        public PathProperty IsValidName(string name, int startIndex, int count)
        {
            // Virtual elements have no rules about characters used.
            return PathProperty.Valid | PathProperty.Component;                
        }

        /// <summary>
        /// Traced: for path "/a/b" and root "/a", 2 becomes 3 and the result is "b". Root "/a/"
        /// also gives "b". The root must not be empty, and the path must be longer than the
        /// adjusted length or Substring throws.
        /// </summary>
        public string RelativeTo(string path, string rootPath)
        {
            int rootPathOffset = 0;
            int rootPathLength = rootPath.Length;

            // A root that does not end in a separator is taken as if it did, so the separator after
            // it is skipped and the relative path won't start with one.
            if (!IsPathSeparator(rootPath[rootPathLength - 1]))
                rootPathLength += 1;

            return path.Substring(rootPathOffset + rootPathLength);
        }

        public IEnumerable<string> Split(string path)
        {
            return new SplitEnumerable(path);
        }

        public IEnumerable<PathElement> SplitElements(string path)
        {
            return new SplitElementsEnumerable(path);
        }

        /// <summary>
        /// Examples: with root "/a", "/a/b" matches, while "/ab" and "/a" do not. With root "/a/",
        /// "/A/x" matches because case is ignored.
        /// </summary>
        public bool StartsWith(string path, string rootPath)
        {
            int pathLength = path.Length;
            int rootPathLength = rootPath.Length;
            
            // The whole root is compared. A root that does not end in a separator matches only a
            // path that continues with a separator after it, never one that goes on mid-component.
            if (!IsPathSeparator(rootPath[rootPathLength - 1]) &&
                ((pathLength <= rootPathLength) || !IsPathSeparator(path[rootPathLength])))
                return false;

            // This check matters only for a root that ends in a separator; for any other root, the
            // check above has already ensured the path is longer. It keeps Compare from reading
            // past the end of path.
            if (pathLength < rootPathLength)
                return false;

            // Only the first rootPathLength characters are compared. For a root without a trailing
            // separator, the separator that follows it was checked above.
            int comparison = sCompareInfo.Compare( path, 0, rootPathLength,
                                                   rootPath, 0, rootPathLength,
                                                   CompareOptions.OrdinalIgnoreCase );
            
            return comparison == 0;
        }

        public string ToPathString(string path)
        {
            // Attribute paths need no conversion, so the string is returned as given.
            return path;
        }

        static AttributePathSystem()
        {
            sComparer = StringComparer.OrdinalIgnoreCase;
            sCompareInfo = CompareInfo.GetCompareInfo(CultureInfo.InvariantCulture.Name);
        }

        #region Nested Types

        /// <summary>
        /// Each GetEnumerator call starts a fresh struct enumerator at the beginning of the path.
        /// </summary>
        public struct SplitEnumerable : IEnumerable<string>
        {
            #region Fields

            string                      mPath;

            #endregion

            #region Constructor

            internal SplitEnumerable(string path)
            {
                mPath = path;
            }

            #endregion

            #region Methods

            public SplitEnumerator GetEnumerator()
            {
                return new SplitEnumerator(mPath);
            }

            IEnumerator<string> IEnumerable<string>.GetEnumerator()
            {
                return GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            #endregion
        }

        /// <summary>
        /// Yields each component with its trailing separator. For "/a/b" it yields "/", "a/", "b".
        /// For "a//b" it yields "a/", "/", "b". An empty path yields nothing.
        /// </summary>
        public struct SplitEnumerator : IEnumerator<string>
        {
            #region Fields

            string          mPath;
            /// <summary>
            /// Null before the first MoveNext and again after the end has been reached.
            /// </summary>
            string          mCurrent;
            /// <summary>
            /// Index of the next unread character; it equals the path length once every component
            /// has been yielded.
            /// </summary>
            int             mIndex;

            #endregion

            #region Properties

            public string Current
            {
                get { return mCurrent; }
            }

            object System.Collections.IEnumerator.Current
            {
                get { return mCurrent; }
            }

            #endregion

            #region Constructor

            internal SplitEnumerator(string path)
            {
                mPath = path;
                mIndex = 0;
                mCurrent = default;
            }

            #endregion

            #region Methods

            public void Dispose()
                { }

            public bool MoveNext()
            {
                // If there's no string after this one, then we're done.
                int length = mPath.Length;

                // Because of the reset, a further MoveNext after returning false starts over from
                // the first component.
                if (mIndex == length)
                {
                    // Reset the enumerator without unboxing the struct.
                    Reset();
                    return false;
                }

                // Store information about the start of this path, and advance.
                int startIndex = mIndex;
                char c;

                // Find the next separator, or the end of the path.
                while ((mIndex < length) && !Default.IsPathSeparator(c = mPath[mIndex]))
                    mIndex += 1;

                // Included the ending token in the reported path.
                if (mIndex < length)
                    mIndex += 1;

                // Get a substring containing the path.
                mCurrent = mPath.Substring(startIndex, mIndex - startIndex);
                return true;
            }

            public void Reset()
            {
                mCurrent = default;
                mIndex = default;
            }

            #endregion
        }

        /// <summary>
        /// Each GetEnumerator call starts a fresh SplitElementsEnumerator at index 0.
        /// </summary>
        public struct SplitElementsEnumerable: IEnumerable<PathElement>
        {
            #region Fields

            string                      mPath;

            #endregion

            #region Constructor

            internal SplitElementsEnumerable(string path)
            {
                mPath = path;
            }

            #endregion

            #region Methods

            public SplitElementsEnumerator GetEnumerator()
            {
                return new SplitElementsEnumerator(mPath);
            }

            System.Collections.Generic.IEnumerator<PathElement> System.Collections.Generic.IEnumerable<PathElement>.GetEnumerator()
            {
                return GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            #endregion
        }

        /// <summary>
        /// CurrentString exists only on this struct type. Reading it requires the enumerator from
        /// the public GetEnumerator, not one obtained through IEnumerator&lt;PathElement&gt;.
        /// </summary>
        public struct SplitElementsEnumerator : IEnumerator<PathElement>
        {
            #region Fields

            string          mPath;
            PathElement     mCurrent;
            /// <summary>
            /// The text of the current element, kept alongside mCurrent so callers need not cut the
            /// substring again.
            /// </summary>
            string          mCurrentString;
            int             mIndex;

            #endregion

            #region Properties

            public PathElement Current
            {
                get { return mCurrent; }
            }

            object System.Collections.IEnumerator.Current
            {
                get { return mCurrent; }
            }

            public string CurrentString
            {
                get { return mCurrentString; }
            }

            #endregion

            #region Constructor

            internal SplitElementsEnumerator(string path)
            {
                mPath = path;
                mCurrent = default;
                mCurrentString = default;
                mIndex = 0;
            }

            #endregion

            #region Methods

            public void Dispose()
                { }

            /// <summary>
            /// Yields one element a step: a run of separators is a Separator, ".." a Parent, "." a
            /// Self, any other run a Component. For "a/../b" it yields "a", "/", "..", "/", "b".
            /// </summary>
            public bool MoveNext()
            {
                int length = mPath.Length;

                // At the end of the path the state is reset, as SplitEnumerator does.
                if (mIndex == length)
                {
                    // Reset the enumerator without unboxing the struct.
                    Reset();
                    return false;
                }

                // Advance over a run of separators, or over a run of anything else.
                int startIndex = mIndex;
                // The first character decides whether this element is a run of separators or a run
                // of other characters.
                bool separator = Default.IsPathSeparator(mPath[mIndex]);

                // For "a//b" starting at index 1, both slashes are consumed, producing one
                // Separator element of length 2.
                while ((mIndex < length) && (Default.IsPathSeparator(mPath[mIndex]) == separator))
                    mIndex += 1;

                mCurrentString = mPath.Substring(startIndex, mIndex - startIndex);

                // Only exact matches count: "..." or "..a" is a Component, and a separator run is
                // never Parent or Self.
                PathElementKind kind = separator                ? PathElementKind.Separator :
                                       (mCurrentString == "..") ? PathElementKind.Parent :
                                       (mCurrentString == ".")  ? PathElementKind.Self :
                                                                  PathElementKind.Component;

                // StartIndex and Length point into the original path, which is how IsValid passes
                // the component range to IsValidName.
                mCurrent = new PathElement { Kind = kind, StartIndex = startIndex, Length = mIndex - startIndex };
                return true;
            }

            public void Reset()
            {
                mCurrent = default;
                mCurrentString = default;
                mIndex = default;
            }

            #endregion
        }

        #endregion
    }
}
