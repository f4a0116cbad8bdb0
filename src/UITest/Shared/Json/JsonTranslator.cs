using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Xamarin.UITest.Shared.Json
{
    /// <summary>
    /// JSON as the service writes it: snake_case names, such as status_url for StatusUrl.
    /// </summary>
    public class JsonTranslator
    {
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() }
        };

        public T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);

        public string Serialize(object value) => JsonConvert.SerializeObject(value, Settings);
    }
}
