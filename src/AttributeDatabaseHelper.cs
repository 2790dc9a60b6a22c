using System;
using System.Collections.Generic;
using System.Linq;
using Carbon.Core;
using Carbon.Core.Collections;
using Carbon.Localization;

namespace Carbon.Attributes
{
	public class AttributeDatabaseHelper
	{
		/// <summary>
		/// Sized for the expected number of distinct record types so the shared counting dictionary
		/// rarely has to grow.
		/// </summary>
		private const int sUniqueTypeEstimate = 200;
		/// <summary>
		/// Static and shared, so BuildTypeIndex is not reentrant; it must be empty on entry and is
		/// cleared on exit.
		/// </summary>
		private static readonly Dictionary<Type, int> sTypeCountScratchpad = new Dictionary<Type, int>(sUniqueTypeEstimate);

		public static Comparison<ObjectBase> sObjectBaseComparer = CompareObjectBase;
		private static int CompareObjectBase(ObjectBase first, ObjectBase second)
			=> first.ID.CompareTo(second.ID);


		public static void BuildTypeIndex(Dictionary<Suid, ObjectBase> objectsBySuid, Dictionary<Type, ObjectBase[]> objectsByType)
		{
			// First pass: Calculate the size of each sub-array
			foreach (var o in objectsBySuid.Values)
			{
				var objectType = o.AttributeType;
				if (!sTypeCountScratchpad.ContainsKey(objectType))
					sTypeCountScratchpad[objectType] = 1;
				else
					sTypeCountScratchpad[objectType]++;
			}

			// Initialize the output arrays
			foreach (var kvp in sTypeCountScratchpad)
				objectsByType.Add(kvp.Key, new ObjectBase[kvp.Value]);

			foreach (var o in objectsBySuid.Values)
			{
				// Second pass: Populate the arrays
				var objectType = o.AttributeType;
				var objectsOfType = objectsByType[objectType];
                // Post-decrement fills each array front to back: with 3 records of a type, counts
                // 3, 2, 1 give slots 0, 1, 2.
                var scratchpadCount = sTypeCountScratchpad[objectType]--;
				var typeIndex = objectsOfType.Length - scratchpadCount;
				objectsOfType[typeIndex] = o;
			}

			// Third pass: sort
			foreach (var kvp in objectsByType)
				Array.Sort(kvp.Value, sObjectBaseComparer);

			// Clear the scratchpad
			sTypeCountScratchpad.Clear();
		}

		/// <summary>
		/// Puts the object into its type's array in place of any record with the same ID, keeping
		/// the array sorted as BuildTypeIndex leaves it.
		/// </summary>
		public static void AddToTypeIndex(Dictionary<Type, ObjectBase[]> objectsByType, ObjectBase obj)
		{
			objectsByType.TryGetValue(obj.AttributeType, out var objects);
			var result = (objects ?? EmptyArray<ObjectBase>.Empty).Where(o => o.ID != obj.ID).Append(obj).ToArray();
			Array.Sort(result, sObjectBaseComparer);
			objectsByType[obj.AttributeType] = result;
		}
	}
}
