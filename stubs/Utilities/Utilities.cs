// Stand-in for the outside "Utilities" helper library (byte-order conversion and small
// collections), which is not available as a package. Only the members the plug-in calls.
using System;
using System.Collections.Generic;

namespace Utilities
{
    public static class LittleEndianConverter
    {
        public static uint ToUInt32(byte[] buffer, int offset)
        {
            return (uint)(buffer[offset] | buffer[offset + 1] << 8 | buffer[offset + 2] << 16 | buffer[offset + 3] << 24);
        }
    }

    public static class LittleEndianWriter
    {
        public static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            for (int i = 0; i < 4; i++)
                buffer[offset + i] = (byte)(value >> (8 * i));
        }

        public static void WriteUInt64(byte[] buffer, int offset, ulong value)
        {
            for (int i = 0; i < 8; i++)
                buffer[offset + i] = (byte)(value >> (8 * i));
        }
    }

    public static class BigEndianConverter
    {
        public static ushort ToUInt16(byte[] buffer, int offset)
        {
            return (ushort)(buffer[offset] << 8 | buffer[offset + 1]);
        }

        public static uint ToUInt32(byte[] buffer, int offset)
        {
            return (uint)(buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3]);
        }
    }

    public static class ByteReader
    {
        public static byte ReadByte(byte[] buffer, int offset)
        {
            return buffer[offset];
        }
    }

    public static class ByteUtils
    {
        public static bool AreByteArraysEqual(byte[] array1, byte[] array2)
        {
            return array1.AsSpan().SequenceEqual(array2);
        }
    }

    public class KeyValuePairList<TKey, TValue> : List<KeyValuePair<TKey, TValue>>
    {
        public void Add(TKey key, TValue value)
        {
            Add(new KeyValuePair<TKey, TValue>(key, value));
        }
    }
}
