// Stand-in for the web app server, not the real one: answers the DAV server URL lookup over the new API (?/Api)
// and the old one (?/Ajax), and a short page to anything else. Started with "old", it predates the new API.
// Start: dotnet run stubs/AppServer.cs -- <port> <davServerUrl> [old]
#:package Newtonsoft.Json@13.0.3
#:property Nullable=disable

using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;

string davServerUrl = args[1];
bool old = args.Length > 2 && args[2] == @"old";
HttpListener listener = new HttpListener();
listener.Prefixes.Add(@"http://127.0.0.1:" + args[0] + @"/");
listener.Start();
Console.WriteLine(@"listening on http://127.0.0.1:" + args[0] + @"/");
while (true)
{
	HttpListenerContext context = listener.GetContext();
	NameValueCollection form;
	using (StreamReader reader = new StreamReader(context.Request.InputStream))
	{
		form = HttpUtility.ParseQueryString(reader.ReadToEnd());
	}
	string query = context.Request.Url.Query.TrimEnd('/');
	object result = null;
	if (!old && query == @"?/Api" && form[@"Module"] == @"Dav" && form[@"Method"] == @"GetServerUrl")
	{
		result = new { Result = davServerUrl };
	}
	else if (query == @"?/Ajax" && form[@"Action"] == @"GetDavServerUrl")
	{
		result = new { Result = new { DavServerUrl = davServerUrl } };
	}
	context.Response.ContentType = result != null ? @"application/json" : @"text/html";
	Console.WriteLine(context.Request.HttpMethod + @" " + context.Request.RawUrl + @" -> " + context.Response.ContentType);
	byte[] body = Encoding.UTF8.GetBytes(result != null ? JsonConvert.SerializeObject(result) : @"<html><body>App server</body></html>");
	context.Response.OutputStream.Write(body, 0, body.Length);
	context.Response.Close();
}
