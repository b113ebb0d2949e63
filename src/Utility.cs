/*
 * Gathers small server helpers: a deep copy that round-trips an object through BinaryFormatter,
 * with a surrogate so IP addresses copy as their bytes; invariant-culture number parsing and
 * Unix-time conversion; folder creation for a path; UTF-8 GZip packing of text and its reverse;
 * and a warm-up of the protobuf serializers for the wire types. VariantTypeUtil maps a poker
 * variant to its count of private cards.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using ProtoBuf;

namespace PokerGameServer
{
    /// <summary>
    /// Copy, parse, file and compression helpers.
    /// </summary>
    public static class Utility
    {
        /// <summary>Deep copy through BinaryFormatter; the type must be [Serializable].</summary>
        public static T Clone<T>(T source)
        {
            var selector = new SurrogateSelector();
            selector.AddSurrogate(typeof(IPAddress), new StreamingContext(StreamingContextStates.All), new IPAddressSurrogate());
            // Surrogates are matched by exact type, so the runtime subclass of Loopback needs an
            // entry of its own besides IPAddress.
            if (IPAddress.Loopback.GetType() != typeof(IPAddress))
                selector.AddSurrogate(IPAddress.Loopback.GetType(), new StreamingContext(StreamingContextStates.All), new IPAddressSurrogate());
            var formatter = new BinaryFormatter { SurrogateSelector = selector };
            using (var ms = new MemoryStream())
            {
                formatter.Serialize(ms, source);
                // Rewinds the stream so Deserialize reads the graph from its first byte, not from
                // the end where Serialize left it.
                ms.Position = 0;
                return (T)formatter.Deserialize(ms);
            }
        }

        /// <summary>Mono's IPAddress.Loopback and Any (a read-only subclass) are not serializable: copy an address as its bytes.</summary>
        private class IPAddressSurrogate : ISerializationSurrogate
        {
            public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
            {
                info.AddValue("b", ((IPAddress)obj).GetAddressBytes());
            }

            public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                return new IPAddress((byte[])info.GetValue("b", typeof(byte[])));
            }
        }

        public static double StrToDouble(string value)
        {
            double result;
            // Uses the invariant culture with no thousands separators: "3.25" gives 3.25, while
            // "3,25", null or empty text gives 0 instead of an error.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        public static bool StrToBool(string value)
        {
            return Util.StrToBool(value);
        }

        public static int DateTimeToUnixTime(DateTime date)
        {
            // Gives whole seconds since the Unix epoch, cut toward zero. The Kind of date is
            // ignored, so a local time is counted as if it were UTC, and earlier dates give
            // negative values.
            return (int)(date - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>Creates the folder of a path: a folder ending with a separator, or a file's parent.</summary>
        public static void CreateFolderIfNeeded(string path)
        {
            string folder = Path.GetDirectoryName(path);
            // A bare file name has no folder part, so nothing is created. CreateDirectory also
            // makes missing parents and does nothing when the folder exists.
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        }

        /// <summary>GZip of the UTF-8 text (ClientMsg.Str2Serialized); null stays null.</summary>
        public static byte[] Compress(string text)
        {
            if (text == null) return null;
            using (var ms = new MemoryStream())
            {
                using (var zip = new GZipStream(ms, CompressionMode.Compress))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    zip.Write(bytes, 0, bytes.Length);
                }
                // Runs only after the GZipStream is disposed, which writes its last block; ToArray
                // still works once that disposal has closed ms.
                return ms.ToArray();
            }
        }

        public static string Decompress(byte[] data)
        {
            if (data == null) return null;
            // Disposing the reader and zip stream also closes the MemoryStream around data. Data
            // that is not GZip makes the read throw.
            using (var zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var reader = new StreamReader(zip, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>Builds the protobuf serializers of the wire types once, at start.</summary>
        public static void PrepareSerializer()
        {
            Serializer.PrepareSerializer<ServerMsg>();
            Serializer.PrepareSerializer<ClientMsg>();
            Serializer.PrepareSerializer<MemberProfile>();
            Serializer.PrepareSerializer<TableSummary>();
            Serializer.PrepareSerializer<Gift>();
        }
    }

    public static class VariantTypeUtil
    {
        /// <summary>Private cards a player holds at the end of a hand.</summary>
        public static int NbCards(VariantType variant)
        {
            // Omaha gives 4, Omaha5 gives 5 and SevenStud gives 7. Any value not listed falls to
            // 2.
            switch (variant)
            {
                case VariantType.Omaha:
                    return 4;
                case VariantType.Omaha5:
                    return 5;
                case VariantType.SevenStud:
                    return 7;
                default:
                    return 2;
            }
        }
    }
}
