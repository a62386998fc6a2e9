using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NordeTo
{
    /// <summary>What a configured device is, and so which driver serves it.</summary>
    public class TypeDevice
    {
        public enum enType { ФискальныйРегистратор }
        /// <summary>Atol and KktUmka are served by Atol, Dreamkas by Dreamkas, KktDriver by KktDriver.</summary>
        public enum enUnitDevice { Atol, KktUmka, Dreamkas, KktDriver }

        public string Protocol = string.Empty;
        public string SupportModels = string.Empty;
        [JsonConverter(typeof(StringEnumConverter))]
        public enType Type;
        [JsonConverter(typeof(StringEnumConverter))]
        public enUnitDevice UnitDevice;
    }
}
