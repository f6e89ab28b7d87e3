/*
 * Turns object graphs into a tagged binary stream and back by reflection. Write picks a tag from
 * the runtime type. Primitives and byte arrays go through WritePrimitive. Enums, arrays,
 * dictionaries, lists and other objects also write a type name and then recurse into their
 * elements or members. Read mirrors each of these steps in the same order. GetMembers fixes, per
 * type and version, the member list that both directions walk, and Included applies the attribute
 * rules to it. Member lists and resolved types are cached in static dictionaries shared by all
 * instances.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

namespace Velvobex.Portable.Serialization
{
    /// <summary>
    /// The binary wire format of sync messages. Every value starts with a tag byte; objects write their members in
    /// name order (public read/write properties plus members marked [BoisMember(true)], leaving out [BoisMember(false)]
    /// and members of a later version), so both sides must run the same classes at the same version. A type name is
    /// written only where the value's type differs from the declared one.
    /// </summary>
    public class BoisSerializer
    {
        /// <summary>
        /// Each tag is written as one byte, so the order of these names is part of the wire format:
        /// inserting or moving one changes every later tag. Read treats every tag below Enum as a
        /// primitive.
        /// </summary>
        private enum Tag : byte
        {
            Null, Boolean, Byte, SByte, Char, Int16, UInt16, Int32, UInt32, Int64, UInt64, Single, Double, Decimal,
            String, Guid, DateTime, DateTimeOffset, TimeSpan, Bytes, Enum, Array, Dictionary, List, Object
        }

        /// <summary>
        /// Reflection accessors for one property or field. Its declared type is the expected type
        /// when writing and when reading.
        /// </summary>
        private sealed class Member
        {
            public Type Type;
            public Func<object, object> Get;
            public Action<object, object> Set;
        }

        /// <summary>
        /// Only exact runtime types match, so subclasses and enums never hit this table. Nullable
        /// values box as their underlying type, so an int? holding 5 is written as Int32.
        /// </summary>
        private static readonly Dictionary<Type, Tag> PrimitiveTags = new Dictionary<Type, Tag>
        {
            { typeof(bool), Tag.Boolean }, { typeof(byte), Tag.Byte }, { typeof(sbyte), Tag.SByte }, { typeof(char), Tag.Char },
            { typeof(short), Tag.Int16 }, { typeof(ushort), Tag.UInt16 }, { typeof(int), Tag.Int32 }, { typeof(uint), Tag.UInt32 },
            { typeof(long), Tag.Int64 }, { typeof(ulong), Tag.UInt64 }, { typeof(float), Tag.Single }, { typeof(double), Tag.Double },
            { typeof(decimal), Tag.Decimal }, { typeof(string), Tag.String }, { typeof(Guid), Tag.Guid }, { typeof(DateTime), Tag.DateTime },
            { typeof(DateTimeOffset), Tag.DateTimeOffset }, { typeof(TimeSpan), Tag.TimeSpan }, { typeof(byte[]), Tag.Bytes }
        };

        /// <summary>
        /// Keyed by type and version number, because which members Included admits depends on
        /// _version.
        /// </summary>
        private static readonly ConcurrentDictionary<Tuple<Type, int>, Member[]> MemberCache = new ConcurrentDictionary<Tuple<Type, int>, Member[]>();
        /// <summary>
        /// Maps each assembly-qualified name to its type, so a name is resolved only once per
        /// process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Type> TypeCache = new ConcurrentDictionary<string, Type>();

        private readonly int _version;

        public BoisSerializer(string version)
        {
            _version = ParseVersion(version);
        }

        public void Serialize<T>(T obj, Stream output)
        {
            // leaveOpen is true: disposing the writer flushes it but leaves output open for the
            // caller.
            using (var writer = new BinaryWriter(output, Encoding.UTF8, true))
            {
                // typeof(T) is the declared type, so a root value of exactly type T writes no type
                // name.
                Write(writer, obj, typeof(T));
            }
        }

        public T Deserialize<T>(Stream input)
        {
            using (var reader = new BinaryReader(input, Encoding.UTF8, true))
            {
                return (T)Read(reader, typeof(T));
            }
        }

        private static int ParseVersion(string version)
        {
            // Null or empty means version 1, and "V3" or "v3" both become 3. Text that int.Parse
            // rejects throws a FormatException.
            return string.IsNullOrEmpty(version) ? 1 : int.Parse(version.TrimStart('V', 'v'));
        }

        private void Write(BinaryWriter w, object value, Type declared)
        {
            // A holder is replaced by the value it holds. A Stream is copied to its end into a
            // byte array and disposed, so it is written with the Bytes tag and reads back as a
            // byte[].
            if (value is IBoisHoldValue holder)
            {
                value = holder.GetValue();
                if (value is Stream stream)
                {
                    using (stream)
                    using (var copy = new MemoryStream())
                    {
                        stream.CopyTo(copy);
                        value = copy.ToArray();
                    }
                }
            }
            if (value == null)
            {
                w.Write((byte)Tag.Null);
                return;
            }
            var type = value.GetType();
            if (PrimitiveTags.TryGetValue(type, out var tag))
            {
                w.Write((byte)tag);
                WritePrimitive(w, tag, value);
                return;
            }
            // The checks run in this order: enum, array (even though arrays implement IList),
            // IDictionary, then IList. Anything else is written member by member.
            tag = type.IsEnum ? Tag.Enum : type.IsArray ? Tag.Array : value is IDictionary ? Tag.Dictionary : value is IList ? Tag.List : Tag.Object;
            w.Write((byte)tag);
            // Example: an enum value of type E under a declared E? writes an empty name, because
            // Nullable.GetUnderlyingType unwraps the declared type first. Under a declared object,
            // the same value writes E's full assembly-qualified name.
            var plain = Nullable.GetUnderlyingType(declared) ?? declared;
            w.Write(type == plain ? string.Empty : type.AssemblyQualifiedName);
            switch (tag)
            {
                case Tag.Enum:
                    // Enums travel as 64-bit values whatever their underlying type, and
                    // Enum.ToObject turns them back on reading.
                    w.Write(Convert.ToInt64(value));
                    break;
                case Tag.Dictionary:
                    var dictionary = (IDictionary)value;
                    // Non-generic dictionaries fall back to object keys and values. Each of their
                    // non-null, non-primitive entries then carries its own type name.
                    var pair = ElementTypes(type, typeof(IDictionary<,>)) ?? new[] { typeof(object), typeof(object) };
                    // The count comes first, so Read knows how many key/value pairs follow.
                    w.Write(dictionary.Count);
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        Write(w, entry.Key, pair[0]);
                        Write(w, entry.Value, pair[1]);
                    }
                    break;
                case Tag.Array:
                case Tag.List:
                    var list = (IList)value;
                    // Arrays take their element type. Lists take the argument of IList<T>, or
                    // object when they implement only the non-generic IList.
                    var elementType = type.IsArray ? type.GetElementType() : ElementTypes(type, typeof(IList<>))?[0] ?? typeof(object);
                    w.Write(list.Count);
                    foreach (var item in list)
                    {
                        Write(w, item, elementType);
                    }
                    break;
                default:
                    // Members are written in the order GetMembers gives, with no names or count.
                    // Read relies on finding the same list.
                    foreach (var member in GetMembers(type))
                    {
                        Write(w, member.Get(value), member.Type);
                    }
                    break;
            }
        }

        private object Read(BinaryReader r, Type declared)
        {
            var tag = (Tag)r.ReadByte();
            if (tag == Tag.Null)
            {
                return null;
            }
            if (tag < Tag.Enum)
            {
                return ReadPrimitive(r, tag);
            }
            var name = r.ReadString();
            // An empty name means the value's type was the declared type, unwrapped from Nullable.
            // A name that Type.GetType cannot load throws, because throwOnError is true.
            var type = name.Length == 0 ? Nullable.GetUnderlyingType(declared) ?? declared : TypeCache.GetOrAdd(name, n => Type.GetType(n, true));
            switch (tag)
            {
                case Tag.Enum:
                    return Enum.ToObject(type, r.ReadInt64());
                case Tag.Array:
                    // The length prefix sizes the array before any element is read. Each element
                    // is read with the element type as its declared type.
                    var array = Array.CreateInstance(type.GetElementType(), r.ReadInt32());
                    for (var i = 0; i < array.Length; i++)
                    {
                        array.SetValue(Read(r, type.GetElementType()), i);
                    }
                    return array;
                case Tag.Dictionary:
                    // Entries are assigned through the indexer, so a repeated key keeps its last
                    // value.
                    var dictionary = (IDictionary)Create(type);
                    var pair = ElementTypes(type, typeof(IDictionary<,>)) ?? new[] { typeof(object), typeof(object) };
                    for (var count = r.ReadInt32(); count > 0; count--)
                    {
                        var key = Read(r, pair[0]);
                        dictionary[key] = Read(r, pair[1]);
                    }
                    return dictionary;
                case Tag.List:
                    var list = (IList)Create(type);
                    var elementType = ElementTypes(type, typeof(IList<>))?[0] ?? typeof(object);
                    for (var count = r.ReadInt32(); count > 0; count--)
                    {
                        list.Add(Read(r, elementType));
                    }
                    return list;
                default:
                    // Members are set in the same order in which Write took them, which is why
                    // both sides need matching member lists.
                    var obj = Create(type);
                    foreach (var member in GetMembers(type))
                    {
                        member.Set(obj, Read(r, member.Type));
                    }
                    return obj;
            }
        }

        private static void WritePrimitive(BinaryWriter w, Tag tag, object value)
        {
            switch (tag)
            {
                case Tag.Boolean: w.Write((bool)value); break;
                case Tag.Byte: w.Write((byte)value); break;
                case Tag.SByte: w.Write((sbyte)value); break;
                // A char is written as its fixed 16-bit code unit rather than through Write(char),
                // which encodes with UTF-8 and varies in length. The two bytes match ReadUInt16 in
                // ReadPrimitive.
                case Tag.Char: w.Write((ushort)(char)value); break;
                case Tag.Int16: w.Write((short)value); break;
                case Tag.UInt16: w.Write((ushort)value); break;
                case Tag.Int32: w.Write((int)value); break;
                case Tag.UInt32: w.Write((uint)value); break;
                case Tag.Int64: w.Write((long)value); break;
                case Tag.UInt64: w.Write((ulong)value); break;
                case Tag.Single: w.Write((float)value); break;
                case Tag.Double: w.Write((double)value); break;
                case Tag.Decimal: w.Write((decimal)value); break;
                case Tag.String: w.Write((string)value); break;
                // ToByteArray always gives 16 bytes, which matches ReadBytes(16) on the reading
                // side.
                case Tag.Guid: w.Write(((Guid)value).ToByteArray()); break;
                // ToBinary keeps the Kind along with the ticks. FromBinary restores both, and it
                // converts a Local value to the reading machine's time zone.
                case Tag.DateTime: w.Write(((DateTime)value).ToBinary()); break;
                case Tag.DateTimeOffset:
                    var offset = (DateTimeOffset)value;
                    // The local ticks and the offset ticks are both written, and the reader
                    // rebuilds the same clock time and offset from them.
                    w.Write(offset.Ticks);
                    w.Write(offset.Offset.Ticks);
                    break;
                case Tag.TimeSpan: w.Write(((TimeSpan)value).Ticks); break;
                case Tag.Bytes:
                    var bytes = (byte[])value;
                    // A length prefix comes first, so ReadBytes knows how many bytes belong to
                    // this value.
                    w.Write(bytes.Length);
                    w.Write(bytes);
                    break;
            }
        }

        private static object ReadPrimitive(BinaryReader r, Tag tag)
        {
            switch (tag)
            {
                case Tag.Boolean: return r.ReadBoolean();
                case Tag.Byte: return r.ReadByte();
                case Tag.SByte: return r.ReadSByte();
                case Tag.Char: return (char)r.ReadUInt16();
                case Tag.Int16: return r.ReadInt16();
                case Tag.UInt16: return r.ReadUInt16();
                case Tag.Int32: return r.ReadInt32();
                case Tag.UInt32: return r.ReadUInt32();
                case Tag.Int64: return r.ReadInt64();
                case Tag.UInt64: return r.ReadUInt64();
                case Tag.Single: return r.ReadSingle();
                case Tag.Double: return r.ReadDouble();
                case Tag.Decimal: return r.ReadDecimal();
                case Tag.String: return r.ReadString();
                case Tag.Guid: return new Guid(r.ReadBytes(16));
                case Tag.DateTime: return DateTime.FromBinary(r.ReadInt64());
                case Tag.DateTimeOffset: return new DateTimeOffset(r.ReadInt64(), new TimeSpan(r.ReadInt64()));
                case Tag.TimeSpan: return new TimeSpan(r.ReadInt64());
                case Tag.Bytes: return r.ReadBytes(r.ReadInt32());
                default: throw new InvalidDataException("Unknown Bois tag " + tag);
            }
        }

        private static Type[] ElementTypes(Type type, Type generic)
        {
            // The type itself is checked after its interfaces, so a declared interface such as
            // IList<int> is matched too. Example: Dictionary<string, int> gives [string, int].
            return type.GetInterfaces().Concat(new[] { type })
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == generic)?.GetGenericArguments();
        }

        private static object Create(Type type)
        {
            // Value types, and types with any parameterless constructor, public or not, are built
            // through Activator. Other types are allocated without running a constructor, so their
            // field initializers do not run either.
            return type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : FormatterServices.GetUninitializedObject(type);
        }

        private Member[] GetMembers(Type type)
        {
            return MemberCache.GetOrAdd(Tuple.Create(type, _version), key =>
            {
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                // Indexers are skipped, and a property needs both accessors. GetGetMethod()
                // returns only a public getter, so a property counts as public only when its
                // getter is public.
                var properties = type.GetProperties(flags)
                    .Where(p => p.GetIndexParameters().Length == 0 && p.CanRead && p.CanWrite && Included(p, p.GetGetMethod() != null))
                    .Select(p => Tuple.Create(p.Name, new Member { Type = p.PropertyType, Get = p.GetValue, Set = p.SetValue }));
                // Fields named like auto-property backing fields are skipped, so a property is not
                // written twice through its field. Other fields are kept only when an attribute
                // includes them.
                var fields = type.GetFields(flags)
                    .Where(f => !f.Name.EndsWith("k__BackingField") && Included(f, false))
                    .Select(f => Tuple.Create(f.Name, new Member { Type = f.FieldType, Get = f.GetValue, Set = f.SetValue }));
                // Grouping by name keeps one member when names repeat, and properties come first,
                // so a property wins over a field of the same name. Ordinal order puts capitals
                // first: Zeta, alpha and Beta become Beta, Zeta, alpha on every machine.
                return properties.Concat(fields).GroupBy(m => m.Item1).OrderBy(g => g.Key, StringComparer.Ordinal)
                    .Select(g => g.First().Item2).ToArray();
            });
        }

        private bool Included(MemberInfo member, bool isPublic)
        {
            var attribute = member.GetCustomAttribute<BoisMemberAttribute>(true);
            if (attribute == null)
            {
                // Without an attribute, public properties are taken. Fields, which always arrive
                // here with isPublic false, are left out.
                return isPublic;
            }
            // Example: with _version 2, [BoisMember("V3")] is left out and [BoisMember("V2")] is
            // kept. [BoisMember(false)] excludes a member whatever the version.
            return attribute.Included && (attribute.Version == null || ParseVersion(attribute.Version) <= _version);
        }
    }
}
