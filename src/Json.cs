/*
 * Wraps one shared JavaScriptSerializer, which Store also uses, and adds lookups that pull typed
 * values out of the nested Dictionary<string, object> maps it produces. Every lookup goes through
 * Value, so a null map, a missing key or a null value gives a fallback instead of throwing. This
 * lets callers chain lookups, as in Json.Int(Json.Map(account, "user"), "id").
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace Allarel
{
    internal static class Json
    {
        public static readonly JavaScriptSerializer Codec = new JavaScriptSerializer();
        public static Dictionary<string, object> Read(string text) { return Codec.Deserialize<Dictionary<string, object>>(text); }
        /// <summary>
        /// Every lookup takes a null map, and an absent key or a null value gives the fallback.
        /// </summary>
        static object Value(Dictionary<string, object> map, string key)
        {
            object value;
            return map != null && map.TryGetValue(key, out value) ? value : null;
        }
        public static string Text(Dictionary<string, object> map, string key, string fallback = null)
        {
            var value = Value(map, key);
            // Invariant culture keeps a number such as 1.5 written as "1.5" on any system locale.
            return value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : fallback;
        }
        public static int Int(Dictionary<string, object> map, string key)
        {
            var value = Value(map, key);
            // A value that is present but not numeric, such as "abc", throws FormatException
            // instead of giving 0.
            return value != null ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : 0;
        }
        public static Dictionary<string, object> Map(Dictionary<string, object> map, string key) { return Value(map, key) as Dictionary<string, object>; }
        public static List<Dictionary<string, object>> List(Dictionary<string, object> map, string key)
        {
            var items = Value(map, key) as IEnumerable;
            // An element that is not a JSON object is dropped. A string value is also IEnumerable,
            // of chars, so it yields an empty list.
            return items != null ? items.OfType<Dictionary<string, object>>().ToList() : new List<Dictionary<string, object>>();
        }
    }
}
