using System;

namespace BravoTo.Module.Common.Helpers
{
	public static class LoginSecurityHelper
	{
		//--------------------------------
		public static bool IsEqualUrl(string url1, string url2)
		{
			Uri uri1 = new Uri(url1);
			Uri uri2 = new Uri(url2);
			return (String.Compare(uri1.Host, uri2.Host, true) == 0) 
				&& (uri1.Port == uri2.Port);
		}


		//--------------------------------
		/// <summary>
		/// Ist der Request vom lokalen Server gekommen
		/// </summary>
		/// <param name="requestUrl"></param>
		/// <param name="publicUrl"></param>
		public static bool IsRequestFromPublicServerUrl(string requestUrl, string publicUrl)
		{
			return IsEqualUrl(requestUrl, publicUrl);
		}
		/// <summary>
		/// Ist der Request vom lokalen Server gekommen
		/// </summary>
		/// <param name="requestUrl"></param>
		/// <param name="localPort"></param>
		/// <param name="publicUrl"></param>
		public static bool IsRequestFromPublicServerUrl(string requestUrl, int localPort, string publicUrl)
		{
			return IsRequestFromPublicServerUrl(requestUrl, localPort, null, publicUrl);
		}
		/// <summary>
		/// Ist der Request vom lokalen Server gekommen
		/// </summary>
		/// <param name="requestUrl"></param>
		/// <param name="localPort"></param>
		/// <param name="forwardedPort">HTTP_X_FORWARDED_PORT</param>
		/// <param name="publicUrl"></param>
		public static bool IsRequestFromPublicServerUrl(string requestUrl, int localPort, string forwardedPort, string publicUrl)
		{
			bool result = false;

			Uri publicUri;
			if (!Uri.TryCreate(publicUrl, UriKind.Absolute, out publicUri))
			{
				return false;
			}

			// kam der Request vom lokalen Server ?
			if (localPort == publicUri.Port)
			{
				return true;
			}
			// oder vom forwardedPort ?
			if (Int32.TryParse(forwardedPort, out Int32 fPort))
			{
				if (fPort == publicUri.Port)
				{
					return true;
				}
			}
			// oder von einem in der publicUrl definierten Port ?
			Uri requestUri;
			if (Uri.TryCreate(requestUrl, UriKind.Absolute, out requestUri))
			{
				result = (String.Compare(requestUri.Host, publicUri.Host, true) == 0)
					 && (requestUri.Port == publicUri.Port);
			}
			return result;
		}

	}
}
