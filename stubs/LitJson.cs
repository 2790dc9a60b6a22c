// Stand-in for the maker's additions to LitJson (reflection serialization of records, its
// settings and attributes) and for the engine's Carbon.Core.Serialization.JSONHelper. Not the
// maker's code: only the members the module calls. Parsing and writing JSON are handed on to the
// LitJson package.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Carbon.Core.Serialization;

namespace LitJson
{
    public enum JsonIgnore { Both }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class JsonIgnoreAttribute : Attribute
    {
        public JsonIgnoreAttribute(JsonIgnore ignore) { Ignore = ignore; }

        public JsonIgnore Ignore { get; }
    }

    /// <summary>Names the member's key in the JSON text.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class JsonElementAttribute : Attribute
    {
        public string Name { get; set; }
    }

    public sealed class JsonFormatterSettings
    {
        public enum Formatting { Compact, Pretty }

        /// <summary>Keys are always quoted, so the text stays JSON.</summary>
        public enum FormatScheme { JsObjectStyle }

        public Formatting JsonFormatting { get; set; }
        public FormatScheme JsonFormatScheme { get; set; }
    }

    public sealed class JsonParserSettings
    {
        public static readonly JsonParserSettings Default = new JsonParserSettings();
    }

    /// <summary>
    /// Writes an object's public read-write properties and public fields (the most derived class's
    /// first), and reads them back. An object whose type is not the declared one names its type first
    /// under "$type".
    /// </summary>
    public static class Serialization
    {
        public enum SerializeMethod { Normal }

        const string kTypeKey = "$type";

        struct Member
        {
            public string Key;
            public Type Type;
            public Func<object, object> Get;
            public Action<object, object> Set;
        }

        static readonly Dictionary<Type, Member[]> sMembers = new Dictionary<Type, Member[]>();

        public static string Serialize(object obj, Type declaredType, SerializeMethod method, JsonFormatterSettings settings)
        {
            var writer = new JsonWriter { PrettyPrint = settings?.JsonFormatting == JsonFormatterSettings.Formatting.Pretty };
            Write(writer, obj, declaredType);
            return writer.ToString();
        }

        public static T Deserialize<T>(TextReader input, string locationName, JsonParserSettings settings)
        {
            var data = JsonMapper.ToObject(input);
            return data == null || data.GetJsonType() == JsonType.None ? default : (T)Read(data, typeof(T));
        }

        static Member[] GetMembers(Type type)
        {
            lock (sMembers)
            {
                if (sMembers.TryGetValue(type, out var members))
                    return members;

                var list = new List<Member>();
                const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                for (var t = type; t != null; t = t.BaseType)
                {
                    foreach (var p in t.GetProperties(flags).Where(p => p.GetGetMethod() != null && p.GetSetMethod(true) != null && p.GetIndexParameters().Length == 0))
                        Add(list, p, p.PropertyType, p.GetValue, p.SetValue);
                    foreach (var f in t.GetFields(flags).Where(f => !f.IsInitOnly))
                        Add(list, f, f.FieldType, f.GetValue, f.SetValue);
                }

                return sMembers[type] = list.ToArray();
            }
        }

        static void Add(List<Member> list, MemberInfo info, Type type, Func<object, object> get, Action<object, object> set)
        {
            if (info.GetCustomAttribute<JsonIgnoreAttribute>() == null)
                list.Add(new Member { Key = info.GetCustomAttribute<JsonElementAttribute>()?.Name ?? info.Name, Type = type, Get = get, Set = set });
        }

        static bool IsLeaf(Type type)
            => type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || JSONHelper.HasExporter(type);

        static Type GetItemType(Type type)
            => type.IsArray ? type.GetElementType()
                : type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>)).Select(i => i.GetGenericArguments()[0]).FirstOrDefault() ?? typeof(object);

        static void Write(JsonWriter writer, object value, Type declaredType)
        {
            var type = value?.GetType();
            if (value == null)
                writer.Write((string)null);
            else if (IsLeaf(type))
                JsonMapper.ToJson(value, writer);
            else if (value is IEnumerable items)
            {
                writer.WriteArrayStart();
                foreach (var item in items)
                    Write(writer, item, GetItemType(type));
                writer.WriteArrayEnd();
            }
            else
            {
                writer.WriteObjectStart();
                if (type != declaredType)
                {
                    writer.WritePropertyName(kTypeKey);
                    writer.Write(type.FullName);
                }
                foreach (var member in GetMembers(type))
                {
                    writer.WritePropertyName(member.Key);
                    Write(writer, member.Get(value), member.Type);
                }
                writer.WriteObjectEnd();
            }
        }

        static object Read(JsonData data, Type type)
        {
            if (data == null)
                return null;

            if (data.IsArray)
            {
                var itemType = GetItemType(type);
                var items = Enumerable.Range(0, data.Count).Select(i => Read(data[i], itemType)).ToList();
                var list = type.IsArray ? Array.CreateInstance(itemType, items.Count) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < items.Count; i++)
                {
                    if (type.IsArray)
                        list[i] = items[i];
                    else
                        list.Add(items[i]);
                }
                return list;
            }

            if (data.IsObject)
            {
                if (data.ContainsKey(kTypeKey))
                {
                    var name = (string)data[kTypeKey];
                    type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null)
                        ?? throw new JsonException($"Unknown type '{name}'");
                }

                var obj = Activator.CreateInstance(type, true);
                foreach (var member in GetMembers(type).Where(m => data.ContainsKey(m.Key)))
                    member.Set(obj, Read(data[member.Key], member.Type));
                return obj;
            }

            object value = data.IsString ? (string)data : data.IsBoolean ? (bool)data : data.IsInt ? (int)data : data.IsLong ? (long)data : (object)(double)data;
            if (JSONHelper.TryImport(value, type, out var imported))
                return imported;
            if (type.IsEnum)
                return value is string name ? Enum.Parse(type, name) : Enum.ToObject(type, value);
            return type == typeof(object) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}

namespace Carbon.Core.Serialization
{
    using LitJson;

    /// <summary>Custom JSON forms of a type: exporters are handed on to LitJson's JsonMapper.</summary>
    public static class JSONHelper
    {
        static readonly HashSet<Type> sExported = new HashSet<Type>();
        static readonly Dictionary<(Type json, Type value), Func<object, object>> sImporters = new Dictionary<(Type, Type), Func<object, object>>();

        public static void RegisterExportCallback<T>(Action<T, JsonWriter> exporter)
        {
            JsonMapper.RegisterExporter<T>((obj, writer) => exporter(obj, writer));
            lock (sExported)
                sExported.Add(typeof(T));
        }

        public static void RegisterImportCallback<TValue, TJson>(Func<TJson, TValue> importer)
        {
            lock (sImporters)
                sImporters[(typeof(TJson), typeof(TValue))] = json => importer((TJson)json);
        }

        internal static bool HasExporter(Type type)
        {
            lock (sExported)
                return sExported.Contains(type);
        }

        internal static bool TryImport(object json, Type type, out object value)
        {
            Func<object, object> importer;
            lock (sImporters)
                sImporters.TryGetValue((json.GetType(), type), out importer);
            value = importer?.Invoke(json);
            return importer != null;
        }
    }
}
