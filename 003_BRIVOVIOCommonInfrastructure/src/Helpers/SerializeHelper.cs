using Newtonsoft.Json;
using System.Linq;

namespace BRIVOVIO.Common.Helpers
{
    /// <summary>
    /// JSON serialization with Newtonsoft.Json.
    /// </summary>
    public static class SerializeHelper
    {
        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Sets every writable string property of t that is null to str, and returns t.
        /// </summary>
        public static T FillStringWithEmptyProprty<T>(T t, string str = "")
        {
            foreach (var p in t.GetType().GetProperties().Where(p => p.PropertyType == typeof(string) && p.CanWrite))
            {
                if (p.GetValue(t) == null)
                {
                    p.SetValue(t, str);
                }
            }
            return t;
        }
    }
}
