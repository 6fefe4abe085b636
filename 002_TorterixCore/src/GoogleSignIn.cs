namespace Torterix.Core;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
/// <summary>
/// Google sign-in for Gmail accounts, the counterpart of MicrosoftSignIn. persist is invoked after a
/// refresh so the new tokens on the account get persisted; http replaces the token client when given.
/// </summary>
public sealed class GoogleSignIn(string configFile,Action persist,HttpClient? http=null):IDisposable
{
readonly HttpClient? fixture=http;
readonly HttpClient client=http??new(){Timeout=TimeSpan.FromSeconds(30)};
const string AuthorizeUrl="https://accounts.google.com/o/oauth2/v2/auth",TokenUrl="https://oauth2.googleapis.com/token",RevokeUrl="https://oauth2.googleapis.com/revoke";
const string Scopes="openid email https://mail.google.com/";
public string ConfigFile=>configFile;
public void Persist()=>persist();
// The "google" section of the client file: clientId, and the clientSecret Google issues to desktop clients.
string ClientId(){using var d=JsonDocument.Parse(File.ReadAllText(configFile));return d.RootElement.GetProperty("google").GetProperty("clientId").GetString()!;}
string? ClientSecret(){using var d=JsonDocument.Parse(File.ReadAllText(configFile));return d.RootElement.GetProperty("google").TryGetProperty("clientSecret",out var s)?s.GetString():null;}
static string B64(byte[] bytes)=>Convert.ToBase64String(bytes).TrimEnd('=').Replace('+','-').Replace('/','_');
public async Task SignIn(MailAccount account,CancellationToken ct)
{
// Port 0 asks the OS for a free port; it is released before HttpListener binds it.
var probe=new System.Net.Sockets.TcpListener(IPAddress.Loopback,0);probe.Start();int port=((System.Net.IPEndPoint)probe.LocalEndpoint).Port;probe.Stop();
var redirect=$"http://localhost:{port}/callback";
using var listener=new HttpListener();listener.Prefixes.Add($"http://localhost:{port}/");listener.Start();
// state ties the callback to this request; the verifier is later proven against its SHA-256
// challenge (PKCE S256). Offline access with consent makes Google return a refresh token.
var state=B64(RandomNumberGenerator.GetBytes(32));var verifier=B64(RandomNumberGenerator.GetBytes(48));
var challenge=B64(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
var p=new Dictionary<string,string>{["client_id"]=ClientId(),["response_type"]="code",["redirect_uri"]=redirect,["scope"]=Scopes,["state"]=state,["code_challenge_method"]="S256",["code_challenge"]=challenge,["login_hint"]=account.Email,["access_type"]="offline",["prompt"]="consent"};
Process.Start(new ProcessStartInfo(AuthorizeUrl+"?"+string.Join('&',p.Select(kv=>Uri.EscapeDataString(kv.Key)+"="+Uri.EscapeDataString(kv.Value))))
{UseShellExecute=true});
using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromMinutes(4));
// Only the first request is handled; after four minutes or caller cancellation this throws.
var context=await listener.GetContextAsync().WaitAsync(timeout.Token);
var q=context.Request.QueryString;
bool valid=context.Request.IsLocal&&context.Request.Url?.AbsolutePath=="/callback"&&q["state"]==state;
context.Response.StatusCode=valid?200:400;
var html=Encoding.UTF8.GetBytes("<!doctype html><title>TORTERIX</title><p>Return to TORTERIX to finish. You can close this window.</p>");
context.Response.ContentType="text/html; charset=utf-8";await context.Response.OutputStream.WriteAsync(html,ct);context.Response.Close();
var code=q["code"];if(!valid||code is not {Length:>0})throw new InvalidOperationException(Localization.T("Google sign-in was cancelled or the response was invalid."));
await Token(account,new Dictionary<string,string>{["client_id"]=ClientId(),["grant_type"]="authorization_code",["code"]=code,["code_verifier"]=verifier,["redirect_uri"]=redirect},ct);
}
public async Task Refresh(MailAccount account,CancellationToken ct)
{
// Tokens valid for more than two more minutes are kept, leaving a margin for requests in flight.
if(account.TokenExpires>DateTimeOffset.UtcNow.AddMinutes(2))return;
if(account.RefreshToken.Length==0)throw new MailKit.Security.AuthenticationException(Localization.T("Google Mail needs you to sign in again."));
await Token(account,new Dictionary<string,string>{["client_id"]=ClientId(),["grant_type"]="refresh_token",["refresh_token"]=account.RefreshToken},ct);persist();
}
/// <summary>Withdraws this app's access at Google; the caller then drops or archives the account.</summary>
public async Task Revoke(MailAccount account,CancellationToken ct)
{
var token=account.RefreshToken.Length>0?account.RefreshToken:account.AccessToken;if(token.Length==0)return;
using var response=await client.PostAsync(RevokeUrl,new FormUrlEncodedContent(new Dictionary<string,string>{["token"]=token}),ct);
if(!response.IsSuccessStatusCode)throw new InvalidOperationException(Localization.T("Google did not confirm the revocation. Remove TORTERIX from your Google Account connections page."));
}
async Task Token(MailAccount account,Dictionary<string,string>parameters,CancellationToken ct)
{
if(ClientSecret() is {Length:>0} secret)parameters["client_secret"]=secret;
using var response=await client.PostAsync(TokenUrl,new FormUrlEncodedContent(parameters),ct);
// A rejected grant (revoked or expired consent) cannot be retried; the user has to sign in again.
if((int)response.StatusCode is >=400 and <500)throw new MailKit.Security.AuthenticationException(Localization.T("Google sign-in expired or was rejected. Sign in again."));
if(!response.IsSuccessStatusCode)throw new HttpRequestException(Localization.T("Google sign-in is unavailable right now. Try again later."),null,response.StatusCode);
using var d=JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));var r=d.RootElement;
account.AccessToken=r.GetProperty("access_token").GetString()!;
// The refresh token is replaced only when a new one is returned; otherwise the old one stays.
if(r.TryGetProperty("refresh_token",out var rt))account.RefreshToken=rt.GetString()!;
account.TokenExpires=DateTimeOffset.UtcNow.AddSeconds(r.GetProperty("expires_in").GetInt32());account.Provider="google";
}
/// <summary>Only a client created here is disposed.</summary>
public void Dispose(){if(fixture is null)client.Dispose();}
}
