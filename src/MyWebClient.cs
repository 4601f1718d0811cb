/*
 * WebClient that raises the timeout of each request it creates to 1,200,000 ms, which is 20
 * minutes.
 */
using System;
using System.Net;

namespace Resto.Front.Api.TitanPosPlugin
{
	public class MyWebClient : WebClient
	{
		protected override WebRequest GetWebRequest(Uri uri)
		{
			var request = base.GetWebRequest(uri);
			request.Timeout = 1200000;
			return request;
		}
	}
}
