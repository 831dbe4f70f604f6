using Renvetor.Crm.ApiClient;
using Renvetor.Crm.ApiClient.DelmarDtos;

namespace Renvetor.Tests;

/// <summary>
/// Password and browser sign-in, tokens, and the error bodies of both APIs.
/// </summary>
public class ClientSignInTests
{
  [Fact]
  public async Task PasswordSignInLoadsUserAndRefreshRaisesTokenUpdated()
  {
    using var client = await CrmServerFixture.SignInAsync();
    Assert.Equal("Alice", client.LoggedUser!.FirstName);
    Assert.False(client.IsTokenExpired);

    var updates = new List<TokenDto>();
    client.TokenUpdated += (_, args) => updates.Add(args.Token);
    var oldToken = client.GetToken();
    await client.GetNewTokenAsync();
    // Assert.Single checks that one refresh raises TokenUpdated exactly once, carrying a new
    // access token.
    Assert.NotEqual(oldToken.AccessToken, Assert.Single(updates).AccessToken);

    using var restored = new CrmClient(CrmServerFixture.Url, CrmServerFixture.Url, string.Empty);
    await restored.SetTokenAsync(client.GetToken());
    // The new client gets only the token, yet it loads the signed-in user itself.
    Assert.Equal(1, restored.LoggedUser!.UserId);
  }

  [Fact]
  public async Task WrongPasswordIsRefused()
  {
    using var client = new CrmClient(CrmServerFixture.Url, CrmServerFixture.Url, string.Empty);
    var error = await Assert.ThrowsAsync<CrmException>(() => client.AuthenticateAsync("alice", "wrong"));
    Assert.Equal("Invalid user name or password.", error.Message);
  }

  [Fact]
  public async Task RefusedRefreshTokenThrowsAndSetTokenLeavesTheTokenExpired()
  {
    using var client = await CrmServerFixture.SignInAsync();
    client.RefreshToken = "unknown";
    // The exact subtype is required, not just any CrmException.
    await Assert.ThrowsAsync<InvalidRefreshTokenCrmException>(() => client.GetNewTokenAsync());

    using var restored = new CrmClient(CrmServerFixture.Url, CrmServerFixture.Url, string.Empty);
    var raised = false;
    restored.TokenUpdated += (_, _) => raised = true;
    // The token is expired and its refresh token is refused. The test expects SetTokenAsync not to
    // throw, to leave the client expired, and to raise no TokenUpdated.
    await restored.SetTokenAsync(new TokenDto { AccessToken = "old", RefreshToken = "unknown", Expires = DateTime.Now.AddHours(-1) });
    Assert.True(restored.IsTokenExpired);
    Assert.False(raised);
  }

  [Fact]
  public async Task ExpiredTokenIsRefreshedBeforeTheRequest()
  {
    using var client = await CrmServerFixture.SignInAsync();
    var oldToken = client.Token;
    // Moving the expiry one minute into the past makes the next API call refresh first, so the
    // call still succeeds and Token changes.
    client.ExpirationDate = DateTime.Now.AddMinutes(-1);
    Assert.Equal(2, (await client.Misc.GetBranches()).Count);
    Assert.NotEqual(oldToken, client.Token);
  }

  [Fact]
  public async Task ErrorBodiesOfBothApisBecomeCrmException()
  {
    using var client = await CrmServerFixture.SignInAsync();
    // Projects and TasksDelmar send their errors in different body shapes, and both must end up as
    // the message of a CrmException.
    Assert.Equal("Project not found.", (await Assert.ThrowsAsync<CrmException>(() => client.Projects.GetProjectAsync(999))).Message);

    client.Token = "unknown";
    var error = await Assert.ThrowsAsync<CrmException>(() => client.TasksDelmar.SearchTasksAsync());
    Assert.Equal("The access token is missing, invalid or expired.", error.Message);
  }

  [Fact]
  public async Task BrowserSignInExchangesTheCodeAndRefreshesThroughTheAuthenticator()
  {
    using var authenticator = new CrmAuthenticator();
    using var client = new CrmClient(authenticator, CrmServerFixture.Proxy);
    // Not awaited yet: the sign-in waits for the listener's code, which arrives only after the
    // browser step below.
    var signIn = client.AuthenticateAsync(false);
    await CrmServerFixture.BrowseSignInAsync(authenticator.GetAuthorizationUri(), "alice-password");
    await signIn;
    Assert.Equal(1, client.LoggedUser!.UserId);
    Assert.True(await authenticator.VerifyAccessTokenAsync(client.Token));
    Assert.Equal("Smith", (await authenticator.GetAuthAsync(client.Token)).LastName);
    await Assert.ThrowsAsync<CrmException>(() => authenticator.GetAuthAsync("unknown"));

    var oldToken = client.Token;
    await client.GetNewTokenAsync();
    Assert.NotEqual(oldToken, client.Token);
    Assert.False(await authenticator.VerifyAccessTokenAsync("unknown"));
    // Both a refused refresh and a bad code must throw, while VerifyAccessTokenAsync only returns
    // false.
    await Assert.ThrowsAsync<InvalidRefreshTokenCrmException>(() => authenticator.RefreshTokenAsync("unknown"));
    await Assert.ThrowsAsync<CrmException>(() => authenticator.ExchangeCodeAsync("unknown"));
  }

  [Fact]
  public async Task ListenerReportsTheSignInPageErrorAndRefusesACodeOfAnotherSignIn()
  {
    using var authenticator = new CrmAuthenticator();
    // Started before browsing, so the listener is already waiting when the sign-in page redirects
    // back with its error.
    var code = authenticator.GetAuthorizationCodeAsync();
    await CrmServerFixture.BrowseSignInAsync(authenticator.GetAuthorizationUri(), "wrong");
    var error = await Assert.ThrowsAsync<CrmException>(() => code);
    Assert.Contains("invalid_credentials", error.Message);

    // The URI of this attempt is discarded. The browser uses one from a second authenticator, so
    // the code reaches this listener with a state it did not issue, and the error names state.
    authenticator.GetAuthorizationUri();
    code = authenticator.GetAuthorizationCodeAsync();
    await CrmServerFixture.BrowseSignInAsync(new CrmAuthenticator().GetAuthorizationUri(), "alice-password");
    Assert.Contains("state", (await Assert.ThrowsAsync<CrmException>(() => code)).Message);
  }
}
