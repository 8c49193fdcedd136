using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Base
{
    public class JDictionary : Dictionary<String, object>
    {
        /// <summary>
        /// The dictionary as compact JSON on one line.
        /// </summary>
        public String ToOneLine()
        {
            return JsonSerializer.Serialize(this);
        }
    }
}
