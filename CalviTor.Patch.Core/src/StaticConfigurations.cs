namespace CalviTor.Patch.Core
{
    public static class StaticConfigurations
    {
        /// <summary>
        /// The feature tier of the running program; the Plus part sets it to "plus".
        /// </summary>
        public static string Tier { get; set; } = "standard";
    }
}
