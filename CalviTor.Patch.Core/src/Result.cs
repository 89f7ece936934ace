namespace CalviTor.Patch.Core
{
    /// <summary>
    /// Either a value or an error. The default value counts as a success holding default(T). Ok is
    /// default(T) on an error and Error is default(E) on a success.
    /// </summary>
    public readonly struct Result<T, E>
    {
        private readonly T _ok;
        private readonly E _error;

        private Result(T ok, E error, bool isError)
        {
            _ok = ok;
            _error = error;
            IsError = isError;
        }

        public bool IsError { get; }

        public bool IsOk => !IsError;

        public T Ok => _ok;

        public E Error => _error;

        public static implicit operator Result<T, E>(T ok) => new Result<T, E>(ok, default!, false);

        public static implicit operator Result<T, E>(E error) => new Result<T, E>(default!, error, true);

        public static implicit operator T(Result<T, E> result) => result.Ok;

        public static implicit operator bool(Result<T, E> result) => result.IsOk;
    }

    /// <summary>
    /// A success without a value, or an error. The default value counts as a success.
    /// </summary>
    public readonly struct Result<E>
    {
        private readonly E _error;

        private Result(E error)
        {
            _error = error;
            IsError = true;
        }

        public bool IsError { get; }

        public bool IsOk => !IsError;

        public E Error => _error;

        public static Result<E> Ok() => default;

        public static implicit operator Result<E>(E error) => new Result<E>(error);

        public static implicit operator bool(Result<E> result) => result.IsOk;
    }
}
