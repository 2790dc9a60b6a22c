/*
 * Tests EditableObjectDepthFirstTraversal on a weapon record. The constructor sets up the shared
 * graph: mWeapon has damage 5, a Stats with power 3 and levels 7 and 8, and its Parts item and
 * Upgrade both point at mTarget, which has damage 9. Default literals are excluded for every test.
 * Walk runs one traversal and keeps only ints, records and Stats, in preorder, so each test can
 * compare a short list. Tests cover pairing of preorder and postorder calls, pruning with
 * ExcludeChildren, BreakTraversal and type or object exclusions, Reset, writing values back
 * through nodes, and EditableCollectionInfo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Carbon.Core.Collections;
using Xunit;

namespace Carbon.Attributes.Tests
{
    public class TraversalTests
    {
        /// <summary>
        /// mTarget is reached twice. The first time, through Parts, its damage 9 is walked. The
        /// second time, through Upgrade, the node itself is reported without walking its fields
        /// again.
        /// </summary>
        readonly WeaponAttributes mTarget = Records.Make<WeaponAttributes>(2);
        readonly WeaponAttributes mWeapon = Records.Make<WeaponAttributes>(1);
        readonly EditableObjectDepthFirstTraversal mTraversal = new EditableObjectDepthFirstTraversal();

        public TraversalTests()
        {
            mTarget.Damage = 9;
            mWeapon.Damage = 5;
            mWeapon.Stats = new Stats { Power = 3 };
            mWeapon.Levels = new[] { 7, 8 };
            mWeapon.Parts.Add(Reference.CreateReferenceTo(mTarget));
            mWeapon.Upgrade = Reference.CreateReferenceTo(mTarget);
            mTraversal.ExcludeDefaultLiterals();
        }

        /// <summary>The ints and objects the walk reports, in order.</summary>
        List<object> Walk(Action<EditableObjectDepthFirstTraversal.Node> hook = null)
        {
            var visits = new List<object>();
            mTraversal.Traverse(new EditableRootValue(mWeapon), node =>
            {
                // References, arrays and other values are left out so that the expected lists stay
                // short.
                if (node.ContainedValue is int || node.ContainedValue is ObjectBase || node.ContainedValue is Stats)
                    visits.Add(node.ContainedValue is int number ? (object)number : node.ContainedValue);
                hook?.Invoke(node);
            });
            return visits;
        }

        [Fact]
        public void A_walk_visits_fields_items_and_linked_objects_depth_first()
        {
            var pre = new List<EditableObjectDepthFirstTraversal.Node>();
            var post = new List<int>();
            var referenceItemDeclaredAs = typeof(void);
            mTraversal.Traverse(new EditableRootValue(mWeapon), node =>
            {
                if (node.ContainedType == typeof(Reference<WeaponAttributes>) && node.Value is EditableCollectionItemValue)
                    referenceItemDeclaredAs = node.Value.DeclarationType;
                pre.Add(node);
                // The index returned by the preorder call is handed to the matching postorder
                // call. That pairing lets the test check each node closes with the same value,
                // with the root closing last at index 0.
                return pre.Count - 1;
            }, (node, index) =>
            {
                Assert.Same(pre[index].ContainedValue, node.ContainedValue);
                post.Add(index);
            });

            Assert.Equal(pre.Count, post.Count);
            Assert.Equal(0, post.Last());
            // Items of Parts are declared as object, matching the object item type
            // EditableCollectionInfo gives Collection<int>.
            Assert.Equal(typeof(object), referenceItemDeclaredAs);
            Assert.Contains(pre, n => n.ContainedType == typeof(Stats));
            Assert.Equal(new object[] { mWeapon, 5, mWeapon.Stats, 3, 7, 8, mTarget, 9, mTarget }, Walk());
            // Repeated walks give the same list, so visited state does not carry over between
            // Traverse calls.
            Assert.Equal(Walk(), Walk());
        }

        [Fact]
        public void Exclusions_and_breaks_prune_the_walk()
        {
            Assert.Equal(new object[] { mWeapon, 5, mWeapon.Stats, 3, mTarget, 9, mTarget },
                Walk(node => { if (node.ContainedValue is int[]) node.ExcludeChildren(); }));
            Assert.Equal(new object[] { mWeapon, 5, mWeapon.Stats, 3 },
                Walk(node => { if (Equals(node.ContainedValue, 3)) mTraversal.BreakTraversal(); }));
            Assert.Equal(new object[] { mWeapon, 5, mWeapon.Stats, 3, 7, 8, mTarget, 9, mTarget }, Walk());

            var post = new List<object>();
            mTraversal.Traverse(new EditableRootValue(mWeapon), node => { if (Equals(node.ContainedValue, 3)) mTraversal.BreakTraversal(); },
                node => post.Add(node.ContainedValue));
            // After a break, postorder is skipped for the breaking node and its open ancestors;
            // only 5, already finished, got its postorder call.
            Assert.Equal(new[] { 5 }, post.OfType<int>());
            Assert.DoesNotContain(mWeapon.Stats, post);
            Assert.DoesNotContain(mWeapon, post);

            post.Clear();
            mTraversal.Traverse(new EditableRootValue(mWeapon), postorderOp: node =>
            {
                if (node.ContainedValue is int number) post.Add(number);
                // Excluding Stats after its postorder call comes too late to drop 3, which is
                // still in the list below.
                if (node.ContainedValue is Stats) mTraversal.ExcludeType(typeof(Stats));
            });
            Assert.Equal(new object[] { 5, 3, 7, 8, 9 }, post);

            mTraversal.ExcludeType(typeof(Stats));
            mTraversal.ExcludeObject(mTarget);
            // Excluded types and objects are still reported as nodes, but their contents are not
            // walked: 3 and 9 are missing while Stats and mTarget remain.
            Assert.Equal(new object[] { mWeapon, 5, mWeapon.Stats, 7, 8, mTarget, mTarget }, Walk());

            mTraversal.Reset();
            // Reset clears every exclusion, including default literals, so those are excluded
            // again.
            mTraversal.ExcludeDefaultLiterals();
            mTraversal.ExcludeTypes(new[] { typeof(WeaponAttributes) });
            // With WeaponAttributes excluded, the root is reported and nothing beneath it is
            // walked.
            Assert.Equal(new object[] { mWeapon }, Walk());

            mTraversal.Reset();
            mTraversal.ExcludeDefaultLiterals();
            mTraversal.ExcludeObjects(new object[] { mWeapon.Stats });
            Assert.Equal(new object[] { mWeapon, 5, mWeapon.Stats, 7, 8, mTarget, 9, mTarget }, Walk());

        }

        [Fact]
        public void Literals_are_walked_into_unless_excluded_and_cycles_are_walked_once()
        {
            var literalChildren = new List<Type>();
            var traversal = new EditableObjectDepthFirstTraversal();
            // Without ExcludeDefaultLiterals, the walk goes into a Suid and reaches its ulong.
            traversal.Traverse(new EditableRootValue(mWeapon.Owner), node => literalChildren.Add(node.ContainedType));
            Assert.Equal(new[] { typeof(Suid), typeof(ulong) }, literalChildren.Take(2));

            mWeapon.Upgrade = Reference.CreateReferenceTo(mWeapon);
            mWeapon.Parts.Clear();
            // When mWeapon points at itself, it is reported once more at the end, and the cycle is
            // not walked a second time.
            Assert.Equal(new object[] { mWeapon, 5, mWeapon.Stats, 3, 7, 8, mWeapon }, Walk());
        }

        [Fact]
        public void Setting_a_node_value_writes_through_to_its_field_or_slot()
        {
            var replacement = Reference.CreateReferenceTo(mWeapon);
            mTraversal.Traverse(new EditableRootValue(mWeapon), node =>
            {
                // SetValue writes through to the property, the array slot or the collection item
                // that the node came from.
                if (Equals(node.ContainedValue, 5)) node.Value.SetValue(50);
                if (Equals(node.ContainedValue, 8)) node.Value.SetValue(80);
                if (node.Value is EditableCollectionItemValue && node.ContainedValue is Reference) node.Value.SetValue(replacement);
            });

            Assert.Equal(50, mWeapon.Damage);
            Assert.Equal(new[] { 7, 80 }, mWeapon.Levels);
            Assert.Same(replacement, Assert.Single(mWeapon.Parts));
        }

        [Fact]
        public void Collection_infos_fit_arrays_lists_and_generic_only_lists()
        {
            var arrayInfo = EditableCollectionInfo.GetEditableCollection(typeof(int[]));
            var listInfo = EditableCollectionInfo.GetEditableCollection(typeof(Collection<int>));
            var genericOnlyInfo = EditableCollectionInfo.GetEditableCollection(typeof(ArraySegment<int>));

            // Collection<int> reports object as its item type, while ArraySegment<int>, reached
            // only through generic interfaces, reports int.
            Assert.Equal((typeof(int), typeof(object), typeof(int)), (arrayInfo.ItemType, listInfo.ItemType, genericOnlyInfo.ItemType));
            // The count covers the segment's three items, not the four in its backing array.
            Assert.Equal(3, genericOnlyInfo.GetCount(new ArraySegment<int>(new[] { 1, 2, 3, 4 }, 1, 3)));
            Assert.Null(EditableCollectionInfo.GetEditableCollection(typeof(Stats)));

            var array = new[] { 1 };
            // For arrays, SetAllItems returns a new array of the new length. Lists are refilled in
            // place, and the same instance is returned.
            Assert.Equal(new[] { 4, 5 }, arrayInfo.SetAllItems(array, new List<object> { 4, 5 }));
            var list = new Collection<int> { 1 };
            Assert.Same(list, listInfo.SetAllItems(list, new List<object> { 4, 5 }));
            Assert.Equal(new[] { 4, 5 }, list);
            var genericList = new List<int> { 1 };
            EditableCollectionInfo.GetEditableCollection(typeof(IList<int>)).SetAllItems(genericList, new List<object> { 6 });
            Assert.Equal(new[] { 6 }, genericList);
        }
    }
}
