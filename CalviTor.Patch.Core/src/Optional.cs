/*
 * Wraps a value that may be absent; the struct's default is None because HasValue stays false
 * unless the private constructor ran.
 */
namespace CalviTor.Patch.Core
{
    /// <summary>
    /// A value that may be absent. The default value is None.
    /// </summary>
    public readonly struct Optional<T>
    {
        private readonly T _value;

        private Optional(T value)
        {
            _value = value;
            HasValue = true;
        }

        public bool HasValue { get; }

        /// <summary>
        /// Reading Value on None throws, and so does the implicit conversion to T below.
        /// </summary>
        public T Value => HasValue ? _value : throw new InvalidOperationException("The optional has no value.");

        public static Optional<T> Some(T value) => new Optional<T>(value);

        public static Optional<T> None() => default;

        /// <summary>
        /// A null reference converts to None, while Some(null) still gives HasValue true.
        /// </summary>
        public static implicit operator Optional<T>(T value) => value is null ? None() : Some(value);

        public static implicit operator T(Optional<T> optional) => optional.Value;

        public static implicit operator bool(Optional<T> optional) => optional.HasValue;

        public override string ToString() => HasValue ? _value?.ToString() ?? string.Empty : "None";
    }
}
