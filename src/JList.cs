/*
 * Plain object list; JSON.JsonDecode builds one for each JSON array.
 */
using System.Collections.Generic;

namespace Base
{
    public class JList : List<object>
    {
    }
}
