/*
 * Reads values from an archive's JSON metadata. ArchiveReader wraps a stream and closes it on
 * disposal only when it owns it, and MockArchiveReader reports version 0 and an empty root package
 * but throws on every data read. ReaderJsonObject matches keys loosely: underscores count as
 * spaces and case is ignored. A trailing " package id" or " range expression" on the stored key
 * says how the value is held. A packaged value is a long id handed to the ReadPackage callback for
 * raw bytes, and a ranged value is text such as "3..6" expanded into consecutive integers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace PelneNex.Reading
{
    public partial class ArchiveReader : IArchiveReader
    {
        /// <summary>
        /// The stream that is read from; Dispose closes it only when IsBaseStreamOwner is true.
        /// </summary>
        private Stream BaseStream;

        private bool IsBaseStreamOwner;

        /// <summary>
        /// Pass isOwner false when the caller keeps using or closing the stream after this reader
        /// is disposed.
        /// </summary>
        public ArchiveReader(Stream stream, bool isOwner)
        {
            BaseStream = stream;
            IsBaseStreamOwner = isOwner;
        }

        public void Dispose()
        {
            if (IsBaseStreamOwner)
            {
                // The null-conditional lets a reader built with a null stream still be disposed.
                BaseStream?.Dispose();
            }
        }
    }

    /// <summary>
    /// A reader with no content: its root package has every field zero and no children, and each
    /// data read throws.
    /// </summary>
    public class MockArchiveReader : IArchiveReader
    {
        public void Dispose() { }

        public int GetVersion()
        {
            return 0;
        }

        public ReaderPackage GetRoot()
        {
            return new ReaderPackage();
        }

        public IReaderJsonObject ReadJson(ReaderPackage package)
        {
            throw new NotImplementedException("TODO: Return a mock IReaderJson.");
        }

        public ReaderViewer ReadViewer(ReaderPackage package)
        {
            throw new InvalidOperationException("This mock reader returns no data.");
        }

        public void ReadBlock(ReaderSeries series, long blockIndex, Span<byte> buffer)
        {
            throw new InvalidOperationException("This mock reader returns no data.");
        }

        public BlockStats ReadStats(ReaderSeries series, long blockIndex)
        {
            throw new InvalidOperationException("This mock reader returns no data.");
        }
    }

    public class ReaderJsonObject : IReaderJsonObject
    {
        /// <summary>
        /// Set only when this object parsed its own text, so Dispose frees only documents this
        /// object created; an element taken from another document stays usable only while that
        /// document is undisposed.
        /// </summary>
        protected JsonDocument Document;

        protected JsonElement Internal;

        /// <summary>
        /// Maps a package id to its bytes; every nested object built from this one gets the same
        /// callback.
        /// </summary>
        protected Func<long, byte[]> ReadPackage;

        /// <summary>
        /// Both suffixes are compared after underscores become spaces and ignoring case, so
        /// "size_package_id" and "Size Package ID" both mark a packaged value.
        /// </summary>
        private const string PackageModifier = " package id";

        private const string RangeModifier = " range expression";

        protected ReaderJsonObject(JsonElement obj, Func<long, byte[]> readPackage)
        {
            Document = null;
            Internal = obj;
            ReadPackage = readPackage;
        }
        
        public ReaderJsonObject(string json, Func<long, byte[]> readPackage)
        {
            Document = JsonDocument.Parse(json);
            Internal = Document.RootElement;
            ReadPackage = readPackage;
        }

        public void Dispose() => Document?.Dispose();

        /// <summary>
        /// Without modifiers, "data_package_id" is returned as "data", and underscores in any name
        /// come back as spaces.
        /// </summary>
        public IEnumerable<string> GetProperties(bool includeModifiers = false) => Internal.EnumerateObject().Select(i => includeModifiers ? i.Name : Normalize(i.Name));

        public long GetInteger(string key, long fallback = 0)
        {
            // The fallback applies only when the key is absent; GetInt64 throws on a value that is
            // not an integer fitting in a long.
            return FindValue(ref key)?.GetInt64() ?? fallback;
        }

        public string GetString(string key, string fallback = "")
        {
            if (FindValue(ref key) is { } value)
            {
                // FindValue has replaced key with the stored name, so the suffix check sees what
                // the document holds: asking for "Name" when the document has "name_package_id"
                // finds no exact match, matches on the normalized "name", and key becomes
                // "name_package_id".
                if (IsPackaged(key))
                {
                    return Encoding.UTF8.GetString(ReadPackage(value.GetInt64()));
                }

                // A JSON null gives the fallback; GetString throws for numbers, objects and other
                // non-string kinds.
                return value.GetString() ?? fallback;
            }
            return fallback;
        }

        public IReaderJsonObject GetObject(string key)
        {
            if (FindValue(ref key) is { } value)
            {
                if (IsPackaged(key))
                {
                    // The package bytes are parsed as a new JSON document owned by the returned
                    // object, which the caller must dispose.
                    return new ReaderJsonObject(Encoding.UTF8.GetString(ReadPackage(value.GetInt64())), ReadPackage);
                }

                return new ReaderJsonObject(value, ReadPackage);
            }
            return null;
        }

        public long[] GetIntegerArray(string key, long[] fallback = null, long expectedLength = -1)
        {
            long[] result;
            if (FindValue(ref key) is not {} value)
            {
                result = fallback;
            }
            else if (IsPackaged(key))
            {
                result = ParseArray<long>(ReadPackage(value.GetInt64()));
            }
            else if (IsRanged(key))
            {
                var range = ParseRangePairs(value.GetString());
                // Only the first two points are used, inclusive: "3..6" gives [3, 4, 5, 6], and a
                // null range gives the fallback.
                result = range == null ? fallback : Enumerable.Range(0, RangeLength(range)).Select(i => range[0] + i).ToArray();
            }
            else
            {
                result = value.EnumerateArray().Select(i => i.GetInt64()).ToArray();
            }
            // A single value is broadcast: [7] with expectedLength 3 becomes [7, 7, 7]; arrays of
            // any other length are returned unchecked.
            if (result != null && result.Length == 1 && expectedLength > 1)
            {
                // Keeps the cast to int below from dropping bits.
                if (expectedLength > Array.MaxLength)
                {
                    throw new ArgumentOutOfRangeException(nameof(expectedLength));
                }
                result = Enumerable.Repeat(result[0], (int)expectedLength).ToArray();
            }
            return result;
        }

        private static int RangeLength(long[] range)
        {
            // ParseRangePairs guarantees range[0] <= range[1], so the unsigned difference is the
            // true distance even for long.MinValue..long.MaxValue, where signed subtraction would
            // overflow; "3..6" gives span 3 and length 4.
            var span = unchecked((ulong)range[1] - (ulong)range[0]);
            if (span >= (ulong)Array.MaxLength)
            {
                throw new FormatException("Invalid range expression.");
            }
            return (int)span + 1;
        }

        protected static long[] ParseRangePairs(string text)
        {
            // Any whitespace will be stripped and consequently ignored from the resulting string.
            // Note that this parsing does not support inferring sequences mixing +/- directions.
            string[] pairs = (text ?? "").Split(new[] { "..", "," }, StringSplitOptions.RemoveEmptyEntries);
            // Null text, empty text or text made only of separators yields no points, and the
            // caller falls back.
            if (pairs.Length == 0)
            {
                return null;
            }
            // Points must come in start/end pairs: "1..5,8" splits into three parts and throws.
            if ((pairs.Length & 1) == 1)
            {
                throw new FormatException("Invalid range expression.");
            }
            var points = pairs.Select(i => long.Parse(i)).ToArray();
            // Points must not decrease across the whole list: "1..3,5..9" passes, "5..9,1..3"
            // throws, and "4..4" is allowed and gives one value.
            for (int i = 0; i < pairs.Length - 1; i++)
            {
                if (points[i] > points[i + 1])
                {
                    throw new FormatException("Invalid range expression.");
                }
            }
            return points;
        }

        public IReaderJsonObject[] GetObjectArray(string key)
        {
            if (FindValue(ref key) is not {} value)
            {
                return null;
            }
            else if (IsPackaged(key))
            {
                return GetStringArray(value.GetInt64()).Select(i => new ReaderJsonObject(i, ReadPackage)).ToArray();
            }
            else
            {
                // These objects wrap elements of this object's document and do not own it.
                return value.EnumerateArray().Select(i => new ReaderJsonObject(i, ReadPackage)).ToArray();
            }
        }

        public byte[] GetBinary(string key)
        {
            if (FindValue(ref key) is not { } value)
            {
                return null;
            }
            if (IsPackaged(key))
            {
                return ReadPackage(value.GetInt64());
            }
            // An inline value is base64 text; a JSON null decodes to an empty array.
            return Convert.FromBase64String(value.GetString() ?? "");
        }

        /// <summary>
        /// Package layout: string bytes, then a table of longs holding each string's start plus a
        /// closing offset, then a final long giving the table's offset. For "ab" and "cde" that is
        /// 5 text bytes, a table at 5 holding 0, 2, 5, and a last long of 5, 37 bytes in all.
        /// </summary>
        private string[] GetStringArray(long packageId)
        {
            var buffer = ReadPackage(packageId);
            if (buffer == null || buffer.Length < sizeof(long))
            {
                throw new FormatException("Invalid string array package.");
            }
            var jsonMap = BitConverter.ToInt64(buffer, buffer.Length - sizeof(long));
            if (jsonMap < 0 || jsonMap > buffer.Length - sizeof(long))
            {
                throw new FormatException("Invalid string array package.");
            }
            var jsonStarts = ParseArray<long>(buffer, jsonMap, buffer.Length - sizeof(long) - jsonMap);
            // With one entry there is only the closing offset, giving zero strings.
            if (jsonStarts.Length == 0)
            {
                throw new FormatException("Invalid string array package.");
            }
            var result = new string[jsonStarts.Length - 1];
            for (int i = 0; i < result.Length; i++)
            {
                // Each slice must lie within the buffer and must not run backwards before it is
                // decoded.
                if (jsonStarts[i] < 0 || jsonStarts[i + 1] < jsonStarts[i] || jsonStarts[i + 1] > buffer.Length)
                {
                    throw new FormatException("Invalid string array package.");
                }
                result[i] = Encoding.UTF8.GetString(buffer, (int)jsonStarts[i], (int)(jsonStarts[i + 1] - jsonStarts[i]));
            }
            return result;
        }

        /// <summary>
        /// An exact, case-sensitive lookup runs first; otherwise the first property whose
        /// normalized name matches wins, and key is rewritten to that stored name.
        /// </summary>
        protected JsonElement? FindValue(ref string key)
        {
            if (key == null)
            {
                return null;
            }
            if (Internal.TryGetProperty(key, out var element))
            {
                return element;
            }
            foreach (var property in Internal.EnumerateObject())
            {
                if (IsKeyMatch(property.Name, key))
                {
                    key = property.Name;
                    return property.Value;
                }
            }
            return null;
        }

        protected bool IsKeyMatch(string a, string b)
        {
            return Normalize(a).Equals(Normalize(b), StringComparison.OrdinalIgnoreCase);
        }

        protected string Normalize(string key)
        {
            key = key.Replace('_', ' ');
            // The suffixes cannot both match, so the order only picks which length to cut:
            // "count_range_expression" becomes "count".
            var mod = IsRanged(key) ? RangeModifier.Length : (IsPackaged(key) ? PackageModifier.Length : 0);
            return key.Substring(0, key.Length - mod);
        }

        private static bool IsPackaged(string key) => key.Replace('_', ' ').EndsWith(PackageModifier, StringComparison.OrdinalIgnoreCase);

        private static bool IsRanged(string key) => key.Replace('_', ' ').EndsWith(RangeModifier, StringComparison.OrdinalIgnoreCase);

        private static T[] ParseArray<T>(byte[] buffer) where T : unmanaged => ParseArray<T>(buffer, 0, buffer.Length);

        /// <summary>
        /// Leftover bytes past a whole element are dropped: 20 bytes read as longs give 2 values,
        /// copied in machine byte order.
        /// </summary>
        private static T[] ParseArray<T>(byte[] buffer, long offset, long count) where T : unmanaged
        {
            var size = Marshal.SizeOf(typeof(T));
            var result = new T[count / size];
            Buffer.BlockCopy(buffer, (int)offset, result, 0, result.Length * size);
            return result;
        }
    }
}
