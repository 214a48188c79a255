/*
 * Serializes and deserializes JSON through Newtonsoft's JsonConvert, always passing
 * JsonSettings.Default so every call here shares one set of serializer settings.
 */
using System;
using Oblatix.ManicTime.Shared.Json;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Serialization.Json
{
  public static class JsonSerializer
  {
    public static string Serialize(object value)
    {
      return JsonConvert.SerializeObject(value, JsonSettings.Default);
    }


    public static object Deserialize(string value, Type type)
    {
      return JsonConvert.DeserializeObject(value, type, JsonSettings.Default);
    }


    public static T Deserialize<T>(string value)
    {
      return JsonConvert.DeserializeObject<T>(value, JsonSettings.Default);
    }
  }
}
