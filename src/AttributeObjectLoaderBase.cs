/*
 * Discovers attribute record types by reflection and loads every record file into ObjectBase
 * instances in parallel. Concrete types carrying AttributeTypeAttribute in marked assemblies are
 * registered, and those whose attribute sets IsLazy are also tracked as lazy with their type root
 * path. LoadAllObjects reads the binary file, then deserializes each file the subclass lists,
 * sorting results into included objects, excluded IDs and parse failures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Carbon.Core;

namespace Carbon.Attributes
{
	/// <summary>
	/// Pairs a record's relative path with a reader over its text; LoadObjectFromAttributeFile
	/// disposes the reader after parsing.
	/// </summary>
	public struct AttributeFile
	{
		public Path<AttributePathSystem> RelativePath;
		public TextReader Contents;

		public AttributeFile(Path<AttributePathSystem> relativePath, TextReader contents)
		{
			RelativePath = relativePath;
			Contents = contents;
		}
	}

	public abstract class AttributeObjectLoaderBase : IAttributeObjectLoader
	{
		protected abstract IEnumerable<AttributeFile> ListAllAttributeFiles();
		public abstract AttributeFile OpenAttributeFileForReading(Suid attributeId);
		public abstract byte[] OpenBinaryFileForReading();
		public abstract string GetBinaryFilePath();

		private readonly HashSet<Type> mTypes = new HashSet<Type>();
		private readonly HashSet<Type> mLazyTypes = new HashSet<Type>();
		protected readonly HashSet<Path<AttributePathSystem>> mLazyTypeRoots = new HashSet<Path<AttributePathSystem>>();
		public byte[] BinaryObject;
		protected const int kMaxAttributeSize = 1 << 29;

		public IEnumerable<Type> Types => mTypes;

		public IEnumerable<Exception> AddTypesFromAllLoadedAssemblies()
		{
			var errors = new List<Exception>();
			var allAssemblies = AppDomain.CurrentDomain.GetAssemblies();
			foreach (var assembly in allAssemblies)
			{
				if (ReflectionTypeHelpers.HasAttribute<AttributeTypeAttribute>(assembly, false))
				{
					errors.AddRange(AddTypes(assembly));
				}
			}

			return errors;
		}

		/// <summary>
		/// The exception is stored and yielded after the try block because C# forbids yield return
		/// inside a try with a catch clause; errors only surface as the sequence is enumerated.
		/// </summary>
		private IEnumerable<Exception> AddTypes(Assembly assembly)
		{
			foreach (var t in ReflectionTypeHelpers.GetTypesInAssembly(assembly, sIsAttributePredicate, true))
			{
				Exception exception = null;
				try
				{
					if (t.IsAbstract || t.IsInterface)
					{
						continue;
					}

					AddType(t);
				}
				catch (ReflectionTypeLoadException e)
				{
					exception = e;
				}

				if (exception != null)
				{
					yield return exception;
				}
			}
		}

		private void AddType(Type type)
		{
			mTypes.Add(type);

			var definitionAttribute = type.GetCustomAttribute<AttributeTypeAttribute>(false);
			// Lazy types also add their type root path to mLazyTypeRoots for subclasses; a
			// repeated type is ignored by every set.
			if (definitionAttribute != null && definitionAttribute.IsLazy)
			{
				mLazyTypes.Add(type);
				mLazyTypeRoots.Add(AttributePathUtility.GetTypeRoot(type));
			}
		}

		public IEnumerable<AttributeLoadFailure> LoadAllObjects(out IEnumerable<ObjectBase> included, out IEnumerable<Suid> excluded)
		{
			var concurrentIncluded = new ConcurrentBag<ObjectBase>();
			var concurrentExcluded = new ConcurrentBag<Suid>();
			var concurrentFailures = new ConcurrentBag<AttributeLoadFailure>();

			// The binary file is read and stored on BinaryObject before any record file is parsed.
			BinaryObject = OpenBinaryFileForReading();

			try
			{
				// Files are parsed concurrently, so results go into ConcurrentBags and their order
				// is not defined.
				Parallel.ForEach(ListAllAttributeFiles(), item =>
				{

					ObjectBase result = LoadObjectFromAttributeFile(item, out AttributeLoadFailure failure);
					// A successfully parsed object with an empty ID is dropped and not reported.
					if (result != null && result.ID != Suid.Empty)
					{
						// Objects with names ending in '~' are globally disabled (not just for one configuration target).
						if (result.Name.EndsWith("~"))
						{
							concurrentExcluded.Add(result.ID);
						}
						else
						{
							concurrentIncluded.Add(result);
						}
					}

					if (failure != null)
					{
						concurrentFailures.Add(failure);
					}
				});
			}
			catch (AggregateException e)
			{
				// An exception escaping the parallel loop is logged, and the results gathered so
				// far are still returned.
				Log.Exception(Log.Channel.eManager, e);
			}

			included = concurrentIncluded;
			excluded = concurrentExcluded;
			return concurrentFailures;
		}

		static internal ObjectBase LoadObjectFromAttributeFile(AttributeFile item, out AttributeLoadFailure failure)
		{
			using (var stream = item.Contents)
			{
				// On failure the reader is still disposed, and a partly parsed result, if any,
				// supplies the ID recorded in the failure.
				if (AttributeSerializer.TryDeserialize(item.Contents,
					out var result, out Exception error))
				{
					// Name and Directory are taken from the file's relative path.
					result.Name = item.RelativePath.GetFileName();
					result.Directory = item.RelativePath.GetDirectory();
					failure = null;
					return result;
				}
				else
				{
					// For now, treat errors in an individual attr file as being non-fatal.
					// Returning out the error so the database log can catch it
					failure = new AttributeLoadParseErrorFailure(item.RelativePath, result?.ID ?? Suid.Empty,
						result, $"Could not parse attribute file '{item.RelativePath}': {error?.Message ?? "Internal error"}");
					return null;
				}
			}
		}

		public bool IsLazyType(Type type)
		{
			return mLazyTypes.Contains(type);
		}

		// Static members
		static readonly Predicate<Type> sIsAttributePredicate = type =>
			ReflectionTypeHelpers.HasAttribute<AttributeTypeAttribute>(type, false);
	}
}
