/*
 * Defines two internal attributes that hold nullability flags as bytes: one stores an array of
 * flags, the other a single context flag.
 */
namespace System.Runtime.CompilerServices {
    /// <summary>
    /// Encodes nullability information into metadata.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute {
        public readonly byte[] NullableFlags;

        /// <summary>
        /// Wraps one flag in a one-element array, so this constructor gives the same array shape as
        /// the array constructor.
        /// </summary>
        public NullableAttribute(byte flag) {
            NullableFlags = new[] {
                flag
            };
        }

        public NullableAttribute(byte[] flags) {
            // Stores the given array itself, not a copy, so later changes to the caller's array
            // show through.
            NullableFlags = flags;
        }
    }

    /// <summary>
    /// Indicates whether references in source code need to be checked for null.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute {
        public readonly byte Flag;

        public NullableContextAttribute(byte flag) {
            Flag = flag;
        }
    }
}
