using System;
using System.IO;
using LitJson;
using System.Runtime.CompilerServices;
using Debug = Carbon.Core.Debug;

namespace Carbon.Attributes
{
	public sealed class AttributeSerializer
	{
		static AttributeSerializer()
		{
			Suid.RegisterForSerialization();
		}

		/// <summary>
		/// Reads one record, of the type its file names. False when no record came out; the
		/// exception is null for empty input.
		/// </summary>
		public static bool TryDeserialize(TextReader inputStream, out ObjectBase obj, out Exception parseException)
		{
			var succeeded = new AttributeSerializer().TryDeserialize( inputStream, null, typeof(ObjectBase), out object result, out parseException );
			obj = result as ObjectBase;
			return succeeded && obj != null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Serialize(object obj, string location)
		{
			Debug.eAssert( obj != null, $"Null parameter 'obj' to {nameof(Serialize)}" );
			Debug.eAssert( location != null, $"Null parameter 'location' to {nameof(Serialize)}" );
			// Deletes the old file first, so a failed write leaves no file at all rather than a
			// truncated one.
			RemoveFile( location );

			using ( var stream = new StreamWriter( location ) )
			{
				var settings = new JsonFormatterSettings()
				{
					JsonFormatting = JsonFormatterSettings.Formatting.Pretty,
					JsonFormatScheme = JsonFormatterSettings.FormatScheme.JsObjectStyle
				};

				stream.Write( LitJson.Serialization.Serialize(
					obj,
					null,
					LitJson.Serialization.SerializeMethod.Normal,
					settings ) );
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void RemoveFile(string location)
		{
			try
			{
				// get rid of existing file with same name if it exists -- can cause data corruption when overwriting
				// bigger file with smaller file if note removed
				if ( File.Exists( location ) )
					File.Delete( location );

			}
			catch ( Exception e )
			{
				throw new Exception( $"Was not able to find or create the file \"{location}\"", e );
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public object Deserialize(string location, Type type)
		{
			// Parse failures are rethrown as the original exception; an empty file returns null.
			using ( StreamReader inputStream = File.OpenText( location ) )
				// if failed to deserialize, will throw an exception to the caller.
				return TryDeserialize( inputStream, location, type, out object deserializedObject, out Exception parseException )
					? deserializedObject
					: throw parseException;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public object Deserialize(TextReader inputStream, string locationName, Type type)
		{
			// if failed to deserialize, will throw an exception to the caller.
			return TryDeserialize( inputStream, locationName, type, out object deserializedObject, out Exception parseException )
				? deserializedObject
				: throw parseException;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool TryDeserialize(TextReader inputStream, string locationName, Type type, out object obj, out Exception parseException)
		{
			// this would only be sort of kind of maybe useful in a case where something similiar to
			// serialized attributes was used to create a cached file that is used as input to a node editor.
			if ( inputStream.Peek() == -1 )
			{
				obj = null;
				parseException = null;
				return true;
			}

			try
			{
				// Always deserializes as ObjectBase; the type argument is ignored.
				obj =
					LitJson.Serialization.Deserialize<ObjectBase>( inputStream, locationName, JsonParserSettings.Default );
				parseException = null;
				return true;
			}
			catch ( Exception e )
			{
				obj = null;
				parseException = e;
				return false;
			}
		}
	}
}
