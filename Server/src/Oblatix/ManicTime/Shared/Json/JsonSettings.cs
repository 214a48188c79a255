/*
 * Shared Newtonsoft settings: enums are written as their names, and date-like strings stay strings
 * instead of becoming dates.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Oblatix.ManicTime.Shared.Json
{
    public static class JsonSettings
    {
        public static readonly JsonSerializerSettings Default = new()
        {
            DateParseHandling = DateParseHandling.None,
            Converters = { new StringEnumConverter() }
        };
    }
}
