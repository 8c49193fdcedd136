/*
 * Turns JSON text into plain objects: JsonDecode parses it into a JsonDocument and _FromElement
 * walks the tree recursively, giving JDictionary for objects, JList for arrays, and strings,
 * doubles, booleans or null for the rest.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace Base
{
    public static class JSON
    {
        /// <summary>
        /// Objects become JDictionary, arrays JList and numbers double. Text that is not JSON
        /// throws a JsonException.
        /// </summary>
        public static object JsonDecode(String json)
        {
            // The tree is fully copied out before the document is disposed, since its elements
            // cannot be read after that.
            using (var doc = JsonDocument.Parse(json))
            {
                return _FromElement(doc.RootElement);
            }
        }

        static object _FromElement(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var d = new JDictionary();
                    // A repeated key keeps its last value, because the indexer overwrites.
                    foreach (var p in e.EnumerateObject())
                        d[p.Name] = _FromElement(p.Value);
                    return d;
                case JsonValueKind.Array:
                    var l = new JList();
                    l.AddRange(e.EnumerateArray().Select(_FromElement));
                    return l;
                case JsonValueKind.String:
                    return e.GetString();
                case JsonValueKind.Number:
                    return e.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }
    }
}
