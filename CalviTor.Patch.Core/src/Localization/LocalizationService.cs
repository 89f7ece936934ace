/*
 * Looks up user-facing texts in a fixed English table keyed by message names, and falls back to
 * the key itself when the table has no entry for it.
 */
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;

namespace CalviTor.Patch.Core.Localization
{
    public interface ILocalizationService : IService
    {
        /// <summary>
        /// The text for a key; a text that is no known key is given back unchanged.
        /// </summary>
        string GetText(string key);
    }

    public class LocalizationService : BaseService<LocalizationService>, ILocalizationService
    {
        /// <summary>
        /// Keys use the default comparer and so match case-sensitively: "no_connection_title" is
        /// not found and comes back unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            ["NO_CONNECTION_TITLE"] = "No connection",
            ["NO_CONNECTION_BODY"] = "No network connection could be established. Please check your internet connection and try again.",
            ["CURRENT_DIRECTORY_IS_NOT_WRITEABLE_TITLE"] = "Folder not writeable",
            ["CURRENT_DIRECTORY_IS_NOT_WRITEABLE_BODY"] = "The launcher cannot write to its folder. Please move it to a folder you can write to, or run it with the needed rights."
        };

        public LocalizationService(IRuntimeContext context) : base(context)
        {
        }

        public string GetText(string key)
        {
            // A null key makes TryGetValue throw ArgumentNullException.
            return Texts.TryGetValue(key, out var text) ? text : key;
        }
    }
}
