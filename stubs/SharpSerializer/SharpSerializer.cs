// Stands in for SharpSerializer (Polenter.Serialization): a small XML/binary object-graph serializer over public read/write properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Polenter.Serialization
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class ExcludeFromSerializationAttribute : Attribute
    {
    }

    public class SharpSerializer
    {
        readonly bool _binary;

        public SharpSerializer() : this(false) { }

        public SharpSerializer(bool binary) { _binary = binary; }

        public void Serialize(object data, Stream stream)
        {
            var root = new GraphWriter().Build(data, typeof(object), "Root");
            if (_binary) BinaryFormat.Write(root, stream);
            else XmlFormat.Write(root, stream);
        }

        public object Deserialize(Stream stream)
        {
            Node root;
            try
            {
                root = _binary ? BinaryFormat.Read(stream) : XmlFormat.Read(stream);
            }
            catch (Exception e) when (e is not SerializationFormatException)
            {
                throw new SerializationFormatException("Cannot read the serialized data: " + e.Message, e);
            }
            return new GraphReader().Build(root, typeof(object));
        }
    }

    public class SerializationFormatException : Exception
    {
        public SerializationFormatException(string message, Exception inner = null) : base(message, inner) { }
    }

    enum Kind : byte { Null, Simple, Complex, Collection, Dictionary, Reference }

    // The intermediate tree shared by both formats. Type is null when it equals the declared type.
    sealed class Node
    {
        public Kind Kind;
        public string Name;
        public string TypeName;
        public string Value;
        public int Id;
        public Node Target;
        public List<Node> Children = new List<Node>();
    }

    static class TypeInfo
    {
        static readonly Dictionary<Type, PropertyInfo[]> _props = new Dictionary<Type, PropertyInfo[]>();
        static readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();
        static readonly Regex _asmDetails = new Regex(@", (Version|Culture|PublicKeyToken)=[^,\]]+");

        public static bool IsSimple(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) ||
            t == typeof(DateTimeOffset) || t == typeof(TimeSpan) || t == typeof(Guid) || t == typeof(byte[]);

        public static PropertyInfo[] Properties(Type t)
        {
            lock (_props)
            {
                if (_props.TryGetValue(t, out var list)) return list;
                var seen = new HashSet<string>();
                // Taken from the declaring type, which alone sees a base class's private setter.
                list = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Select(p => p.DeclaringType == t ? p : p.DeclaringType.GetProperty(p.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly) ?? p)
                    .Where(p => p.GetIndexParameters().Length == 0 && p.GetGetMethod() != null && p.GetSetMethod(true) != null
                                && !Attribute.IsDefined(p, typeof(ExcludeFromSerializationAttribute), true)
                                && !typeof(Delegate).IsAssignableFrom(p.PropertyType) && seen.Add(p.Name))
                    .ToArray();
                _props[t] = list;
                return list;
            }
        }

        public static string NameOf(Type t) => _asmDetails.Replace(t.AssemblyQualifiedName, "");

        public static Type Find(string name)
        {
            lock (_types)
            {
                if (_types.TryGetValue(name, out var t)) return t;
                t = Type.GetType(name, LoadAssembly, FindType, false);
                if (t == null) throw new SerializationFormatException("Unknown type " + name);
                _types[name] = t;
                return t;
            }
        }

        static Assembly LoadAssembly(AssemblyName name)
        {
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (loaded != null) return loaded;
            try { return Assembly.Load(name.Name); } catch { return null; }
        }

        // A type missing from its named assembly (e.g. game types built under another name) is looked up everywhere.
        static Type FindType(Assembly asm, string name, bool ignoreCase)
        {
            var t = asm?.GetType(name, false, ignoreCase);
            if (t != null) return t;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if ((t = a.GetType(name, false, ignoreCase)) != null) return t;
            return null;
        }

        public static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetElementType();
            var coll = Generic(t, typeof(ICollection<>));
            return coll != null ? coll.GetGenericArguments()[0] : typeof(object);
        }

        public static Type Generic(Type t, Type definition)
        {
            if (t.IsGenericType && t.GetGenericTypeDefinition() == definition) return t;
            return t.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == definition);
        }

        public static string Format(object v)
        {
            switch (v)
            {
                case byte[] bytes: return Convert.ToBase64String(bytes);
                case DateTime d: return d.ToString("o", CultureInfo.InvariantCulture);
                case DateTimeOffset d: return d.ToString("o", CultureInfo.InvariantCulture);
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return v.ToString();
            }
        }

        public static object Parse(string s, Type t)
        {
            var c = CultureInfo.InvariantCulture;
            if (t == typeof(string)) return s;
            if (t.IsEnum) return Enum.Parse(t, s);
            if (t == typeof(byte[])) return Convert.FromBase64String(s);
            if (t == typeof(DateTime)) return DateTime.Parse(s, c, DateTimeStyles.RoundtripKind);
            if (t == typeof(DateTimeOffset)) return DateTimeOffset.Parse(s, c, DateTimeStyles.RoundtripKind);
            if (t == typeof(TimeSpan)) return TimeSpan.Parse(s, c);
            if (t == typeof(Guid)) return Guid.Parse(s);
            if (t == typeof(bool)) return bool.Parse(s);
            if (t == typeof(char)) return char.Parse(s);
            if (t == typeof(IntPtr) || t == typeof(UIntPtr)) throw new SerializationFormatException("Cannot read " + t);
            return Convert.ChangeType(s, t, c);
        }
    }

    sealed class GraphWriter
    {
        readonly Dictionary<object, Node> _seen = new Dictionary<object, Node>(ReferenceEqualityComparer.Instance);
        int _nextId;

        public Node Build(object value, Type declared, string name)
        {
            var node = new Node { Name = name };
            if (value == null) { node.Kind = Kind.Null; return node; }
            var type = value.GetType();
            if (type != declared && Nullable.GetUnderlyingType(declared) != type) node.TypeName = TypeInfo.NameOf(type);
            if (TypeInfo.IsSimple(type))
            {
                node.Kind = Kind.Simple;
                node.Value = TypeInfo.Format(value);
                return node;
            }
            if (!type.IsValueType)
            {
                if (_seen.TryGetValue(value, out var first))
                {
                    if (first.Id == 0) first.Id = ++_nextId;
                    return new Node { Kind = Kind.Reference, Name = name, Target = first };
                }
                _seen[value] = node;
            }
            if (value is IDictionary dict)
            {
                node.Kind = Kind.Dictionary;
                var args = TypeInfo.Generic(type, typeof(IDictionary<,>))?.GetGenericArguments() ?? new[] { typeof(object), typeof(object) };
                foreach (DictionaryEntry e in dict)
                {
                    node.Children.Add(Build(e.Key, args[0], null));
                    node.Children.Add(Build(e.Value, args[1], null));
                }
            }
            else if (type.IsArray || TypeInfo.Generic(type, typeof(ICollection<>)) != null || value is IList)
            {
                // SharpSerializer itself serializes multidimensional arrays, but this stub throws
                // NotSupportedException for any array whose rank is not one.
                if (type.IsArray && type.GetArrayRank() != 1) throw new NotSupportedException("Multidimensional arrays are not serialized: " + type);
                node.Kind = Kind.Collection;
                var element = TypeInfo.ElementType(type);
                foreach (var item in (IEnumerable)value) node.Children.Add(Build(item, element, null));
            }
            else
            {
                node.Kind = Kind.Complex;
                foreach (var p in TypeInfo.Properties(type)) node.Children.Add(Build(p.GetValue(value), p.PropertyType, p.Name));
            }
            return node;
        }
    }

    sealed class GraphReader
    {
        readonly Dictionary<int, object> _refs = new Dictionary<int, object>();

        public object Build(Node node, Type declared)
        {
            var type = node.TypeName != null ? TypeInfo.Find(node.TypeName) : declared;
            type = Nullable.GetUnderlyingType(type) ?? type;
            switch (node.Kind)
            {
                case Kind.Null:
                    return null;
                case Kind.Reference:
                    if (!_refs.TryGetValue(node.Id, out var shared)) throw new SerializationFormatException("Unknown reference " + node.Id);
                    return shared;
                case Kind.Simple:
                    return TypeInfo.Parse(node.Value ?? "", type);
                case Kind.Dictionary:
                {
                    var dict = (IDictionary)Create(type, node);
                    var args = TypeInfo.Generic(type, typeof(IDictionary<,>))?.GetGenericArguments() ?? new[] { typeof(object), typeof(object) };
                    for (int i = 0; i + 1 < node.Children.Count; i += 2)
                        dict.Add(Build(node.Children[i], args[0]), Build(node.Children[i + 1], args[1]));
                    return dict;
                }
                case Kind.Collection:
                {
                    var element = TypeInfo.ElementType(type);
                    if (type.IsArray)
                    {
                        var array = Array.CreateInstance(element, node.Children.Count);
                        if (node.Id != 0) _refs[node.Id] = array;
                        for (int i = 0; i < node.Children.Count; i++) array.SetValue(Build(node.Children[i], element), i);
                        return array;
                    }
                    var coll = Create(type, node);
                    var add = coll is IList ? null : TypeInfo.Generic(type, typeof(ICollection<>))?.GetMethod("Add");
                    foreach (var child in node.Children)
                    {
                        var item = Build(child, element);
                        if (add != null) add.Invoke(coll, new[] { item }); else ((IList)coll).Add(item);
                    }
                    return coll;
                }
                default:
                {
                    var obj = Create(type, node);
                    var props = TypeInfo.Properties(type);
                    foreach (var child in node.Children)
                    {
                        var p = Array.Find(props, x => x.Name == child.Name);
                        if (p == null || child.Kind == Kind.Null) continue;
                        p.SetValue(obj, Build(child, p.PropertyType));
                    }
                    return obj;
                }
            }
        }

        object Create(Type type, Node node)
        {
            if (type.IsAbstract || type.IsInterface) throw new SerializationFormatException("No concrete type stored for " + type);
            var obj = Activator.CreateInstance(type, true);
            if (node.Id != 0) _refs[node.Id] = obj;
            return obj;
        }
    }

    static class XmlFormat
    {
        public static void Write(Node root, Stream stream)
        {
            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false), CloseOutput = false };
            using (var w = XmlWriter.Create(stream, settings))
            {
                w.WriteStartDocument();
                WriteNode(w, root);
                w.WriteEndDocument();
            }
        }

        /// <summary>
        /// SharpSerializer nests a complex node's property nodes in a Properties element and
        /// collection and dictionary entries in an Items element, but this stub writes them
        /// directly under the parent element; ReadNode accepts both layouts.
        /// </summary>
        static void WriteNode(XmlWriter w, Node n)
        {
            w.WriteStartElement(n.Kind.ToString());
            if (n.Name != null) w.WriteAttributeString("name", n.Name);
            if (n.TypeName != null) w.WriteAttributeString("type", n.TypeName);
            if (n.Kind == Kind.Reference) w.WriteAttributeString("id", n.Target.Id.ToString(CultureInfo.InvariantCulture));
            else if (n.Id != 0) w.WriteAttributeString("id", n.Id.ToString(CultureInfo.InvariantCulture));
            if (n.Value != null) w.WriteAttributeString("value", n.Value);
            if (n.Kind == Kind.Dictionary)
            {
                for (int i = 0; i + 1 < n.Children.Count; i += 2)
                {
                    w.WriteStartElement("Item");
                    WriteNode(w, n.Children[i]);
                    WriteNode(w, n.Children[i + 1]);
                    w.WriteEndElement();
                }
            }
            else
            {
                foreach (var c in n.Children) WriteNode(w, c);
            }
            w.WriteEndElement();
        }

        public static Node Read(Stream stream)
        {
            var doc = new XmlDocument();
            doc.Load(stream);
            return ReadNode(doc.DocumentElement);
        }

        static Node ReadNode(XmlElement e)
        {
            if (!Enum.TryParse(e.Name, out Kind kind)) throw new SerializationFormatException("Unknown element " + e.Name);
            var n = new Node
            {
                Kind = kind,
                Name = e.HasAttribute("name") ? e.GetAttribute("name") : null,
                TypeName = e.HasAttribute("type") ? e.GetAttribute("type") : null,
                Value = e.HasAttribute("value") ? e.GetAttribute("value") : null,
                Id = e.HasAttribute("id") ? int.Parse(e.GetAttribute("id"), CultureInfo.InvariantCulture) : 0,
            };
            // Children may also sit in a <Properties> or <Items> wrapper.
            var children = e.ChildNodes.OfType<XmlElement>().SelectMany(c => c.Name == "Properties" || c.Name == "Items" ? c.ChildNodes.OfType<XmlElement>() : new[] { c });
            foreach (var c in children)
            {
                if (c.Name == "Item" && kind == Kind.Dictionary)
                {
                    var pair = c.ChildNodes.OfType<XmlElement>().ToList();
                    if (pair.Count != 2) throw new SerializationFormatException("A dictionary item needs a key and a value");
                    n.Children.Add(ReadNode(pair[0]));
                    n.Children.Add(ReadNode(pair[1]));
                }
                else n.Children.Add(ReadNode(c));
            }
            return n;
        }
    }

    /// <summary>
    /// This layout, which starts with the stub's own header bytes, is not SharpSerializer's binary
    /// format, so Read rejects binary data written by the library itself.
    /// </summary>
    static class BinaryFormat
    {
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("SSBIN1");

        public static void Write(Node root, Stream stream)
        {
            using (var w = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                w.Write(Magic);
                WriteNode(w, root);
            }
        }

        static void WriteNode(BinaryWriter w, Node n)
        {
            w.Write((byte)n.Kind);
            w.Write(n.Name ?? "");
            w.Write(n.TypeName ?? "");
            w.Write7BitEncodedInt(n.Kind == Kind.Reference ? n.Target.Id : n.Id);
            if (n.Kind == Kind.Simple) w.Write(n.Value);
            w.Write7BitEncodedInt(n.Children.Count);
            foreach (var c in n.Children) WriteNode(w, c);
        }

        public static Node Read(Stream stream)
        {
            using (var r = new BinaryReader(stream, Encoding.UTF8, true))
            {
                if (!r.ReadBytes(Magic.Length).SequenceEqual(Magic)) throw new SerializationFormatException("Not binary SharpSerializer data");
                return ReadNode(r);
            }
        }

        static Node ReadNode(BinaryReader r)
        {
            var kind = r.ReadByte();
            if (kind > (byte)Kind.Reference) throw new SerializationFormatException("Bad node kind " + kind);
            var n = new Node { Kind = (Kind)kind };
            var name = r.ReadString();
            var type = r.ReadString();
            n.Name = name.Length > 0 ? name : null;
            n.TypeName = type.Length > 0 ? type : null;
            n.Id = r.Read7BitEncodedInt();
            if (n.Kind == Kind.Simple) n.Value = r.ReadString();
            int count = r.Read7BitEncodedInt();
            for (int i = 0; i < count; i++) n.Children.Add(ReadNode(r));
            return n;
        }
    }
}
