/*
 * Turns a LandChartData object graph into a byte array and back, using reflection. Write emits a
 * fixed marker and Version, then WriteValue walks the object. Read checks both header values
 * before ReadValue rebuilds the object. Each walker must consume exactly what the other produces,
 * in the same order, so any type handled in one has to be handled identically in the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Selronor.Demo {
    public static class LandRuntimeCache {
        /// <summary>
        /// Read rejects any blob whose stored version differs from this value, so it needs to
        /// change whenever the byte layout changes.
        /// </summary>
        public const int Version = 1;
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Caches each type's public instance fields, sorted by ordinal name so that write and read
        /// visit them in the same order whatever order reflection returns. The lock guards the
        /// shared static dictionary.
        /// </summary>
        static FieldInfo[] Fields(Type type) {
            lock (fields) {
                FieldInfo[] existing;
                if (!fields.TryGetValue(type, out existing)) {
                    existing = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
                    Array.Sort(existing, delegate(FieldInfo a, FieldInfo b) { return string.CompareOrdinal(a.Name, b.Name); });
                    fields[type] = existing;
                }
                return existing;
            }
        }
        public static byte[] Write(LandChartData data) {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream)) {
                writer.Write(0x4E4C4C44);
                writer.Write(Version);
                WriteValue(writer, typeof(LandChartData), data);
                return stream.ToArray();
            }
        }
        static void WriteValue(BinaryWriter w, Type t, object value) {
            if (t == typeof(int)) { w.Write((int)value); return; }
            if (t == typeof(float)) { w.Write((float)value); return; }
            if (t == typeof(bool)) { w.Write((bool)value); return; }
            // Strings and vertices are preceded by a bool presence flag. A null string costs one
            // false byte and no text.
            if (t == typeof(string)) {
                w.Write(value != null);
                if (value != null) w.Write((string)value);
                return;
            }
            if (t == typeof(LandVertex)) {
                w.Write(value != null);
                if (value != null) {
                    LandVertex v = (LandVertex)value;
                    w.Write(v.x); w.Write(v.z); w.Write(v.elevation); w.Write(v.landCover);
                }
                return;
            }
            if (t.IsArray) {
                Array array = (Array)value;
                // Arrays store their length first, with -1 meaning null, so an empty array (length
                // 0) and a null one stay distinct.
                w.Write(array != null ? array.Length : -1);
                if (array == null) return;
                // int arrays are copied as raw memory rather than element by element: three ints
                // become the count 3 followed by 12 bytes.
                if (t == typeof(int[])) {
                    byte[] bytes = new byte[array.Length * 4];
                    Buffer.BlockCopy(array, 0, bytes, 0, bytes.Length);
                    w.Write(bytes);
                } else {
                    foreach (object item in array) WriteValue(w, t.GetElementType(), item);
                }
                return;
            }
            // Any other type is written as a presence flag followed by its public fields in sorted
            // order, recursing into each field's declared type.
            w.Write(value != null);
            if (value == null) return;
            foreach (FieldInfo field in Fields(t)) WriteValue(w, field.FieldType, field.GetValue(value));
        }
        public static LandChartData Read(byte[] bytes) {
            using (MemoryStream stream = new MemoryStream(bytes, false))
            using (BinaryReader reader = new BinaryReader(stream)) {
                if (reader.ReadInt32() != 0x4E4C4C44 || reader.ReadInt32() != Version)
                    throw new InvalidDataException("Land cache version mismatch");
                LandChartData data = (LandChartData)ReadValue(reader, typeof(LandChartData));
                // Leftover bytes mean the blob does not match the layout this code expects, so it
                // is rejected.
                if (stream.Position != stream.Length) throw new InvalidDataException("Trailing land cache data");
                return data;
            }
        }
        static object ReadValue(BinaryReader r, Type t) {
            if (t == typeof(int)) return r.ReadInt32();
            if (t == typeof(float)) return r.ReadSingle();
            if (t == typeof(bool)) return r.ReadBoolean();
            if (t == typeof(string)) return r.ReadBoolean() ? r.ReadString() : null;
            if (t == typeof(LandVertex)) return !r.ReadBoolean() ? null : new LandVertex { x = r.ReadSingle(), z = r.ReadSingle(), elevation = r.ReadSingle(), landCover = r.ReadInt32() };
            if (t.IsArray) {
                int length = r.ReadInt32();
                if (length == -1) return null;
                // Counts above 20,000,000 are refused before anything is allocated. At that cap,
                // length * 4 is 80,000,000, which is within int range.
                if (length < 0 || length > 20000000) throw new InvalidDataException("Invalid land cache count");
                if (t == typeof(int[])) {
                    byte[] bytes = r.ReadBytes(checked(length * 4));
                    // ReadBytes returns fewer bytes at the end of the stream instead of throwing,
                    // so a short read is turned into an error here.
                    if (bytes.Length != length * 4) throw new EndOfStreamException();
                    int[] ints = new int[length];
                    Buffer.BlockCopy(bytes, 0, ints, 0, bytes.Length);
                    return ints;
                }
                Type element = t.GetElementType();
                Array result = Array.CreateInstance(element, length);
                for (int i = 0; i < length; i++) result.SetValue(ReadValue(r, element), i);
                return result;
            }
            if (!r.ReadBoolean()) return null;
            // The type needs a public parameterless constructor. Its fields are then filled in the
            // same sorted order that Write used.
            object value = Activator.CreateInstance(t);
            foreach (FieldInfo field in Fields(t)) field.SetValue(value, ReadValue(r, field.FieldType));
            return value;
        }
    }
}
