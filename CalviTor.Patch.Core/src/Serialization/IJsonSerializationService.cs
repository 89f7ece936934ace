using CalviTor.Patch.Core.Services;

namespace CalviTor.Patch.Core.Serialization
{
    public interface IJsonSerializationService : IService
    {
        string Serialize<T>(T value);

        /// <summary>
        /// Gives default(T) for text that is not valid JSON of that type.
        /// </summary>
        T Deserialize<T>(string json);
    }
}
