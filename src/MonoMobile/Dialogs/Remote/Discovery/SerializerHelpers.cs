/*
 * Turns an object's instance fields into a flat byte array and rebuilds an object of a given type
 * from such bytes, using reflection over both public and private fields. Only string, int and bool
 * fields are handled; any other field type throws. Fields are written back to back with no names
 * or tags, so Deserialize lines up only if the target type yields the same fields in the same
 * order. Ints take 4 little-endian bytes, bools 1 byte, and strings a 4-byte length prefix
 * followed by their UTF-8 bytes.
 */
using System;
using System.Text;
using System.Reflection;

namespace MonoMobile.Dialogs.Remote.Discovery
{
    public static class SerializerHelpers
    {
        #region Fields
        /// <summary>
        /// Size of the scratch buffer Serialize writes into; the result is trimmed to the bytes
        /// actually used.
        /// </summary>
        private const int MAX_SERIALIZED_SIZE = 1024;
        #endregion

        #region Serializer/Deserializer helpers.
        public static byte[] Serialize(Object o)
        {
            byte[] buffer = new byte[SerializerHelpers.MAX_SERIALIZED_SIZE];
            int size = 0;
            
            FieldInfo[] fields = o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach(FieldInfo field in fields)
            {
                if(field.FieldType == typeof(string))
                {
                    string value = (string)field.GetValue(o);
                    // Strings vary in width, so size advances by FromString's return value rather
                    // than a fixed count.
                    size += SerializerHelpers.FromString(value, buffer, size);
                }
                else if(field.FieldType == typeof(int))
                {
                    int value = (int)field.GetValue(o);
                    SerializerHelpers.FromInt(value, buffer, size);
                    size += 4;
                }
                else if(field.FieldType == typeof(bool))
                {
                    bool value = (bool)field.GetValue(o);
                    SerializerHelpers.FromBool(value, buffer, size);
                    size += 1;
                }
                else
                {
                    throw new Exception("Unsupported type for serialization.");
                }
            }
            
            // Copies only the written prefix so the caller gets exactly size bytes.
            byte[] rBuffer = new byte[size];
            for(int i=0; i<size; ++i)
                rBuffer[i] = buffer[i];
            
            return rBuffer;
        }

        public static Object Deserialize(byte[] buffer, Type t)
        {
            int offset = 0;
            // The type needs a public parameterless constructor, otherwise GetConstructor returns
            // null and Invoke fails; field values read below replace whatever the constructor set.
            Object o = t.GetConstructor(new Type[0]).Invoke(null);
            
            FieldInfo[] fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach(FieldInfo field in fields)
            {
                if(field.FieldType == typeof(string))
                {
                    string value;
                    offset += SerializerHelpers.ToString(buffer, offset, out value);
                    field.SetValue(o, value);
                }
                else if(field.FieldType == typeof(int))
                {
                    int value = SerializerHelpers.ToInt(buffer, offset);
                    offset += 4;
                    field.SetValue(o, value);
                }
                else if(field.FieldType == typeof(bool))
                {
                    bool value = SerializerHelpers.ToBool(buffer, offset);
                    offset += 1;
                    field.SetValue(o, value);
                }
                else
                {
                    throw new Exception("Unsupported type for deserialization.");
                }
            }
            
            return o;
        }

        static private int FromString(string theString, byte[] buffer, int offset)
        {
            // A null string is written as an empty one, so null comes back as "". For example,
            // "hé" encodes to 3 bytes.
            byte[] temp = Encoding.UTF8.GetBytes(theString ?? "");
            int count = temp.Length;
            
            // Write the size as an int.
            SerializerHelpers.FromInt(count, buffer, offset);
            
            // Copy the bytes.
            int byteOffset = offset + sizeof(int);
            foreach(byte b in temp)
                buffer[byteOffset++] = b;
            
            // Returns the 4-byte prefix plus the string bytes, e.g. 7 for "hé".
            return (byteOffset - offset);
        }
        static private int ToString(byte[] buffer, int offset, out string theString)
        {
            // Get the size.
            int count = SerializerHelpers.ToInt(buffer, offset);
            int byteOffset = offset + sizeof(int);
            // Rejects a negative length or one running past the buffer end before copying, so a
            // corrupt prefix raises this exception instead of an index error.
            if(count < 0 || count > buffer.Length - byteOffset)
            {
                throw new Exception("Invalid string length for deserialization.");
            }
            
            // Copy the bytes into a new buffer.
            byte[] temp = new byte[count];
            int tempOffset = 0;
            while(tempOffset < count)
            {
                temp[tempOffset++] = buffer[byteOffset++];
            }
            
            // Decode those bytes into a string.
            theString = new String(Encoding.UTF8.GetChars(temp));
            
            return (byteOffset - offset);
        }
        
        static private void FromInt(int theInt, byte[] buffer, int offset)
        {
            // Little-endian: 258 is written as 02 01 00 00.
            buffer[offset + 0] = (byte)((theInt >> 0) & 0xff);
            buffer[offset + 1] = (byte)((theInt >> 8) & 0xff);
            buffer[offset + 2] = (byte)((theInt >> 16) & 0xff);
            buffer[offset + 3] = (byte)((theInt >> 24) & 0xff);		
        }
        static private int ToInt(byte[] buffer, int offset)
        {
            // Shifting the fourth byte into the top bits restores the sign, so four 0xff bytes
            // read back as -1.
            int theInt = (buffer[offset + 0]) |
                        (((int)buffer[offset + 1]) << 8) |
                        (((int)buffer[offset + 2]) << 16) |
                        (((int)buffer[offset + 3]) << 24);
            return theInt;
        }
        
        static private void FromBool(bool theBool, byte[] buffer, int offset)
        {
            buffer[offset + 0] = (byte)((theBool == true)? 1 : 0);
        }
        static private bool ToBool(byte[] buffer, int offset)
        {
            // Any nonzero byte reads as true, not only the 1 that FromBool writes.
            return (buffer[offset + 0] == 0)? false : true;
        }
        #endregion
    }
}
