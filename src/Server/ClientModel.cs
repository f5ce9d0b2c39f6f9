/*
 * Plain data holder that pairs a client's ID, user name and SubCodes array with its
 * ShZdServerClient instance.
 */
using FilterCommom;

namespace UFXQuoteLib.Server
{
    public class ClientModel
    {
        public int ClientID { get; set; }
        public string UserName { get; set; }
        public string[] SubCodes { get; set; }
        public ShZdServerClient RawClient { get; set; }
    }
}
