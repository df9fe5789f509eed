/*
 * Parses a DER-encoded subject name (a SEQUENCE of SETs of attribute SEQUENCEs, each holding an
 * object identifier and a value) and returns the text of its one common-name attribute. DerReader
 * walks a byte range and produces DerValue records, which hold the tag byte and the offset and
 * length of the contents within the shared array; nested readers built over those ranges descend
 * one level. ReadSingleCommonName drives the walk, IsValidObjectIdentifier checks each identifier,
 * and DecodeDirectoryString decodes the chosen value by its string type. Malformed encoding throws
 * the CryptographicException from InvalidEncoding, while a well-formed name with no single usable
 * common name yields null.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Akka.Util.Internal
{
    internal static class DerEncoding
    {
        internal const byte SequenceTag = 0x30;
        internal const byte SetTag = 0x31;
        internal const byte ObjectIdentifierTag = 0x06;
        internal const int Utf8StringTagNumber = 12;
        internal const int NumericStringTagNumber = 18;
        internal const int PrintableStringTagNumber = 19;
        internal const int T61StringTagNumber = 20;
        internal const int Ia5StringTagNumber = 22;
        internal const int UniversalStringTagNumber = 28;
        internal const int BmpStringTagNumber = 30;
        /// <summary>
        /// The upper bound on significant bits in one identifier arc; IsValidObjectIdentifier
        /// rejects longer arcs.
        /// </summary>
        private const int MaxObjectIdentifierArcBits = 128;
        /// <summary>
        /// The limit on total arcs. The first encoded subidentifier carries two arcs, so the
        /// validator allows 62 further subidentifiers.
        /// </summary>
        private const int MaxObjectIdentifierArcs = 64;

        internal const string PrintableStringCharacters =
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 '()+,-./:=?";

        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false,
            throwOnInvalidBytes: true);

        /// <summary>
        /// Structural errors throw. Null is returned in three cases: no common name, more than one,
        /// or one that shares its SET with other attributes. Null is also returned when the value's
        /// string type is not decoded.
        /// </summary>
        internal static string ReadSingleCommonName(byte[] rawSubjectName)
        {
            var subjectName = new DerReader(rawSubjectName, 0, rawSubjectName.Length);
            var sequence = subjectName.ReadValue();

            // Trailing bytes after the outer SEQUENCE are rejected, so the whole array must be
            // exactly one value.
            if (sequence.Tag != SequenceTag || subjectName.HasData)
                throw InvalidEncoding();

            var commonNameCount = 0;
            var hasInvalidRelativeDistinguishedName = false;
            // Holds the last common-name value seen; it is only used once the counts prove there
            // was exactly one.
            var commonNameValue = default(DerValue);

            var rdns = new DerReader(rawSubjectName, sequence.ContentOffset, sequence.ContentLength);
            while (rdns.HasData)
            {
                var rdn = rdns.ReadValue();
                // An empty SET is rejected because each relative distinguished name needs at least
                // one attribute.
                if (rdn.Tag != SetTag || rdn.ContentLength == 0)
                    throw InvalidEncoding();

                var attributes = new DerReader(rawSubjectName, rdn.ContentOffset, rdn.ContentLength);
                var attributeCount = 0;
                var commonNameAttributeCount = 0;
                while (attributes.HasData)
                {
                    var attribute = attributes.ReadValue();
                    if (attribute.Tag != SequenceTag)
                        throw InvalidEncoding();

                    var attributeReader = new DerReader(rawSubjectName, attribute.ContentOffset,
                        attribute.ContentLength);
                    var oid = attributeReader.ReadValue();

                    if (oid.Tag != ObjectIdentifierTag || !IsValidObjectIdentifier(rawSubjectName, oid))
                        throw InvalidEncoding();

                    var value = attributeReader.ReadValue();
                    // An attribute must hold exactly an identifier and a value. ReadValue already
                    // throws if the value is missing.
                    if (attributeReader.HasData)
                        throw InvalidEncoding();

                    attributeCount++;
                    if (!IsCommonNameOid(rawSubjectName, oid))
                        continue;

                    commonNameAttributeCount++;
                    commonNameValue = value;
                }

                // RDNs without a common name are only validated, not counted.
                if (commonNameAttributeCount == 0)
                    continue;

                // A common name inside a multi-valued RDN (or two in one SET) makes the whole name
                // unusable rather than being picked from.
                if (attributeCount > 1)
                    hasInvalidRelativeDistinguishedName = true;
                else
                    commonNameCount++;
            }

            if (hasInvalidRelativeDistinguishedName || commonNameCount != 1)
                return null;

            return DecodeDirectoryString(rawSubjectName, commonNameValue);
        }

        /// <summary>
        /// Only universal-class NumericString, PrintableString, IA5String, UTF8String, T61String
        /// and BMPString values are decoded; any other tag gives null. Character set violations
        /// throw.
        /// </summary>
        private static string DecodeDirectoryString(byte[] data, DerValue value)
        {
            if (!value.IsUniversal)
                return null;

            string decoded;
            switch (value.TagNumber)
            {
                case Utf8StringTagNumber:
                    RequirePrimitive(value);
                    decoded = DecodeUtf8(data, value) ?? throw InvalidEncoding();
                    break;
                case NumericStringTagNumber:
                    RequirePrimitive(value);
                    decoded = DecodeRestrictedAscii(data, value, "0123456789 ");
                    break;
                case PrintableStringTagNumber:
                    RequirePrimitive(value);
                    decoded = DecodeRestrictedAscii(data, value, PrintableStringCharacters);
                    break;
                case T61StringTagNumber:
                    RequirePrimitive(value);
                    // T61 content is read as strict UTF-8 first; if that fails, each byte becomes
                    // the char of the same code, so the branch never yields null.
                    decoded = DecodeUtf8(data, value) ?? DecodeLatin1(data, value);
                    break;
                case Ia5StringTagNumber:
                    RequirePrimitive(value);
                    decoded = DecodeRestrictedAscii(data, value, allowed: null);
                    break;
                case BmpStringTagNumber:
                    RequirePrimitive(value);
                    decoded = DecodeBmp(data, value);
                    break;
                default:
                    return null;
            }

            // Trailing NUL characters are stripped from every decoded form.
            return decoded.TrimEnd('\0');
        }

        internal static void RequirePrimitive(DerValue value)
        {
            if (value.IsConstructed)
                throw InvalidEncoding();
        }

        internal static void RequireConstructed(DerValue value)
        {
            if (!value.IsConstructed)
                throw InvalidEncoding();
        }

        /// <summary>
        /// Returns null instead of throwing on invalid byte sequences, so callers choose whether
        /// that is an error or a cue to fall back.
        /// </summary>
        internal static string DecodeUtf8(byte[] data, DerValue value)
        {
            try
            {
                return StrictUtf8.GetString(data, value.ContentOffset, value.ContentLength);
            }
            catch (DecoderFallbackException)
            {
                return null;
            }
        }

        private static string DecodeLatin1(byte[] data, DerValue value)
        {
            var chars = new char[value.ContentLength];
            for (var i = 0; i < chars.Length; i++)
                chars[i] = (char)data[value.ContentOffset + i];
            return new string(chars);
        }

        /// <summary>
        /// A null allowed set accepts any 7-bit byte; otherwise each byte must also appear in
        /// allowed. Bytes above 0x7F always throw.
        /// </summary>
        internal static string DecodeRestrictedAscii(byte[] data, DerValue value, string allowed)
        {
            var chars = new char[value.ContentLength];
            for (var i = 0; i < chars.Length; i++)
            {
                var b = data[value.ContentOffset + i];
                if (b > 0x7F || (allowed != null && allowed.IndexOf((char)b) < 0))
                    throw InvalidEncoding();
                chars[i] = (char)b;
            }

            return new string(chars);
        }

        /// <summary>
        /// Content is read as big-endian 16-bit units; for example bytes 00 41 give 'A'. An odd
        /// length or any surrogate unit throws.
        /// </summary>
        internal static string DecodeBmp(byte[] data, DerValue value)
        {
            if (value.ContentLength % 2 != 0)
                throw InvalidEncoding();

            var chars = new char[value.ContentLength / 2];
            for (var i = 0; i < chars.Length; i++)
            {
                var offset = value.ContentOffset + i * 2;
                var c = (char)((data[offset] << 8) | data[offset + 1]);
                if (char.IsSurrogate(c))
                    throw InvalidEncoding();
                chars[i] = c;
            }

            return new string(chars);
        }

        /// <summary>
        /// Compares the identifier's contents byte for byte against one fixed three-byte encoding;
        /// any other length fails.
        /// </summary>
        private static bool IsCommonNameOid(byte[] data, DerValue oid)
        {
            return oid.ContentLength == 3 &&
                   data[oid.ContentOffset] == 0x55 &&
                   data[oid.ContentOffset + 1] == 0x04 &&
                   data[oid.ContentOffset + 2] == 0x03;
        }

        /// <summary>
        /// Walks the base-128 subidentifiers of the contents. It returns false for empty contents,
        /// a subidentifier starting with the padding byte 0x80, or a last byte that still has its
        /// continuation bit set. It also returns false when any arc exceeds 128 significant bits or
        /// the arc count exceeds 64.
        /// </summary>
        internal static bool IsValidObjectIdentifier(byte[] data, DerValue oid)
        {
            var offset = oid.ContentOffset;
            var end = offset + oid.ContentLength;
            if (offset == end)
                return false;

            var remainingArcs = MaxObjectIdentifierArcs - 2;
            var firstArc = true;
            while (offset < end)
            {
                if (!firstArc)
                {
                    if (remainingArcs <= 0)
                        return false;
                    remainingArcs--;
                }

                firstArc = false;
                var first = data[offset];
                // A leading 0x80 is a non-minimal encoding (leading zero group) and is rejected.
                if (first == 0x80)
                    return false;

                // Starts the count negative by the number of leading zero bits in the first byte's
                // 7 payload bits, so that adding 7 per byte counts significant bits. For example,
                // 0x81 0x00 gives -6 + 7 + 7 = 8 bits. A single byte below 0x80 counts as 7.
                var bits = first >= 0xC0 ? 0 :
                    first >= 0xA0 ? -1 :
                    first >= 0x90 ? -2 :
                    first >= 0x88 ? -3 :
                    first >= 0x84 ? -4 :
                    first >= 0x82 ? -5 :
                    first >= 0x81 ? -6 :
                    0;

                var terminated = false;
                while (offset < end)
                {
                    bits += 7;
                    if (bits > MaxObjectIdentifierArcBits)
                        return false;

                    var b = data[offset++];
                    // A byte with the high bit clear ends the current subidentifier.
                    if ((b & 0x80) == 0)
                    {
                        terminated = true;
                        break;
                    }
                }

                if (!terminated)
                    return false;
            }

            return true;
        }

        internal static CryptographicException InvalidEncoding()
        {
            return new CryptographicException("ASN.1 encoded value is corrupted or not valid DER.");
        }
    }

    /// <summary>
    /// Describes one tag-length-value element by position: the first identifier byte plus the
    /// content range inside the array being read. For high tag numbers, only that first byte is
    /// kept.
    /// </summary>
    internal readonly struct DerValue
    {
        public DerValue(byte tag, bool isHighTagNumber, int contentOffset, int contentLength)
        {
            Tag = tag;
            IsHighTagNumber = isHighTagNumber;
            ContentOffset = contentOffset;
            ContentLength = contentLength;
        }

        public byte Tag { get; }

        public bool IsHighTagNumber { get; }

        public int ContentOffset { get; }

        public int ContentLength { get; }

        public int TagNumber => Tag & 0x1F;

        public bool IsConstructed => (Tag & 0x20) != 0;

        /// <summary>
        /// High-tag-number values are never treated as universal, so TagNumber (the low five bits)
        /// is only meaningful for the short tag form.
        /// </summary>
        public bool IsUniversal => !IsHighTagNumber && (Tag & 0xC0) == 0;

        public bool IsContextSpecific => !IsHighTagNumber && (Tag & 0xC0) == 0x80;
    }

    /// <summary>
    /// A mutable struct that advances _offset as values are read. Copying it copies the position,
    /// so each copy reads independently.
    /// </summary>
    internal struct DerReader
    {
        private readonly byte[] _data;
        private readonly int _end;
        private int _offset;

        public DerReader(byte[] data, int offset, int length)
        {
            _data = data;
            _offset = offset;
            _end = offset + length;
        }

        public bool HasData => _offset < _end;

        /// <summary>
        /// Reads one element and moves past its contents. Truncated input throws through ReadByte.
        /// Non-minimal tag or length encodings are rejected, and so are indefinite lengths.
        /// </summary>
        public DerValue ReadValue()
        {
            var tag = ReadByte();
            var highTagNumber = (tag & 0x1F) == 0x1F;
            if (highTagNumber)
            {
                long tagNumber = 0;
                byte identifierByte;
                var isFirstIdentifierByte = true;
                do
                {
                    identifierByte = ReadByte();
                    // A first tag-number byte of 0x80 would be a leading zero group, which DER
                    // forbids.
                    if (isFirstIdentifierByte && identifierByte == 0x80)
                        throw DerEncoding.InvalidEncoding();
                    isFirstIdentifierByte = false;
                    tagNumber = (tagNumber << 7) | (identifierByte & 0x7FU);
                    if (tagNumber > int.MaxValue)
                        throw DerEncoding.InvalidEncoding();
                } while ((identifierByte & 0x80) != 0);

                // Tag numbers below 31 must use the single-byte form, so the long form for them is
                // rejected.
                if (tagNumber < 0x1F)
                    throw DerEncoding.InvalidEncoding();
            }

            long length = ReadByte();
            if (length >= 0x80)
            {
                var lengthOctets = (int)length & 0x7F;
                // Zero length octets (indefinite form) and more than four are rejected.
                if (lengthOctets == 0 || lengthOctets > 4)
                    throw DerEncoding.InvalidEncoding();

                length = 0;
                for (var i = 0; i < lengthOctets; i++)
                {
                    var b = ReadByte();
                    if (i == 0 && b == 0)
                        throw DerEncoding.InvalidEncoding();
                    // For example, 0x82 0x01 0x00 gives 256. A leading zero octet was rejected
                    // above, and a result below 0x80 is rejected below because the short form
                    // would have sufficed.
                    length = (length << 8) | b;
                }

                if (length < 0x80)
                    throw DerEncoding.InvalidEncoding();
            }

            // The length is kept as a long so that four-octet values above int.MaxValue fail this
            // bound check instead of overflowing.
            if (length > _end - _offset)
                throw DerEncoding.InvalidEncoding();

            var value = new DerValue(tag, highTagNumber, _offset, (int)length);
            _offset += (int)length;
            return value;
        }

        /// <summary>
        /// Throws instead of reading past the range given to the constructor.
        /// </summary>
        private byte ReadByte()
        {
            if (_offset >= _end)
                throw DerEncoding.InvalidEncoding();
            return _data[_offset++];
        }
    }
}
