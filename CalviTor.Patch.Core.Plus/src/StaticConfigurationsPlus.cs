/*
 * Initialize sets the shared StaticConfigurations.Tier field to "plus" when called.
 */
namespace CalviTor.Patch.Core.Plus
{
    public static class StaticConfigurationsPlus
    {
        public static void Initialize()
        {
            StaticConfigurations.Tier = "plus";
        }
    }
}
