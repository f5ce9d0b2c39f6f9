using System;
using System.Linq;
using System.Reflection;

namespace CommonClassLib
{
    /// <summary>
    /// Base of every message between QuoteClient and QuoteServer. On the wire it is its public
    /// string fields that are not null, in declaration order, as name=value joined by '&amp;', each
    /// value escaped so that no separator can stand inside it.
    /// </summary>
    public class NetParent
    {
        private FieldInfo[] StringFields()
        {
            return GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => f.FieldType == typeof(string)).ToArray();
        }

        public string MyToString()
        {
            return String.Join("&", StringFields()
                .Where(f => f.GetValue(this) != null)
                .Select(f => f.Name + "=" + Uri.EscapeDataString((string)f.GetValue(this))));
        }

        /// <summary>
        /// Sets each named field from the text; unknown names are ignored and absent fields keep
        /// their value.
        /// </summary>
        public void MyReadString(string data)
        {
            FieldInfo[] fields = StringFields();
            foreach (string pair in data.Split('&'))
            {
                int split = pair.IndexOf('=');
                if (split < 0) continue;
                FieldInfo field = fields.FirstOrDefault(f => f.Name == pair.Substring(0, split));
                if (field != null)
                    field.SetValue(this, Uri.UnescapeDataString(pair.Substring(split + 1)));
            }
        }
    }

    /// <summary>
    /// One request or reply: code names the command, infoT carries its argument or result.
    /// </summary>
    public class NetInfo : NetParent
    {
        public string code;
        public string accountNo;
        public string clientNo;
        public string infoT;
        public string errorCode;
    }

    /// <summary>
    /// The cached quote of one stock, as QuoteServer fills it from each 3001 push.
    /// </summary>
    public class MarketInfo : NetParent
    {
        public string code;
        public string currPrice;
        public string currNumber;
        public string open;
        public string close;
        public string oldClose;
        public string high;
        public string low;
        public string limitDownPrice;
        public string limitUpPrice;
        public string buyPrice;
        public string buyPrice2;
        public string buyPrice3;
        public string buyPrice4;
        public string buyPrice5;
        public string buyNumber;
        public string buyNumber2;
        public string buyNumber3;
        public string buyNumber4;
        public string buyNumber5;
        public string salePrice;
        public string salePrice2;
        public string salePrice3;
        public string salePrice4;
        public string salePrice5;
        public string saleNumber;
        public string saleNumber2;
        public string saleNumber3;
        public string saleNumber4;
        public string saleNumber5;
        public string exchangeCode;
        public string time;
        public string holdNum;
        public string filledNum;
        public string type;
    }
}
