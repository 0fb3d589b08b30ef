/*
 * Tests the DAV server URL lookup against a local HttpListener that answers scripted replies in
 * turn and records each request it receives. xUnit creates a fresh instance for each test and
 * disposes it afterwards, so each test gets its own listener and request list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace AuroraFileSync.Tests
{
	public class AjaxRequestTests : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly List<string> requests = new List<string>();

		// Opens a listener on a free port that answers the next requests in turn with the given bodies,
		// as JSON where a body starts with '{', else as an HTML page.
		private string Serve(int status, params string[] bodies)
		{
			// Port 0 lets the OS choose a free port; the TcpListener is stopped straight away so
			// that the HttpListener can bind that same port.
			TcpListener tcpListener = new TcpListener(IPAddress.Loopback, 0);
			tcpListener.Start();
			string url = @"http://127.0.0.1:" + ((IPEndPoint)tcpListener.LocalEndpoint).Port + @"/";
			tcpListener.Stop();
			listener.Prefixes.Add(url);
			listener.Start();
			// Replies are sent from a background task so the call under test can block on its own
			// request; the task serves exactly as many requests as there are bodies.
			Task.Run(() =>
			{
				foreach (string body in bodies)
				{
					HttpListenerContext context = listener.GetContext();
					using (StreamReader reader = new StreamReader(context.Request.InputStream))
					{
						// Each entry is the raw URL, a space and the form body, for example
						// "/?/Api/ Module=Dav&Method=GetServerUrl".
						requests.Add(context.Request.RawUrl + @" " + reader.ReadToEnd());
					}
					// Every reply in one test gets the same status.
					context.Response.StatusCode = status;
					context.Response.ContentType = body.StartsWith(@"{") ? @"application/json" : @"text/html";
					byte[] bytes = Encoding.UTF8.GetBytes(body);
					context.Response.OutputStream.Write(bytes, 0, bytes.Length);
					context.Response.Close();
				}
			});
			return url;
		}

		public void Dispose()
		{
			listener.Close();
		}

		[Theory]
		[InlineData(true, @"{""Result"":""http://dav.test/""}", @"/?/Api/ Module=Dav&Method=GetServerUrl")]
		[InlineData(false, @"{""Result"":{""DavServerUrl"":""http://dav.test/""}}", @"/?/Ajax/ Action=GetDavServerUrl")]
		public void ReturnsDavServerUrl(bool newVersion, string body, string request)
		{
			Assert.Equal(@"http://dav.test/", AjaxRequest.GetDavServerUrlFromAppServerUrl(Serve(200, body), newVersion));
			// The request is recorded before its reply is sent, so it is already in the list when
			// the lookup returns.
			Assert.Equal(new[] { request }, requests);
		}

		[Fact]
		public void NewApiPageThatIsNotJsonFallsBackToOldApi()
		{
			// The new API gets an HTML page first, and the second reply answers the old API;
			// requests[1] confirms the retry went to ?/Ajax.
			string url = Serve(200, @"<html></html>", @"{""Result"":{""DavServerUrl"":""http://dav.test/""}}");
			Assert.Equal(@"http://dav.test/", AjaxRequest.GetDavServerUrlFromAppServerUrl(url, true));
			Assert.StartsWith(@"/?/Ajax/ ", requests[1]);
		}

		[Fact]
		public void UnauthorizedReturnsAppServerUrl()
		{
			// A 401 with an empty body makes the lookup return the app server URL itself.
			string url = Serve(401, @"");
			Assert.Equal(url, AjaxRequest.GetDavServerUrlFromAppServerUrl(url, true));
		}

		[Fact]
		public void ReplyWithoutResultOrErrorCodeReturnsNull()
		{
			// "{}" carries neither Result nor ErrorCode.
			Assert.Null(AjaxRequest.GetDavServerUrlFromAppServerUrl(Serve(200, @"{}"), true));
		}

		[Fact]
		public void OtherErrorCodeThrows()
		{
			AjaxException ex = Assert.Throws<AjaxException>(() => AjaxRequest.GetDavServerUrlFromAppServerUrl(Serve(200, @"{""ErrorCode"":5}"), true));
			Assert.Equal(@"Web API response code is 5.", ex.Message);
		}

		[Fact]
		public void ErrorCode103OverHttpRetriesOverHttps()
		{
			// The listener serves plain http only, so the retry over https fails and arrives
			// wrapped as a WebException.
			AjaxException ex = Assert.Throws<AjaxException>(() => AjaxRequest.GetDavServerUrlFromAppServerUrl(Serve(200, @"{""ErrorCode"":103}"), true));
			Assert.IsType<WebException>(ex.InnerException);
		}

		[Fact]
		public void UrlWithoutSchemeThrows()
		{
			// Without a scheme the URL cannot be parsed, and the UriFormatException comes wrapped
			// in an AjaxException.
			AjaxException ex = Assert.Throws<AjaxException>(() => AjaxRequest.GetDavServerUrlFromAppServerUrl(@"app.example", true));
			Assert.IsType<UriFormatException>(ex.InnerException);
		}
	}
}
