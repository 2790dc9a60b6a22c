/*
 * Walks a tree of EditableValue nodes depth first. On each node it calls an optional preorder
 * hook, then descends into the referenced object, the collection items or the editable members,
 * then calls an optional postorder hook. Hooks steer the walk through Node.ExcludeChildren, the
 * Exclude methods and BreakTraversal; these set response flags and exclusion sets that
 * TraverseInternal reads right after each hook. Child wrappers come from per-kind stacks and go
 * back when their level finishes. The walk's current node, flags and visited set live in fields,
 * so an instance runs one walk at a time, and exclusions persist across walks until Reset.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Carbon.Core;
using Carbon.Core.Collections;
using Carbon.Core.Numerics;
using Numerics = Carbon.Core.Numerics;

namespace Carbon.Attributes
{
    // NOTE: EditableObjectDepthFirstTraversal

    // This code supports a depth-first traversal of an EditableObject. The entry point is the
    // 'Traverse' function. This type does not support recursive traversal. This means the 'Traverse'
    // function is not re-entrant which means you may not call traverse while inside a pre or post oder
    // operation. You should also not cache any EditableValue references as the reference will be reset
    // as soon as the traversal completes. In short, the traverse will release convenient wrapper types
    // back into pools so the wrappers can be reused, this makes the traversal code fast and memory
    // efficient. In order to get this efficiency, we need to play fast and loose with traversals.

    // Useful helpers are:
    //
    // ExcludeDefaultLiterals:
    //
    // Excludes all types for which a contained value is copied on assignment such as booleans and
    // enums.
    //
    // ExcludeObject/ExcludeObjects:
    //
    // Stop traversation when this value is reached.
    //
    // ExcludeType/ExcludeTypes:
    //
    // Stop traversation when any object of provided type is reached.
    //
    // BreakTraversal:
    //
    // Stop traversating.

    // NOTE: EditableObjectDepthFirstTraversal

    // The inner code could be modified to support to wide-first traversal.

    public sealed class EditableObjectDepthFirstTraversal
    {
        /// <summary>
        /// A per-hook snapshot of one node. ContainedType is the runtime type for an unsealed class
        /// with a non-null value, and otherwise the declared type. Value may be a pooled wrapper
        /// that is reused for the next sibling.
        /// </summary>
        public struct Node
        {
            public readonly EditableObjectDepthFirstTraversal Context;
            public readonly EditableValue Value;
            public readonly Type ContainedType;
            public readonly object ContainedValue;

            public Node(EditableObjectDepthFirstTraversal context, EditableValue value, Type containedType, object containedValue)
            {
                Context = context;
                Value = value;
                ContainedType = containedType;
                ContainedValue = containedValue;
            }

            /// <summary>
            /// Has effect only from the preorder hook. From postorder the children have already
            /// been walked, and the flag is cleared when the next node starts.
            /// </summary>
            public void ExcludeChildren()
            {
                Context.ExcludeChildrenOfCurrentNode();
            }
        }

        /// <summary>
        /// Exact types treated as leaves when ExcludeDefaultLiterals is on. IsDefaultLiteral also
        /// counts every enum, while types not in the set, such as int?, do not count.
        /// </summary>
        public static readonly ICollection<Type> kDefaultLiteralTypes = new HashSet<Type>(new Type[] {
            // Primitive
            typeof(bool),
            typeof(char),
            typeof(sbyte),
            typeof(byte),
            typeof(short),
            typeof(ushort),
            typeof(int),
            typeof(uint),
            typeof(long),
            typeof(ulong),
            typeof(float),
            typeof(double),
            typeof(decimal),
            typeof(string),
            typeof(Guid),

            // Carbon Core
            typeof(Numerics.Q64.Real),
            typeof(Numerics.Q64.Vector2),
            typeof(Numerics.Q64.Vector3),
            typeof(IntRect),
            typeof(IntVector2),
            typeof(Colour),
            typeof(Suid),
        });

        /// <summary>
        /// One stack per wrapper kind. Each nested level of the walk pops at most one wrapper of
        /// each kind and pushes it back when that level completes normally.
        /// </summary>
        private Stack<EditableReferenceValue> mReferenceWrapperPool = new Stack<EditableReferenceValue>();
        private Stack<EditableObject> mObjectWrapperPool = new Stack<EditableObject>();
        private Stack<EditableMemberValue> mMemberValuePool = new Stack<EditableMemberValue>();
        private Stack<EditableCollection> mCollectionWrapperPool = new Stack<EditableCollection>();
        private Stack<EditableCollectionItemValue> mItemValuePool = new Stack<EditableCollectionItemValue>();

        private HashSet<Type> mExcludeTypes = new HashSet<Type>();
        /// <summary>
        /// Both sets compare by reference, so distinct objects that are Equal are tracked
        /// separately. The visited set is emptied after each walk, while the exclusions stay.
        /// </summary>
        private HashSet<object> mExcludeObjects = new HashSet<object>(ReferenceEqualityComparer.Default);
        private HashSet<object> mVisitedValues = new HashSet<object>(ReferenceEqualityComparer.Default);

        private bool mExcludeDefaultLiterals;

        /// <summary>
        /// The non-generic Traverse stores the caller's actions here. The cached wrappers below
        /// call through these fields, so they are built once yet run each call's own actions.
        /// </summary>
        private Action<Node> mNoContextPreorderOp;
        private Action<Node> mNoContextPostorderOp;
        private Func<Node, int> mNoContextPreorderWrapper;
        private Action<Node, int> mNoContextPostorderWrapper;

        /// <summary>
        /// Set just before each hook, so Exclude calls made from inside the hook can tell whether
        /// they hit the node being visited.
        /// </summary>
        private Type mCurrentNodeContainedType;
        private object mCurrentNodeContainedValue;

        /// <summary>
        /// Written by hooks and read by TraverseInternal right after the hook returns.
        /// </summary>
        private bool mResponseExcludeChildrenOfCurrentNode;
        private bool mResponseBreakTraversal;

        public EditableObjectDepthFirstTraversal()
        {
        }

        public void ExcludeDefaultLiterals()
        {
            mExcludeDefaultLiterals = true;
        }

        public static bool IsDefaultLiteral(Type type)
        {
            return type.IsEnum || kDefaultLiteralTypes.Contains(type);
        }

        /// <summary>
        /// Called from a node's preorder hook with that node's own instance, this prunes its
        /// children at once. Either way, later nodes holding the same instance are not descended
        /// into.
        /// </summary>
        public void ExcludeObject(object obj)
        {
            mExcludeObjects.Add(obj);
            if (mCurrentNodeContainedValue == obj)
            {
                ExcludeChildrenOfCurrentNode();
            }
        }

        public void ExcludeObjects(IEnumerable<object> objs)
        {
            foreach (object obj in objs)
            {
                mExcludeObjects.Add(obj);
            }

            if (mExcludeObjects.Contains(mCurrentNodeContainedValue))
            {
                ExcludeChildrenOfCurrentNode();
            }
        }

        /// <summary>
        /// Matching is by exact type, so excluding a base class does not prune nodes whose runtime
        /// type is a subclass.
        /// </summary>
        public void ExcludeType(Type type)
        {
            if (mCurrentNodeContainedType == type)
            {
                ExcludeChildrenOfCurrentNode();
            }
            mExcludeTypes.Add(type);
        }

        public void ExcludeTypes(IEnumerable<Type> types)
        {
            foreach (Type type in types)
            {
                mExcludeTypes.Add(type);
            }

            if (mExcludeTypes.Contains(mCurrentNodeContainedType))
            {
                ExcludeChildrenOfCurrentNode();
            }
        }

        /// <summary>
        /// The flag is cleared when each walk starts, so a call made between walks has no effect on
        /// the next one.
        /// </summary>
        public void BreakTraversal()
        {
            mResponseBreakTraversal = true;
        }

        internal void ExcludeChildrenOfCurrentNode()
        {
            mResponseExcludeChildrenOfCurrentNode = true;
        }

        /// <summary>
        /// Also removes types that literal mode added to the exclusion set. Pools and hooks are
        /// left as they are.
        /// </summary>
        public void Reset()
        {
            mExcludeDefaultLiterals = false;
            mExcludeTypes.Clear();
            mExcludeObjects.Clear();
        }

        /// <summary>
        /// Adapts Action hooks to the generic walk, using an int context that is always 0. A
        /// missing hook is passed as null, so the walk skips invoking it.
        /// </summary>
        public void Traverse(EditableValue value, Action<Node> preorderOp = null, Action<Node> postorderOp = null)
        {
            mNoContextPreorderOp = preorderOp;
            mNoContextPostorderOp = postorderOp;

            if (mNoContextPreorderOp != null && mNoContextPreorderWrapper == null)
            {
                mNoContextPreorderWrapper = node =>
                {
                    mNoContextPreorderOp.Invoke(node);
                    return 0;
                };
            }

            if (mNoContextPostorderOp != null && mNoContextPostorderWrapper == null)
            {
                mNoContextPostorderWrapper = (node, i) =>
                {
                    mNoContextPostorderOp.Invoke(node);
                };
            }

            Traverse(
                value,
                mNoContextPreorderOp != null ? mNoContextPreorderWrapper : null,
                mNoContextPostorderOp != null ? mNoContextPostorderWrapper : null);

            // Both hooks are cleared, so the caller's delegates are not kept after the walk.
            mNoContextPreorderOp = null;
            mNoContextPostorderOp = null;
        }

        /// <summary>
        /// Whatever preorderOp returns for a node is handed to postorderOp for that same node, for
        /// example a depth or a parent record. With no preorder hook, postorder receives
        /// default(TNodeContext).
        /// </summary>
        public void Traverse<TNodeContext>(EditableValue value, Func<Node, TNodeContext> preorderOp = null, Action<Node, TNodeContext> postorderOp = null)
        {
            mResponseBreakTraversal = false;
            TraverseInternal(value, preorderOp, postorderOp);
            // Clearing the visited set lets the next walk revisit the same objects.
            mVisitedValues.Clear();
            mCurrentNodeContainedType = null;
            mCurrentNodeContainedValue = null;
            mResponseBreakTraversal = true;
        }

        #region Internal Code

        private void TraverseInternal<TNodeContext>(EditableValue value, Func<Node, TNodeContext> preorderOp, Action<Node, TNodeContext> postorderOp)
        {
            TNodeContext preorderOpCtx = default(TNodeContext);
            Type declaredType = value.DeclarationType;
            object containedValue = value.GetValue();
            bool repeatVisit = false;

            // For an unsealed class the runtime type replaces the declared one. A member declared
            // as a base type but holding a subclass is therefore walked with the subclass's
            // members and collection info.
            if (declaredType.IsClass && containedValue != null)
            {
                if (declaredType.IsSealed == false)
                {
                    declaredType = containedValue.GetType();
                }

                // The code will follow back references and an object might be traversed
                // more than once. To prevent this, objects are recorded as they are visited
                // and recursive traversals are prevented.

                if (mVisitedValues.Add(containedValue) == false)
                {
                    // A repeat visit still gets both hooks, but its children are not walked. For a
                    // cycle A to B to A, the second A is reported as a leaf.
                    repeatVisit = true;
                }
            }

            // Cleared for every node, so a flag that an earlier node's postorder hook left set does
            // not prune this one.
            mResponseExcludeChildrenOfCurrentNode = false;

            if (preorderOp != null)
            {
                mCurrentNodeContainedType = declaredType;
                mCurrentNodeContainedValue = containedValue;
                Node node = new Node(this, value, declaredType, containedValue);
                preorderOpCtx = preorderOp.Invoke(node);
                // A break requested in preorder skips this node's children and its postorder hook.
                // Each ancestor returns as soon as it sees the flag.
                if (mResponseBreakTraversal)
                {
                    return;
                }
            }

            // Any one of these conditions prunes the children: a hook request, a repeat visit, a
            // null value, an excluded instance or an excluded type.
            bool shouldTraverseChildren =
                (
                    mResponseExcludeChildrenOfCurrentNode ||
                    repeatVisit ||
                    containedValue == null ||
                    mExcludeObjects.Contains(containedValue) ||
                    mExcludeTypes.Contains(declaredType)
                ) == false;

            // Literal mode is applied after the preorder hook, so literal nodes are still
            // reported. Their type is added to the exclusion set, so later nodes of that type are
            // pruned by the plain lookup, and it stays excluded until Reset.
            if (shouldTraverseChildren && mExcludeDefaultLiterals && IsDefaultLiteral(declaredType))
            {
                mExcludeTypes.Add(declaredType);
                shouldTraverseChildren = false;
            }

            if (shouldTraverseChildren)
            {
                TraverseChildrenInternal(value, declaredType, containedValue, preorderOp, postorderOp);
                // A break below this node skips its postorder hook as well.
                if (mResponseBreakTraversal)
                {
                    return;
                }
            }

            if (postorderOp != null)
            {
                mCurrentNodeContainedType = declaredType;
                mCurrentNodeContainedValue = containedValue;
                mResponseExcludeChildrenOfCurrentNode = false;
                Node node = new Node(this, value, declaredType, containedValue);
                postorderOp.Invoke(node, preorderOpCtx);
                if (mResponseBreakTraversal)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Tries three child kinds in order. A Reference type gets one child, the referenced
        /// object; a collection gets one child per index; anything else gets one child per editable
        /// member. A type that matches none of them has no children.
        /// </summary>
        private void TraverseChildrenInternal<TNodeContext>(EditableValue value, Type containedType, object containedValue, Func<Node, TNodeContext> preorderOp, Action<Node, TNodeContext> postorderOp)
        {
            // References objects case:
            if (EditableReferenceValue.kReferenceType.IsAssignableFrom(containedType))
            {
                // The wrapper's value is the referenced object. It is null for an unresolved lazy
                // reference, which therefore has no children.
                EditableReferenceValue editableRefWrapper = AcquireReferenceWrapper(value);
                TraverseInternal(editableRefWrapper, preorderOp, postorderOp);
                ReleaseReferenceWrapper(editableRefWrapper);
                return;
            }

            // Collections case
            EditableCollectionInfo containedCollectionInfo = EditableCollectionInfo.GetEditableCollection(containedType);
            if (containedCollectionInfo != null)
            {
                EditableCollection editableCollection = AcquireCollectionWrapper(value, containedCollectionInfo);
                EditableCollectionItemValue itemValue = AcquireItemValue(editableCollection);

                // The count is read again on each iteration, so a hook that grows or shrinks the
                // collection changes how far the loop goes. A count of 3 visits indices 0, 1 and
                // 2.
                for (int i = 0; i < containedCollectionInfo.GetCount(containedValue); i++)
                {
                    // One item wrapper is moved from index to index, so a Node.Value seen for
                    // index 0 refers to index 1 after the next step.
                    ApplyItemValue(itemValue, i);
                    TraverseInternal(itemValue, preorderOp, postorderOp);

                    if (mResponseBreakTraversal)
                    {
                        return;
                    }
                }

                ReleaseItemValue(itemValue);
                ReleaseCollectionWrapper(editableCollection);

                return;
            }

            // Object members
            IReadOnlyList<EditableMemberInfo> editableMemberInfos = EditableMemberInfo.GetEditableMembers(containedType);
            if (editableMemberInfos != null && editableMemberInfos.Count > 0)
            {
                EditableObject editableObject = AcquireObjectWrapper(value, editableMemberInfos);
                EditableMemberValue memberValue = AcquireMemberValue(editableObject);

                foreach (EditableMemberInfo editableMember in editableMemberInfos)
                {
                    // As with items, one member wrapper is rebound to each member in turn.
                    ApplyMemberValue(memberValue, editableMember);
                    TraverseInternal(memberValue, preorderOp, postorderOp);

                    if (mResponseBreakTraversal)
                    {
                        return;
                    }
                }

                ReleaseMemberValue(memberValue);
                ReleaseObjectWrapper(editableObject);
            }
        }

        #endregion

        #region Wrapper Pools

        /// <summary>
        /// Pops a pooled wrapper or creates one, then binds it to the parent value whose Reference
        /// it will read.
        /// </summary>
        private EditableReferenceValue AcquireReferenceWrapper(EditableValue value)
        {
            EditableReferenceValue wrapper;

            if (mReferenceWrapperPool.Count > 0)
            {
                wrapper = mReferenceWrapperPool.Pop();
            }
            else
            {
                wrapper = new EditableReferenceValue();
            }

            wrapper.Initialize(value);
            return wrapper;
        }

        /// <summary>
        /// Reset clears the wrapper's parent and caches before pooling, so the next Initialize
        /// starts clean.
        /// </summary>
        private void ReleaseReferenceWrapper(EditableReferenceValue referenceWrapper)
        {
            referenceWrapper.Reset();
            mReferenceWrapperPool.Push(referenceWrapper);
        }

        /// <summary>
        /// Rebinds a pooled wrapper to the value and its member list. With an empty pool, it
        /// constructs a new one from the value.
        /// </summary>
        private EditableObject AcquireObjectWrapper(EditableValue value, IReadOnlyList<EditableMemberInfo> memberInfos)
        {
            if (mObjectWrapperPool.Count > 0)
            {
                EditableObject editObject = mObjectWrapperPool.Pop();
                editObject.Initialize(value, memberInfos);
                return editObject;
            }
            else
            {
                return new EditableObject(value);
            }
        }

        private void ReleaseObjectWrapper(EditableObject objectWrapper)
        {
            objectWrapper.Reset();
            mObjectWrapperPool.Push(objectWrapper);
        }

        /// <summary>
        /// The member wrapper is tied to its host object here, and to one member per step in
        /// ApplyMemberValue.
        /// </summary>
        private EditableMemberValue AcquireMemberValue(EditableObject hostValue)
        {
            EditableMemberValue editMemberValue;
            if (mMemberValuePool.Count > 0)
            {
                editMemberValue = mMemberValuePool.Pop();
            }
            else
            {
                editMemberValue = new EditableMemberValue();
            }
            editMemberValue.InitializeParent(hostValue);

            return editMemberValue;
        }

        private void ReleaseMemberValue(EditableMemberValue memberValue)
        {
            memberValue.Reset();
            mMemberValuePool.Push(memberValue);
        }

        private void ApplyMemberValue(EditableMemberValue memberValue, EditableMemberInfo member)
        {
            memberValue.InitializeMember(member);
        }

        private EditableCollection AcquireCollectionWrapper(EditableValue hostValue, EditableCollectionInfo collectionInfo)
        {
            if (mCollectionWrapperPool.Count > 0)
            {
                EditableCollection editCollection = mCollectionWrapperPool.Pop();
                editCollection.Initialize(hostValue, collectionInfo);
                return editCollection;
            }
            else
            {
                return new EditableCollection(hostValue);
            }
        }

        private void ReleaseCollectionWrapper(EditableCollection collectionWrapper)
        {
            collectionWrapper.Reset();
            mCollectionWrapperPool.Push(collectionWrapper);
        }

        /// <summary>
        /// The item wrapper is tied to the collection host here, and to one index per step in
        /// ApplyItemValue.
        /// </summary>
        private EditableCollectionItemValue AcquireItemValue(EditableCollection host)
        {
            EditableCollectionItemValue editItemValue;
            if (mItemValuePool.Count > 0)
            {
                editItemValue = mItemValuePool.Pop();
            }
            else
            {
                editItemValue = new EditableCollectionItemValue();
            }
            editItemValue.InitializeHost(host);

            return editItemValue;
        }

        private void ReleaseItemValue(EditableCollectionItemValue itemValue)
        {
            itemValue.Reset();
            mItemValuePool.Push(itemValue);
        }

        private void ApplyItemValue(EditableCollectionItemValue itemValue, int i)
        {
            itemValue.InitializeIndex(i);
        }

        #endregion
    }
}
