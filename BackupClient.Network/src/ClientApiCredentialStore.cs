/*
 * Stores per-server device bearer tokens encrypted with Windows DPAPI at machine scope, and
 * attaches them to outgoing HTTP requests. Save serializes authority, client id, token and expiry,
 * and encrypts them with the authority as extra entropy. It writes the result into the first of
 * two folders (machine-wide, then per-user) that accepts it, plus a pointer file naming that
 * authority's latest client id. Load searches the same folders in the same order and follows the
 * pointer when no id is given. It returns the token only when authority, id and expiry all match.
 * ClientApiCredentialHandler calls Load before each request and Save when a response supplies a
 * new token.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BackupClient.Network;

public static class ClientApiCredentials
{
    /// <summary>
    /// Authority and ClientId are stored inside the encrypted payload, so Load can reject a blob
    /// that sits under the wrong file name.
    /// </summary>
    private sealed record StoredCredential(string Authority,string ClientId,string Token,DateTime ExpiresAt);
    private static readonly object Gate=new();
    /// <summary>
    /// Plain http to a non-loopback host is refused: Save throws and Load returns null.
    /// </summary>
    private static bool Allowed(Uri endpoint)=>endpoint.Scheme==Uri.UriSchemeHttps || endpoint.IsLoopback;
    private static string Authority(Uri endpoint)=>endpoint.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
    /// <summary>
    /// File names are uppercase hex SHA-256, which gives a fixed 64-character name and keeps hosts
    /// and ids out of the path.
    /// </summary>
    private static string Key(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    private static IEnumerable<string> Roots()
    {
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalriDex", "DeviceCredentials");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalriDex", "DeviceCredentials");
    }

    public static void Save(Uri endpoint,string clientId,string token,DateTime expiry)
    {
        // The client id must parse as a GUID and is normalized to lowercase "D" form, which is the
        // form Load rebuilds file names from.
        if(!Allowed(endpoint)||!Guid.TryParse(clientId,out var guid)||string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Güvenli sunucu ve kayıtlı cihaz kimliği gereklidir.");
        if(!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Cihaz oturumu Windows DPAPI gerektirir.");
        var authority=Authority(endpoint);
        var stored=new StoredCredential(authority,guid.ToString("D"),token,expiry);
        // Using the authority as entropy means a blob only decrypts for the same server.
        // LocalMachine scope ties it to the machine rather than the user, so the folder ACL below
        // limits who can read it.
        var bytes=ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(stored)),Encoding.UTF8.GetBytes(authority),DataProtectionScope.LocalMachine);
        lock(Gate)
        {
            Exception? last=null;
            foreach(var root in Roots())
            {
                try
                {
                    var directory=new DirectoryInfo(root);
                    directory.Create();
                    var security=new System.Security.AccessControl.DirectorySecurity();
                    // Turns off inheritance and discards inherited rules, leaving only the current
                    // user, LocalSystem and Administrators with access. Their rules flow down to
                    // the files created inside.
                    security.SetAccessRuleProtection(true,false);
                    foreach(var sid in new[]{System.Security.Principal.WindowsIdentity.GetCurrent().User!,new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid,null),new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid,null)})
                        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid,System.Security.AccessControl.FileSystemRights.FullControl,System.Security.AccessControl.InheritanceFlags.ContainerInherit|System.Security.AccessControl.InheritanceFlags.ObjectInherit,System.Security.AccessControl.PropagationFlags.None,System.Security.AccessControl.AccessControlType.Allow));
                    directory.SetAccessControl(security);
                    // The credential blob is written before the pointer. If either write fails,
                    // the next root is tried.
                    AtomicWrite(Path.Combine(root,Key(authority+"|"+stored.ClientId)+".bin"),bytes);
                    AtomicWrite(Path.Combine(root,Key(authority)+".client"),Encoding.UTF8.GetBytes(stored.ClientId));
                    // Stops at the first root that succeeds; the remaining roots are left as they
                    // were.
                    return;
                }
                catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    last=ex;
                }
            }
            // Reached only when every root failed with an I/O, access or security error; the last
            // error is kept as the inner exception. Any other exception type propagates straight
            // away.
            throw new IOException("Cihaz oturumu güvenli konuma kaydedilemedi.",last);
        }
    }

    /// <summary>
    /// The temporary name is unique, and Move with overwrite replaces the target in one step. The
    /// finally block removes the temporary file if writing or moving failed.
    /// </summary>
    internal static void AtomicWrite(string target,byte[] bytes)
    {
        var tmp=target+"."+Guid.NewGuid().ToString("N")+".partial";
        try
        {
            File.WriteAllBytes(tmp,bytes);
            File.Move(tmp,target,true);
        }
        finally
        {
            if(File.Exists(tmp)) File.Delete(tmp);
        }
    }

    public static string? Load(Uri endpoint,string? clientId=null)
    {
        // Returns null instead of throwing on non-Windows, unlike Save.
        if(!Allowed(endpoint)||!OperatingSystem.IsWindows()) return null;
        var authority=Authority(endpoint);
        lock(Gate)
        {
            foreach(var root in Roots())
            {
                try
                {
                    var selected=clientId;
                    if(string.IsNullOrWhiteSpace(selected))
                    {
                        var authorityFile=Path.Combine(root,Key(authority)+".client");
                        if(!File.Exists(authorityFile)) continue;
                        selected=File.ReadAllText(authorityFile);
                    }
                    // An uppercase or brace-wrapped GUID still normalizes to the lowercase "D"
                    // form that Save used for the file name.
                    if(!Guid.TryParse(selected,out var guid)) continue;
                    var credentialFile=Path.Combine(root,Key(authority+"|"+guid.ToString("D"))+".bin");
                    if(!File.Exists(credentialFile)) continue;
                    // A corrupt blob, a wrong-authority blob or bad JSON throws a caught
                    // exception, and the search moves on to the next root.
                    var unprotected=ProtectedData.Unprotect(File.ReadAllBytes(credentialFile),Encoding.UTF8.GetBytes(authority),DataProtectionScope.LocalMachine);
                    var stored=JsonSerializer.Deserialize<StoredCredential>(unprotected);
                    // Local-kind expiries are converted to UTC first; Utc and Unspecified values
                    // are compared as they are. An expired entry in the first root does not stop a
                    // valid one in the second root from being returned.
                    if(stored?.Authority==authority&&stored.ClientId==guid.ToString("D")&&(stored.ExpiresAt.Kind==DateTimeKind.Local?stored.ExpiresAt.ToUniversalTime():stored.ExpiresAt)>DateTime.UtcNow) return stored.Token;
                }
                catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException) { }
            }
        }
        return null;
    }

    public static void Apply(HttpClient client,Uri endpoint,string? clientId=null)
    {
        var token=Load(endpoint,clientId);
        // The header is cleared when nothing loads, so a token from an earlier call doesn't linger
        // on the client.
        client.DefaultRequestHeaders.Authorization=token is null?null:new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",token);
    }
}

public sealed class ClientApiCredentialHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
{
    public string? ClientId { get; set; }
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken ct)
    {
        var uri=request.RequestUri;
        if(uri is not null)
        {
            // Runs file reads and DPAPI decryption on every request, and replaces or removes any
            // Authorization header already set.
            var token=ClientApiCredentials.Load(uri,ClientId);
            request.Headers.Authorization=token is null?null:new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",token);
        }
        var response=await base.SendAsync(request,ct).ConfigureAwait(false);
        // Saves only on success, when all three device headers are present and the expiry parses.
        // RoundtripKind keeps a "Z" or offset as Utc or Local kind, which Load then compares
        // correctly. Any exception from Save reaches the caller in place of the response.
        if(response.IsSuccessStatusCode && request.RequestUri is not null && response.Headers.TryGetValues("X-JalriDex-Device-Token",out var returnedValues) && response.Headers.TryGetValues("X-JalriDex-Device-Expiry",out var expiryValues) && response.Headers.TryGetValues("X-JalriDex-Client-Id",out var clientValues) && DateTime.TryParse(expiryValues.FirstOrDefault(),null,System.Globalization.DateTimeStyles.RoundtripKind,out var expiry))
            ClientApiCredentials.Save(request.RequestUri,clientValues.First(),returnedValues.First(),expiry);
        return response;
    }
}
