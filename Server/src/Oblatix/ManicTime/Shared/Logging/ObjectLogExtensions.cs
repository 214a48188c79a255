using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Shared.Logging
{
    public static class ObjectLogExtensions
    {
        private static readonly string[] SecretNames = { "password", "token", "secret" };

        /// <summary>
        /// Writes the object's properties (nested ones too) as one debug line. With hideSecrets,
        /// the values of properties named like a password, token or secret are blanked.
        /// </summary>
        public static void LogAllPropertiesOfObject(this object value, bool hideSecrets = true)
        {
            if (value == null)
            {
                ApplicationLog.WriteDebug("null");
                return;
            }

            var json = JToken.FromObject(value, JsonSerializer.Create(JsonSettings.Default));
            if (hideSecrets)
                HideSecrets(json);
            ApplicationLog.WriteDebug($"{value.GetType().Name}: {json.ToString(Formatting.None)}");
        }

        private static void HideSecrets(JToken token)
        {
            foreach (var property in token.SelectTokens("..*").OfType<JValue>().Select(a => a.Parent).OfType<JProperty>().ToArray())
            {
                if (SecretNames.Any(a => property.Name.Contains(a, StringComparison.OrdinalIgnoreCase)) && property.Value.Type != JTokenType.Null)
                    property.Value = "";
            }
        }
    }
}
