/*
 * Throws ArgumentNullException on null; the reported parameter name is always "value", not the
 * caller's argument.
 */
namespace CalviTor.Patch.Core.Asserts
{
    public static class Assert
    {
        public static void NotNull(object? value)
        {
            if (value is null)
            {
                throw new ArgumentNullException(nameof(value));
            }
        }
    }
}
