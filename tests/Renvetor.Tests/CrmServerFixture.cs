using System.Net;
using System.Web;
using Microsoft.AspNetCore.Builder;
using Renvetor.Crm.ApiClient;

[assembly: AssemblyFixture(typeof(Renvetor.Tests.CrmServerFixture))]
// The browser sign-in listens on the one fixed port 5555, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renvetor.Tests;

/// <summary>
/// Starts the CRM stand-in (stubs/CrmServer, with its data.json) once for all tests.
/// </summary>
public sealed class CrmServerFixture : IAsyncDisposable
{
  public const string Url = "http://127.0.0.1:15080/";
  public const string Proxy = "http://127.0.0.1:15088";

  private readonly WebApplication _server = CrmServer.Server.Start(["--http-port", "15080", "--https-port", "15443", "--proxy-port", "15088"]);

  public static async Task<CrmClient> SignInAsync()
  {
    var client = new CrmClient(Url, Url, string.Empty);
    await client.AuthenticateAsync("alice", "alice-password");
    return client;
  }

  /// <summary>
  /// Does the browser's part: signs in on the page through the proxy, then follows the redirect to
  /// the local listener.
  /// </summary>
  public static async Task BrowseSignInAsync(Uri authorizationUri, string password)
  {
    using var browser = new HttpClient(new HttpClientHandler { Proxy = new WebProxy(Proxy), AllowAutoRedirect = false });
    Assert.Contains("<form", await browser.GetStringAsync(authorizationUri));
    var answer = await browser.PostAsync(authorizationUri, new FormUrlEncodedContent(new Dictionary<string, string>
    {
      ["login"] = "alice",
      ["password"] = password,
      ["redirect_uri"] = HttpUtility.ParseQueryString(authorizationUri.Query)["redirect_uri"]!
    }));
    using var direct = new HttpClient();
    await direct.GetAsync(answer.Headers.Location);
  }

  public async ValueTask DisposeAsync()
  {
    await _server.StopAsync();
    await _server.DisposeAsync();
  }
}
