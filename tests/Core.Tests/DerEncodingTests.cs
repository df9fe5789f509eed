/*
 * Exercises DerEncoding.ReadSingleCommonName on DER-encoded X.500 subjects. Some subjects come
 * from X500DistinguishedName; others are written by hand with AsnWriter, so that any string tag
 * and multi-valued relative names can be produced. A name is returned only when the subject holds
 * exactly one common name standing alone in its relative name; malformed DER must throw
 * CryptographicException.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Akka.Util.Internal;

namespace Core.Tests;

public class DerEncodingTests
{
    /// <summary>
    /// Attribute type OIDs for common name and organization, as they appear inside each attribute
    /// sequence.
    /// </summary>
    private const string CommonName = "2.5.4.3", Organization = "2.5.4.10";

    /// <summary>A subject written by hand: one SET per relative name, holding its attributes.</summary>
    private static byte[] Subject(params (string Oid, UniversalTagNumber Tag, string Value)[][] names)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        // The layout is a SEQUENCE of SET OF, each SET holding SEQUENCEs of OID and string. Each
        // inner array of the argument becomes one SET, so an array with two entries makes a
        // multi-valued relative name.
        using(writer.PushSequence())
            foreach(var name in names)
                using(writer.PushSetOf())
                    foreach(var (oid, tag, value) in name)
                        using(writer.PushSequence())
                        {
                            writer.WriteObjectIdentifier(oid);
                            writer.WriteCharacterString(tag, value);
                        }
        return writer.Encode();
    }

    [Theory]
    [InlineData(UniversalTagNumber.UTF8String, "nøde ☃")]
    [InlineData(UniversalTagNumber.PrintableString, "Node 1")]
    [InlineData(UniversalTagNumber.BMPString, "nøde ☃")]
    [InlineData(UniversalTagNumber.IA5String, "node@example")]
    [InlineData(UniversalTagNumber.T61String, "node")]
    [InlineData(UniversalTagNumber.NumericString, "12 34")]
    public void The_single_common_name_is_read_in_each_string_type(UniversalTagNumber tag, string name)
    {
        // The organization comes first, so the reader must search past a relative name that is not
        // a common name.
        var subject = Subject(new[] { (Organization, UniversalTagNumber.UTF8String, "Org") },
            new[] { (CommonName, tag, name) });
        Assert.Equal(name, DerEncoding.ReadSingleCommonName(subject));
        // A subject encoded by the framework from text must give the same result as the
        // hand-written ones.
        Assert.Equal("node", DerEncoding.ReadSingleCommonName(new X500DistinguishedName("CN=node, O=Org").RawData));
    }

    [Fact]
    public void No_common_name_two_of_them_or_one_in_a_multi_valued_name_give_null()
    {
        Assert.Null(DerEncoding.ReadSingleCommonName(new X500DistinguishedName("O=Org").RawData));
        // Two separate CN relative names make the common name ambiguous, so the result is null
        // rather than either value.
        Assert.Null(DerEncoding.ReadSingleCommonName(new X500DistinguishedName("CN=a, CN=b").RawData));
        // One SET holding both CN and O is a multi-valued relative name, and that also gives null.
        Assert.Null(DerEncoding.ReadSingleCommonName(Subject(
            new[] { (CommonName, UniversalTagNumber.UTF8String, "a"), (Organization, UniversalTagNumber.UTF8String, "b") })));
    }

    [Fact]
    public void Bad_DER_throws()
    {
        var subject = new X500DistinguishedName("CN=node").RawData;
        // Trailing bytes, a truncated value, and a length in the long form that fits the short one.
        Assert.Throws<CryptographicException>(() => DerEncoding.ReadSingleCommonName([.. subject, 0]));
        // Dropping the last byte leaves the outer length claiming one byte more than is present.
        Assert.Throws<CryptographicException>(() => DerEncoding.ReadSingleCommonName(subject[..^1]));
        // subject[2..] drops the original tag and its one-byte length, and the new header keeps
        // the same content length, so only the length encoding differs from the valid subject.
        Assert.Throws<CryptographicException>(() =>
            DerEncoding.ReadSingleCommonName([0x30, 0x81, (byte)(subject.Length - 2), .. subject[2..]]));
    }
}
