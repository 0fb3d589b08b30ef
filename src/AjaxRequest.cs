/*
 * Looks up a DAV server URL for an application server URL by POSTing a form-encoded request to the
 * server's web API and reading its JSON reply. GetDavServerUrlFromAppServerUrl builds the
 * endpoint, chooses the request body and JSON path by the newVersion flag, and calls
 * ExecRequestAndGetJsonResponse, which wraps transport and parse failures in AjaxException. Error
 * code 103 or 110 on an http: URL retries over https, a non-object reply under the new API retries
 * with the old one, and a 401 reply returns the input URL.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TwoWaySync;

namespace AuroraFileSync
{
	public class AjaxException : WrapperException
	{
		public AjaxException(Exception innerException) :
			base(typeof(AjaxException), innerException, null, null)
		{ }

		public AjaxException(string message) :
			base(message)
		{ }
	}

	public static class AjaxRequest
	{
		private const string apiSuffixOld = @"?/Ajax";
		private const string apiSuffixNew = @"?/Api";

		private static object ExecRequestAndGetJsonResponse(string url, string postBody)
		{
			HttpWebRequest httpWebRequest = null;
			try
			{
				httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
			}
			catch (UriFormatException ex)
			{
				throw new AjaxException(ex);
			}

			// Stays true until the JSON has parsed, so the finally block aborts the request on
			// every exception and on the early null return for a non-JSON reply.
			bool abortRequest = true;

			httpWebRequest.Method = @"POST";
			httpWebRequest.ContentType = @"application/x-www-form-urlencoded";

			byte[] postBodyBytes = Encoding.UTF8.GetBytes(postBody);
			httpWebRequest.ContentLength = postBodyBytes.Length;

			try
			{
				using (Stream requestStream = httpWebRequest.GetRequestStream())
				{
					requestStream.Write(postBodyBytes, 0, postBodyBytes.Length);
				}

				using (HttpWebResponse webResponse = (HttpWebResponse)httpWebRequest.GetResponse())
				{
					// A missing or non-JSON content type yields null instead of an exception.
					if (webResponse.ContentType == null ||
						webResponse.ContentType.ToLower().IndexOf(@"json") < 0)
					{
						return null;
					}

					using (Stream responseStream = webResponse.GetResponseStream())
					{
						using (StreamReader responseStreamReader = new StreamReader(responseStream))
						{
							string responseString = responseStreamReader.ReadToEnd();
							object result = JsonConvert.DeserializeObject(responseString);
							abortRequest = false;
							return result;
						}
					}
				}
			}
			catch (WebException ex)
			{
				throw new AjaxException(ex);
			}
			catch (IOException ex)
			{
				throw new AjaxException(ex);
			}
			catch (JsonSerializationException ex)
			{
				throw new AjaxException(ex);
			}
			catch (JsonReaderException ex)
			{
				throw new AjaxException(ex);
			}
			finally
			{
				if (abortRequest)
				{
					httpWebRequest.Abort();
				}
			}
		}

		public static string GetDavServerUrlFromAppServerUrl(string appServerUrl, bool newVersion)
		{
			string url = appServerUrl.TrimEnd('/');
			string apiSuffix = newVersion ? apiSuffixNew : apiSuffixOld;
			if (!url.ToLower().EndsWith(apiSuffix.ToLower()))
			{
				url += @"/" + apiSuffix + @"/";
			}

			try
			{
				object response = newVersion ?
					ExecRequestAndGetJsonResponse(url, @"Module=Dav&Method=GetServerUrl") :
					ExecRequestAndGetJsonResponse(url, @"Action=GetDavServerUrl");
				JObject jObject = response as JObject;
				if (jObject != null)
				{
					// The new API returns the URL directly as Result, and the old one nests it
					// under Result.DavServerUrl.
					JToken jToken = newVersion ? jObject.SelectToken(@"Result") : jObject.SelectToken(@"Result.DavServerUrl");
					if (jToken != null && jToken.Type == JTokenType.String)
					{
						try
						{
							return jToken.Value<string>();
						}
						catch (InvalidCastException ex)
						{
							throw new AjaxException(ex);
						}
					}

					JToken jErrorCode = jObject.SelectToken(@"ErrorCode");
					if (jErrorCode != null && jErrorCode.Type == JTokenType.Integer)
					{
						int nErrorCode = -1;
						try
						{
							nErrorCode = jErrorCode.Value<int>();
						}
						catch (InvalidCastException ex)
						{
							throw new AjaxException(ex);
						}
						// On an https URL these codes fall through to the null return at the end,
						// and every other integer code throws.
						if (nErrorCode == 103 || nErrorCode == 110)
						{
							if (url.ToLower().StartsWith(@"http:"))
							{
								return GetDavServerUrlFromAppServerUrl(@"https:" + url.Substring(@"http:".Length), newVersion);
							}
						}
						else
						{
							throw new AjaxException(string.Format("Web API response code is {0}.", nErrorCode.ToString()));
						}
					}
				}
				else if (newVersion)
				{
					// The retry passes the original appServerUrl, so the old suffix is built from
					// scratch.
					return GetDavServerUrlFromAppServerUrl(appServerUrl, false);
				}
			}
			catch (AjaxException ex)
			{
				WebException webEx = ex.InnerException as WebException;
				if (webEx != null)
				{
					HttpWebResponse webResponse = webEx.Response as HttpWebResponse;
					// A 401 makes the input URL itself the result, and any other wrapped error is
					// rethrown unchanged.
					if (webResponse != null && webResponse.StatusCode == HttpStatusCode.Unauthorized)
					{
						return appServerUrl;
					}
					throw;
				}
				JsonReaderException jsonReaderException = ex.InnerException as JsonReaderException;
				if (jsonReaderException != null)
				{
					throw;
				}
				throw;
			}

			// Reached when the reply has neither a string result nor an integer ErrorCode, or when
			// the old API returns no JSON object.
			return null;
		}
	}
}
