/*
 * Decodes big-endian binary messages into objects by reflection. Each field type maps to a parser
 * that reports its size and builds its value, and ByteArrayToObj walks the fields, advancing the
 * offset by each size. On little-endian hosts number bytes are reversed in place in the caller's
 * array, so parsing changes the message. Arrays and strings carry a 4-byte element count before
 * their elements.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Reflection;

internal class MsgParser
{
    private static Dictionary<Type, ParserType> types;
    /// <summary>
    /// Array.Reverse matches the (array, offset, length) shape; on big-endian hosts the bytes are
    /// already in order and nothing is done.
    /// </summary>
    public static Action<byte[], int, int> fixEndianness = BitConverter.IsLittleEndian ? new Action<byte[], int, int>(Array.Reverse) : (arr, offset, size) => {} ;

    static MsgParser()
    {
        // A color takes three bytes, red, green and blue, each divided by 255; a Vector2 is two
        // 4-byte floats.
        types = new Dictionary<Type, ParserType>
        {
            { typeof(bool), new GenericType(1, (byte[] arr, int offset) => arr[offset] != 0) },
            { typeof(byte), new GenericType(1, (byte[] arr, int offset) => arr[offset]) },
            { typeof(int), new GenericType(4, (byte[] arr, int offset) => { fixEndianness(arr, offset, 4); return BitConverter.ToInt32(arr, offset); }) },
            { typeof(float), new GenericType(4, (byte[] arr, int offset) => { fixEndianness(arr, offset, 4); return BitConverter.ToSingle(arr, offset); }) },
            { typeof(UnityEngine.Vector2), new GenericType(8, (byte[] arr, int offset) => { fixEndianness(arr, offset, 4); fixEndianness(arr, offset + 4, 4); return new UnityEngine.Vector2(BitConverter.ToSingle(arr, offset), BitConverter.ToSingle(arr, offset + 4)); }) },
            { typeof(UnityEngine.Color), new GenericType(3, (byte[] arr, int offset) => new UnityEngine.Color(arr[offset] / 255f, arr[offset + 1] / 255f, arr[offset + 2] / 255f)) },
            { typeof(string), new StringType() },
        };
    }

    /// <summary>
    /// Fills every public instance field of a new object of the given type, base class fields
    /// first and each class's fields in declaration order.
    /// </summary>
    public static object ByteArrayToObj(byte[] arr, int offset, Type type)
    {
        object obj = Activator.CreateInstance(type);
        List<Type> hierarchy = new List<Type>();

        // Base types come first: for ImageConfig the list is BaseMediaStimConfig then ImageConfig,
        // so duration is read after oscilRot.
        for (Type t = type; t != typeof(object); t = t.BaseType)
            hierarchy.Insert(0, t);

        foreach (Type t in hierarchy)
        {
            // Worked start of a BaseMediaStimConfig: url takes 4 count bytes plus its UTF-8 bytes,
            // then projectShape 1 byte, cylinderRad 4, wrapMode 1 and offsetPos 8.
            foreach (FieldInfo field in t.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                ParserType parser = GetParserType(field.FieldType);
                // Size is read first, because parsing reverses number bytes in place.
                int size = parser.GetSize(arr, offset);
                field.SetValue(obj, parser.ToObj(arr, offset));
                offset += size;
            }
        }

        return obj;
    }

    private static ParserType GetParserType(Type t)
    {
        if (t.IsArray)
            return new ArrayType(t.GetElementType());
        else if (t.IsEnum)
            return new EnumType(t);

        // Any type missing from the table makes the dictionary lookup throw.
        return types[t];
    }

    private interface ParserType {
        int GetSize(byte[] arr, int offset);
        object ToObj(byte[] arr, int offset);
    }

    private class GenericType: ParserType
    {
        private int size;
        private Func<byte[], int, object> toObj;

        public GenericType(int size, Func<byte[], int, object> toObj)
        {
            this.size = size;
            this.toObj = toObj;
        }

        public int GetSize(byte[] arr, int offset) => size;

        public object ToObj(byte[] arr, int offset) => toObj(arr, offset);
    }

    private class EnumType: ParserType
    {
        private Type type;

        public EnumType(Type type)
        {
            this.type = type;
        }

        public int GetSize(byte[] arr, int offset) => 1;

        public object ToObj(byte[] arr, int offset) => Enum.ToObject(type, arr[offset]);
    }

    private class ArrayType: ParserType
    {
        private Type elemsType;

        public ArrayType(Type elemsType)
        {
            this.elemsType = elemsType;
        }

        public int GetElementsCount(byte[] arr, int offset)
        {
            // The count is reversed in a copy, so GetSize and ToObj can both read it with the same
            // result: bytes 00 00 00 03 give 3.
            byte[] buffer = new byte[4];
            Array.Copy(arr, offset, buffer, 0, 4);
            fixEndianness(buffer, 0, 4);
            int count = BitConverter.ToInt32(buffer, 0);

            // Every element takes at least one byte, so the count cannot exceed the bytes left in the message
            if (count < 0 || count > arr.Length - offset - 4)
                throw new ArgumentOutOfRangeException(nameof(arr), "Array element count does not fit in the message");

            return count;
        }

        /// <summary>
        /// The element size is taken at the first element and multiplied by the count, plus the 4
        /// count bytes.
        /// </summary>
        public int GetSize(byte[] arr, int offset) =>
            GetElementsCount(arr, offset) * GetParserType(elemsType).GetSize(arr, offset + 4) + 4;

        public virtual object ToObj(byte[] arr, int offset)
        {
            Array array = Array.CreateInstance(elemsType, GetElementsCount(arr, offset));
            offset += 4;

            ParserType parser = GetParserType(elemsType);
            // That first element's size is used as the stride for every element.
            int size = parser.GetSize(arr, offset);

            for (int i = 0; i < array.Length; ++i)
            {
                array.SetValue(parser.ToObj(arr, offset), i);
                offset += size;
            }

            return array;
        }
    }

    private class StringType : ArrayType
    {
        public StringType() : base(typeof(byte)) {} 

        /// <summary>
        /// A string is a byte array decoded as UTF-8, so its size is 4 plus the byte count.
        /// </summary>
        public override object ToObj(byte[] arr, int offset) => Encoding.UTF8.GetString((byte[])base.ToObj(arr, offset));
    }
}
