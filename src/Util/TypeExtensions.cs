using System;
using System.Text.RegularExpressions;

namespace Akka.Util
{
    /// <summary>
    /// Names of types as they are written into serialization manifests.
    /// </summary>
    public static class TypeExtensions
    {
        /// <summary>
        /// Matches one <c>, Key=Value</c> part of an assembly identity, such as <c>, Version=1.0.0.0</c>,
        /// wherever it stands, inside generic argument brackets too.
        /// </summary>
        private static readonly Regex AssemblyIdentityPart = new(
            @",\s*[^,\[\]=\s]+\s*=[^,\[\]]*", RegexOptions.CultureInvariant);

        /// <summary>
        /// The type's full name and its assembly's simple name, with its generic arguments qualified the
        /// same way and no Version, Culture or PublicKeyToken.
        /// </summary>
        public static string TypeQualifiedName(this Type type)
            => type.AssemblyQualifiedName!.StripAssemblyIdentity();

        /// <summary>
        /// Drops every <c>, Key=Value</c> part of an assembly identity from an assembly-qualified type name.
        /// </summary>
        public static string StripAssemblyIdentity(this string typeName)
            => AssemblyIdentityPart.Replace(typeName, "");
    }
}
