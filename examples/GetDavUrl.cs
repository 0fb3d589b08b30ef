// Example: asks an app server for the URL of its DAV server.
// Start: dotnet run examples/GetDavUrl.cs -- <appServerUrl> [old]
#:project ../src/AjaxRequest.csproj

using System;
using AuroraFileSync;

bool newVersion = !(args.Length > 1 && args[1] == @"old");
try
{
	string davServerUrl = AjaxRequest.GetDavServerUrlFromAppServerUrl(args[0], newVersion);
	Console.WriteLine(davServerUrl ?? @"the app server gave no DAV server URL");
}
catch (AjaxException ex)
{
	Console.WriteLine(@"error: " + ex.Message + (ex.InnerException != null ? @" (" + ex.InnerException.Message + @")" : @""));
	return 1;
}
return 0;
