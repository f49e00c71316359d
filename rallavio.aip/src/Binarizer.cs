using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace rallavio.aip
{
    /// <summary>
    /// Provides methods for encoding and decoding all properties of the object into array of bytes.
    /// </summary>
    public static class Binarizer
    {
        /// <summary>
        /// Extracts all serizible properties, encodes its values into bytes and writes them into output stream.
        /// For list types extracts all list item property values and writes them into output stream prefixed with item count packet.
        /// For class types all serizible properties are extracted recursivelly up to <see cref="Message"/> derived object.
        /// For primitive types writes its native value directly into output stream.
        /// </summary>
        /// <param name="ms_">Output stream.</param>
        /// <param name="obj_">Object.</param>
        /// <param name="caller_">Name of the method caller member.</param>
        /// <param name="exceptProps">Properties to exclude from binarization.</param>
        public static void Binarize(MemoryStream ms_, Object obj_, [CallerMemberName]String caller_ = null, params String[] exceptProps)
        {
            if (obj_ == null) return;
            var type = obj_.GetType();
            if (!type.IsClass || isFramework(type.Assembly)) throw new InvalidOperationException();
            var props = getProperties(type, exceptProps.Union(new[] { caller_ }));
            var nullable = getNullableProperties(props);
            if (nullable.Length > 0)
            {
                byte bv = 0x00;
                var m = 1;
                foreach (var p in nullable)
                {
                    if (m == nullMaskLength << 5) //256
                    {
                        ms_.WriteByte(bv);
                        bv = 0x00;
                        m = 1;
                    }
                    if (p.GetValue(obj_) != null) bv |= (byte)m;
                    m <<= 1;
                }
                ms_.WriteByte(bv);
            }
            foreach (var p in props)
            {
                var value = p.GetValue(obj_);
                if (value != null)
                {
                    if (Nullable.GetUnderlyingType(p.PropertyType) != null)
                        binarize(ms_, Convert.ChangeType(value, Nullable.GetUnderlyingType(p.PropertyType)), Nullable.GetUnderlyingType(p.PropertyType));
                    else
                        binarize(ms_, value, p.PropertyType);
                }
            }
        }
        /// <summary>
        /// Extracts data bytes from input stream, decodes the values of all serizible properties of the object from extracted data bytes.
        /// For list types creates the list with the item objects.
        /// For class types extracts properties recursivelly up to <see cref="Message"/> derived object.
        /// For primitive types read its native value.
        /// </summary>
        /// <param name="ms_">Input stream.</param>
        /// <param name="obj_">Request object.</param>
        /// <param name="caller_">Name of the method caller member.</param>
        /// <param name="exceptProps">Properties to exclude from debinarization.</param>
        public static void DeBinarize(MemoryStream ms_, Object obj_, [CallerMemberName]String caller_ = null, params String[] exceptProps)
        {
            if (obj_ == null) return;
            var type = obj_.GetType();
            if (!type.IsClass || isFramework(type.Assembly)) throw new InvalidOperationException();
            var props = getProperties(type, exceptProps.Union(new[] { caller_ }));
            var nullable = getNullableProperties(props);
            var flist = new System.Collections.Generic.List<PropertyInfo>();
            if (nullable.Length > 0)
            {
                byte bv = (byte)ms_.ReadByte();
                int m = 1;
                foreach (var p in nullable)
                {
                    if (m == nullMaskLength << 5) //256
                    {
                        bv = (byte)ms_.ReadByte();
                        m = 1;
                    }
                    if (((byte)m & bv) == 0x00) flist.Add(p);
                    m <<= 1;
                }
            }
            foreach (var prop in props.Except(flist))
            {
                Type btype = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                if (IsListType(btype))
                {
                    var coll = prop.GetValue(obj_) as System.Collections.IList;
                    deBinarizeList(ms_, coll, prop.PropertyType.GenericTypeArguments[0]);
                }
                else if (IsDictType(btype))
                {
                    var coll = prop.GetValue(obj_) as System.Collections.IDictionary;
                    deBinarizeDict(ms_, coll, prop.PropertyType.GenericTypeArguments);
                }
                else
                {
                    var value = deBinarize(ms_, btype);
                    prop.SetValue(obj_, value);
                }
            }
        }

        private static void binarize(MemoryStream ms_, Object obj_, Type propType_)
        {
            if (obj_ == null) throw new InvalidOperationException();
            var type = obj_.GetType();
            if (type.IsClass && !isFramework(type.Assembly))
            {
                if (obj_ is Message)
                    rallavio.stream.write(ms_, (obj_ as Message).Data, true);
                else Binarize(ms_, obj_);
            }
            else if (propType_ == typeof(Object))
                rallavio.stream.writeObject(ms_, obj_);
            else if (IsListType(propType_))
            {
                var list = obj_ as System.Collections.IList;
                rallavio.stream.writePacked(ms_, (UInt64)list.Count);
                foreach (var item in list) binarize(ms_, item, propType_.GenericTypeArguments[0]);
            }
            else if (IsDictType(propType_))
            {
                var dict = obj_ as System.Collections.IDictionary;
                rallavio.stream.writePacked(ms_, (UInt64)dict.Count);
                foreach (System.Collections.DictionaryEntry entry in dict)
                {
                    binarize(ms_, entry.Key, propType_.GenericTypeArguments[0]);
                    binarize(ms_, entry.Value, propType_.GenericTypeArguments[1]);
                }
            }
            else rallavio.stream.write(ms_, obj_);
        }
        private static object deBinarize(MemoryStream ms_, Type type_)
        {

            if ((type_.IsClass && !isFramework(type_.Assembly)) || IsListType(type_) || IsDictType(type_))
            {
                var obj = type_.Assembly.CreateInstance(type_.FullName);
                if (typeof(Message).IsAssignableFrom(type_))
                    (obj as Message).Data = rallavio.stream.readBytes(ms_);
                else if (IsListType(type_))
                    deBinarizeList(ms_, obj as System.Collections.IList, type_.GenericTypeArguments[0]);
                else if (IsDictType(type_))
                    deBinarizeDict(ms_, obj as System.Collections.IDictionary, type_.GenericTypeArguments);
                else DeBinarize(ms_, obj);
                return obj;
            }
            return rallavio.stream.readObject(ms_, type_);
        }
        private static void deBinarizeList(MemoryStream ms_, System.Collections.IList coll_, Type itemType_)
        {
            var itemCount = (int)rallavio.stream.readPacked(ms_);
            for (var i = 0; i < itemCount; ++i)
            {
                coll_.Add(deBinarize(ms_, itemType_));
            }
        }
        private static void deBinarizeDict(MemoryStream ms_, System.Collections.IDictionary coll_, Type[] itemsType_)
        {
            var itemCount = (int)rallavio.stream.readPacked(ms_);
            for (var i = 0; i < itemCount; ++i) coll_.Add(deBinarize(ms_, itemsType_[0]), deBinarize(ms_, itemsType_[1]));
        }
        private static PropertyInfo[] getProperties(Type type_, IEnumerable<String> except_)
        {
            var lst = new System.Collections.Generic.List<PropertyInfo>();
            var type = type_;
            while ((type == type_) || (type != null && !exceptTypes.Contains(type)))
            {
                lst.AddRange(type.GetProperties(BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.Instance));
                type = type.BaseType;
            }
            return lst.Where(p => (p.GetMethod != null) && (p.SetMethod != null) && !except_.Contains(p.Name)).ToArray();
        }
        private static bool IsListType(Type t_)
        {
            return (t_ != typeof(Byte[])) && t_.GetInterfaces().Any(i => i == typeof(System.Collections.IList));
        }
        private static bool IsDictType(Type t_)
        {
            return (t_ != typeof(Byte[])) && t_.GetInterfaces().Any(i => i == typeof(System.Collections.IDictionary));
        }
        private static PropertyInfo[] getNullableProperties(PropertyInfo[] props_)
        {
            return props_.Where(p => !IsListType(p.PropertyType) && !IsDictType(p.PropertyType) && (!p.PropertyType.IsValueType || Nullable.GetUnderlyingType(p.PropertyType) != null)).ToArray();
        }
        /// <summary>
        /// Framework types are written as values. Mono does not report its mscorlib as being in the
        /// GAC, so it is named here too.
        /// </summary>
        private static bool isFramework(Assembly assembly_)
        {
            return assembly_.GlobalAssemblyCache || assembly_ == typeof(Object).Assembly;
        }
        private const int nullMaskLength = 8;
        private static readonly Type[] exceptTypes = new[] { typeof(Object), typeof(Message) };
    }

}
