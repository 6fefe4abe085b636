/*
 * Signs a MailAccount in to Microsoft through the OAuth authorization-code flow with PKCE, using
 * the system browser and a one-shot loopback HTTP listener for the redirect. SignIn and Refresh
 * both send their form to Token, which writes the access token, refresh token and expiry into the
 * account. Refresh does nothing while the token still has more than two minutes left, and it calls
 * the save callback after a successful exchange. The client id is read from the config file on
 * every request.
 */
namespace Torterix.Core;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
public sealed class MicrosoftSignIn(string configFile,Action save)
{
static readonly HttpClient Http=new(){Timeout=TimeSpan.FromSeconds(30)};
const string Scopes="openid profile offline_access https://graph.microsoft.com/User.Read https://graph.microsoft.com/Mail.ReadWrite https://graph.microsoft.com/Mail.Send";
/// <summary>
/// Throws if the file lacks microsoft.clientId.
/// </summary>
string ClientId(){using var d=JsonDocument.Parse(File.ReadAllText(configFile));return d.RootElement.GetProperty("microsoft").GetProperty("clientId").GetString()!;}
/// <summary>
/// Produces base64url without padding, as OAuth state and PKCE values use.
/// </summary>
static string B64(byte[] bytes)=>Convert.ToBase64String(bytes).TrimEnd('=').Replace('+','-').Replace('/','_');
public async Task SignIn(MailAccount account,CancellationToken ct)
{
// Binding port 0 lets the OS pick a free port. It is released at once so HttpListener can claim it
// for the redirect URI.
var probe=new System.Net.Sockets.TcpListener(IPAddress.Loopback,0);probe.Start();int port=((System.Net.IPEndPoint)probe.LocalEndpoint).Port;probe.Stop();
var redirect=$"http://localhost:{port}/callback";
using var listener=new HttpListener();listener.Prefixes.Add($"http://localhost:{port}/");listener.Start();
// 32 random bytes give a 43-character state. 48 bytes give a 64-character verifier, inside PKCE's
// 43–128 range.
var state=B64(RandomNumberGenerator.GetBytes(32));var verifier=B64(RandomNumberGenerator.GetBytes(48));
var challenge=B64(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
var p=new Dictionary<string,string>{["client_id"]=ClientId(),["response_type"]="code",["redirect_uri"]=redirect,["scope"]=Scopes,["state"]=state,["code_challenge_method"]="S256",["code_challenge"]=challenge,["login_hint"]=account.Email,["prompt"]="select_account"};
Process.Start(new ProcessStartInfo("https://login.microsoftonline.com/common/oauth2/v2.0/authorize?"+string.Join('&',p.Select(kv=>Uri.EscapeDataString(kv.Key)+"="+Uri.EscapeDataString(kv.Value))))
{UseShellExecute=true});
// The wait for the browser redirect ends after four minutes or when the caller cancels.
using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromMinutes(4));
// Only the first request to the listener is handled. A request that fails the checks ends the
// sign-in.
var context=await listener.GetContextAsync().WaitAsync(timeout.Token);
var q=context.Request.QueryString;
bool valid=context.Request.IsLocal&&context.Request.Url?.AbsolutePath=="/callback"&&q["state"]==state;
context.Response.StatusCode=valid?200:400;
var html=Encoding.UTF8.GetBytes("<!doctype html><title>TORTERIX</title><p>Return to TORTERIX to finish. You can close this window.</p>");
// The page is sent before any validation error is thrown, so the browser tab never hangs.
context.Response.ContentType="text/html; charset=utf-8";await context.Response.OutputStream.WriteAsync(html,ct);context.Response.Close();
var code=q["code"];if(!valid||code is not {Length:>0})throw new InvalidOperationException(Localization.T("Microsoft sign-in was cancelled or the response was invalid."));
await Token(account,new Dictionary<string,string>{["client_id"]=ClientId(),["grant_type"]="authorization_code",["code"]=code,["code_verifier"]=verifier,["redirect_uri"]=redirect,["scope"]=Scopes},ct);
}
public async Task Refresh(MailAccount account,CancellationToken ct)
{
if(account.TokenExpires>DateTimeOffset.UtcNow.AddMinutes(2))return;
// With no stored refresh token, falls back to the first entry that has a "secret" under
// RefreshToken in the saved cache JSON.
if(account.RefreshToken.Length==0&&account.MicrosoftCache.Length>0){using var cache=JsonDocument.Parse(account.MicrosoftCache);if(cache.RootElement.TryGetProperty("RefreshToken",out var rts))foreach(var e in rts.EnumerateObject())if(e.Value.TryGetProperty("secret",out var s)){account.RefreshToken=s.GetString()??"";break;}}
if(account.RefreshToken.Length==0)throw new InvalidOperationException(Localization.T("Microsoft needs you to sign in again."));
await Token(account,new Dictionary<string,string>{["client_id"]=ClientId(),["grant_type"]="refresh_token",["refresh_token"]=account.RefreshToken,["scope"]=Scopes},ct);save();
}
async Task Token(MailAccount account,Dictionary<string,string>parameters,CancellationToken ct)
{
using var response=await Http.PostAsync("https://login.microsoftonline.com/common/oauth2/v2.0/token",new FormUrlEncodedContent(parameters),ct);
if(!response.IsSuccessStatusCode)throw new InvalidOperationException(Localization.T("Microsoft sign-in expired, was rejected, or requires administrator consent. Sign in again."));
using var d=JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));var r=d.RootElement;
account.AccessToken=r.GetProperty("access_token").GetString();
// The old refresh token is kept when the response carries no new one.
if(r.TryGetProperty("refresh_token",out var rt))account.RefreshToken=rt.GetString();
// expires_in is in seconds, so 3600 sets expiry one hour from now.
account.TokenExpires=DateTimeOffset.UtcNow.AddSeconds(r.GetProperty("expires_in").GetInt32());account.Provider="microsoft";
}
}
