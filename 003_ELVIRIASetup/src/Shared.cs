/*
 * Gives the AbiType union ordering, equality and hashing that depend only on its integer tag, and
 * adds a version parser that returns an option instead of throwing.
 */
using System;
using System.Collections;
using Microsoft.FSharp.Core;

namespace ELVIRIA.Setup
{
    public static partial class Shared
    {
        public static partial class Abi
        {
            public sealed partial class AbiType : IEquatable<AbiType>, IStructuralEquatable, IComparable<AbiType>, IComparable, IStructuralComparable
            {
                public int CompareTo(AbiType obj)
                {
                    if (obj == null)
                    {
                        return 1;
                    }
                    // The result is the tag difference, so tags 3 and 1 give 2 (this instance
                    // sorts after obj), and equal tags give 0.
                    return _tag - obj._tag;
                }

                public int CompareTo(object obj)
                {
                    // A non-AbiType argument throws InvalidCastException instead of being ordered.
                    return CompareTo((AbiType)obj);
                }

                /// <summary>
                /// The comparer argument is ignored, so ordering stays tag-based whatever comparer
                /// the caller supplies.
                /// </summary>
                public int CompareTo(object obj, IComparer comp)
                {
                    return CompareTo((AbiType)obj);
                }

                public int GetHashCode(IEqualityComparer comp)
                {
                    // The tag serves directly as the hash, which keeps hashing consistent with the
                    // tag-only Equals; the comparer is ignored.
                    return _tag;
                }

                public override int GetHashCode()
                {
                    return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
                }

                public bool Equals(object obj, IEqualityComparer comp)
                {
                    var other = obj as AbiType;
                    return other != null && _tag == other._tag;
                }

                public bool Equals(AbiType obj)
                {
                    return obj != null && _tag == obj._tag;
                }

                public override bool Equals(object obj)
                {
                    var other = obj as AbiType;
                    return other != null && Equals(other);
                }
            }
        }

        public static partial class SystemVersion
        {
            public static FSharpOption<Version> tryParse(string version)
            {
                try
                {
                    // Any exception from String.sanitize or from the Version constructor, such as
                    // a malformed or out-of-range component, is caught and turned into None, which
                    // FSharpOption represents as null.
                    return FSharpOption<Version>.Some(new Version(String.sanitize(version)));
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
    }
}
