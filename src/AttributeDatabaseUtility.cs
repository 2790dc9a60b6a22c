/*
 * Runs the load-time passes over an attribute database: binding each record's Reference fields to
 * loaded objects, loading lazy references on demand, calling OnLoad on IPostProcessed records and
 * running database post-processors. Reference resolution walks each record depth-first and reports
 * unresolved IDs as failures instead of throwing. TryGetAttributeId reads a record's ID from the
 * tail of its serialized text without a full parse.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Threading;
using Carbon.Core;
using Carbon.Core.Collections;
using Carbon.Localization;

namespace Carbon.Attributes
{
	public static class AttributeDatabaseUtility
	{
		/// <summary>
		/// Cached so each traversal node can be tested with IsAssignableFrom, which also matches
		/// subclasses of Reference.
		/// </summary>
		public static readonly Type kReferenceType = ReflectionTypeHelpers.GetType<Reference>.kType;

		/// <summary>
		/// Asserts that the database has loaded its types, as a record's OnLoad expects.
		/// </summary>
		public static void AssertDone(this IAttributeDatabase database, string tag)
		{
			Debug.fAssert(database.Types != null, $"[{tag}] The attribute database is not loaded.");
		}

		public static IEnumerable<AttributeLoadFailure> ResolveReferences(IAttributeDatabase database)
		{
			var failures = new ConcurrentBag<AttributeLoadFailure>();
			// Holds a missing-ID list for reuse; a list is handed back only when it stayed empty,
			// because a non-empty one is passed into the failure record.
			List<Suid> allRefs = null;
			foreach (var item in database.GetAll())
			{
				var scratchRefs = Interlocked.Exchange(ref allRefs, null) ?? new List<Suid>();
				ResolveReferencesForObject(database, item, scratchRefs);
				if (scratchRefs.Count > 0)
				{
					failures.Add(new AttributeLoadMissingReferencesFailure(item.Path, item.ID, item,
						$"{scratchRefs.Count} reference(s) could not be resolved for {item.Name} (ID {item.ID})",
						scratchRefs));
				}
				else
				{
					allRefs = scratchRefs;
					Thread.MemoryBarrier();
				}
			}

			return failures;
		}

		public static void ResolveReferencesForObject(IAttributeDatabase database, ObjectBase root, List<Suid> missingRefs = null)
		{
			var traversal = new EditableObjectDepthFirstTraversal();
			traversal.ExcludeDefaultLiterals();
			traversal.Traverse(new EditableRootValue(root), node =>
			{
				var containedType = node.ContainedType;
				if (kReferenceType.IsAssignableFrom(containedType))
				{
					var refObject = (Reference)node.ContainedValue;

					// A null reference should be fixed to an empty one.
					if (refObject == null)
					{
						// Replaces the null with an empty reference of the node's declared type,
						// so later code finds a Reference with an empty ID.
						node.Value.SetValue(Reference.GetEmptyReference(containedType));
					}
					// Skip empty and lazy references.
					else if (refObject.ReferenceID != Suid.Empty)
					{
						// References to lazy types are only flagged here; ResolveLazyReference
						// loads them later on demand.
						if (database.IsLazyType(refObject.GetReferenceType()))
						{
							refObject.IsLazy = true;
							return;
						}
						else
						{
							var resolvedObject = database.GetObject(refObject.ReferenceID);
							if (resolvedObject == null)
							{
								// The ID is recorded only when the caller passed a list; otherwise
								// the reference just stays unresolved.
								missingRefs?.Add(refObject.ReferenceID);
							}
							else
							{
								refObject.SetReferenceObject(resolvedObject);
							}
						}
					}

					node.ExcludeChildren();
				}
			});
		}

		public static bool ResolveLazyReference(IAttributeDatabase database, Reference reference)
		{
			// If there's no reference to it, just bail out now.
			if (reference.ReferenceID == Suid.Empty)
			{
				return true;
			}

			if (reference.IsLazyResolved)
			{
				return true;
			}
			// The flag is set before loading, so a failed load is not retried: a second call for
			// the same reference returns true at the check above with no object attached.
			reference.IsLazyResolved = true;

			var resolvedObject = database.LazyLoadObject(reference.ReferenceID, true);
			if (resolvedObject == null)
			{
				return false;
			}

			reference.SetReferenceObject(resolvedObject);
			return true;
		}

		public static bool ResolveLazyReferencesForObject(IAttributeDatabase database, ObjectBase root, List<Suid> missingRefs = null)
		{
			var hasMissingReferences = false;
			var traversal = new EditableObjectDepthFirstTraversal();
			traversal.ExcludeDefaultLiterals();
			traversal.Traverse(new EditableRootValue(root), node =>
			{
				// Ignore non-Reference types.
				var containedType = node.ContainedType;
				if (kReferenceType.IsAssignableFrom(containedType))
				{
					var reference = (Reference)node.ContainedValue;
					// Only lazy references not yet attempted are loaded; null, eager and
					// already-attempted ones are skipped.
					if (reference == null || !reference.IsLazy || reference.IsLazyResolved)
					{
						return;
					}

					if (ResolveLazyReference(database, reference))
					{
						return;
					}

					hasMissingReferences = true;
					missingRefs?.Add(reference.ReferenceID);
					Log.Error(Log.Channel.eDefault, "[VS] Missing {0}, ID={1} when resolving lazy references for '{2}'", reference.GetReferenceType(), reference.ReferenceID, root);

					node.ExcludeChildren();
				}
			});

			// True means at least one lazy reference failed to load, not that all succeeded.
			return hasMissingReferences;
		}

		public static IEnumerable<AttributeLoadFailure> DoPostProcessedOnLoad(IAttributeDatabase database)
		{
			var postProcessedType = ReflectionTypeHelpers.GetType<IPostProcessed>.kType;
			List<AttributeLoadFailure> failures = null;
			foreach (var type in database.Types)
			{
				if (!postProcessedType.IsAssignableFrom(type))
				{
					continue;
				}

				foreach (var o in database.GetAll(type, false))
				{
					var onLoad = o as IPostProcessed;
					// An exception from one record's OnLoad is logged and recorded as a failure,
					// and the loop goes on with the other records.
					try
					{
						onLoad.OnLoad(database);
					}
					catch (Exception e)
					{
						string message;
						if (e is SecurityException)
						{
							// Security exceptions get an extended message with the stack trace,
							// logged against the database; others keep their plain message.
							message = $"Security Exception. Please check to ensure you aren't referencing a Unity assembly in your Attribute data class. {e.Message}\n{e.StackTrace.ToString()}";
							Log.Error(database, Log.Channel.eBank, message);
						}
						else
						{
							message = e.Message;
							Log.Exception(Log.Channel.eBank, e);
						}

						if (failures is null)
						{
							failures = new List<AttributeLoadFailure>();
						}
						failures.Add(new AttributeLoadInternalFailure(o.Path, o.ID, o, message, e));
					}
				}
			}

			// The list is created only on the first failure, so a clean run returns the shared
			// empty array.
			return failures ?? (IEnumerable<AttributeLoadFailure>)Carbon.Core.Collections.EmptyArray<AttributeLoadFailure>.Empty;
		}

		public static void DoDatabasePostProcessors(IAttributeDatabase database, IEnumerable<IDatabasePostProcessor> databasePostProcessors)
		{
			foreach (var databasePostProcessor in databasePostProcessors)
			{
				databasePostProcessor.PostProcess(database);
			}
		}

		public static bool TryGetAttributeId(Stream stream, out Suid id)
		{
			// Only the last 1024 bytes are scanned; Math.Min keeps the seek inside a shorter
			// stream, so a 300-byte stream is read from its start.
			stream.Seek(-Math.Min(1024L, stream.Length), SeekOrigin.End);

			// Disposing the StreamReader also closes the caller's stream, since it is created
			// without leaveOpen.
			using (var textReader = new StreamReader(stream))
			{
				string line;
				while ((line = textReader.ReadLine()) != null)
				{
					if (line.Contains("\"ID\""))
					{
						// A line like "ID": 42 splits into two parts and " 42" parses to 42; a
						// line with another colon or a non-numeric value is skipped and the scan
						// continues.
						var lineParts = line.Split(':');
						if (lineParts.Length == 2 && ulong.TryParse(lineParts[1], out var ulongId))
						{
							id = new Suid(ulongId);
							return true;
						}
					}
				}
			}

			id = Suid.Empty;
			return false;
		}
	}
}
