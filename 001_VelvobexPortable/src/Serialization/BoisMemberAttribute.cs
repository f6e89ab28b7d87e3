using System;

namespace Velvobex.Portable.Serialization
{
    /// <summary>
    /// false leaves a member out of the wire format, true takes a non-public one in, "Vn" takes it only from version n on.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class BoisMemberAttribute : Attribute
    {
        public BoisMemberAttribute(bool included)
        {
            Included = included;
        }

        public BoisMemberAttribute(string version)
        {
            Included = true;
            Version = version;
        }

        public bool Included { get; }

        public string Version { get; }
    }
}
