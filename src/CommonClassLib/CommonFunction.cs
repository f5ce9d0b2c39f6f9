using System;
using System.Collections.Generic;
using System.Linq;

namespace CommonClassLib
{
    public static class CommonFunction
    {
        /// <summary>
        /// The items' MyToString joined by '|'; escaped values never hold it. An empty list gives "".
        /// </summary>
        public static string ObjectListToString(List<NetParent> list)
        {
            return String.Join("|", list.Select(o => o.MyToString()));
        }
    }
}
