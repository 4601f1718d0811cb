using System;
using System.Net;

namespace Resto.Front.Api.TitanPosPlugin
{
    public class MyWebClient : WebClient
    {
        /// <summary>
        /// Each request gets a 20 minute timeout: 20 * 60 * 1000 = 1,200,000 ms, since fiscal
        /// operations may block for a long time.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            w.Timeout = 20 * 60 * 1000;
            return w;
        }
    }
}
