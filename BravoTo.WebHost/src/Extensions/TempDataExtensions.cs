using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Newtonsoft.Json;

namespace BravoTo.WebHost.Extensions
{
    /// <summary>
    /// Keeps objects in TempData as JSON, since TempData holds only simple values.
    /// </summary>
    public static class TempDataExtensions
    {
        public static void Set<T>(this ITempDataDictionary tempData, string key, T value) where T : class
        {
            tempData[key] = JsonConvert.SerializeObject(value);
        }

        public static T Get<T>(this ITempDataDictionary tempData, string key) where T : class
        {
            return tempData.TryGetValue(key, out object value) && value is string json ? JsonConvert.DeserializeObject<T>(json) : null;
        }
    }
}
