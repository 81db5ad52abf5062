/*
 * Enrolls this device with a remote control service and keeps the signed configuration it returns
 * cached on disk. ConfigureAsync creates or reuses an RSA key and stages it in pending.bin. It
 * then enrolls, checks the returned token through AcceptConfiguration and only after that writes
 * state.bin. SynchronizeAsync, ReadCachedAsync and CreateStorageRequestAsync reload that state
 * under the "store.lock" lease, and Cached re-checks the stored token whenever the server cannot
 * be reached. Events queued by QueueEventAsync live in events.bin under a separate "events.lock"
 * and are sent in batches after a successful sync.
 */
using System.Collections.Concurrent; using System.Net; using System.Net.Http.Headers; using System.Security.Cryptography; using System.Text; using System.Text.Json;
namespace BackupClient.Network.Nexus;
public sealed class NexusControlClient : IDisposable
{
    /// <summary>
    /// A device counts as managed as soon as state.bin exists, even after DisableAsync has cleared
    /// its Enabled flag.
    /// </summary>
    public bool IsManaged => File.Exists(Path.Combine(_storeDirectory, StateFile));
    private readonly NexusLocalStore _store; private readonly HttpClient _http; private readonly Func<DateTimeOffset> _clock; private readonly string _storeDirectory; private const string StateFile = "state.bin", EventsFile="events.bin";
    public static string DefaultStoreDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"JalriDex","NexusControl");
    /// <summary>
    /// Now truncates the injected clock to whole Unix seconds, and every freshness check in the
    /// class compares against it.
    /// </summary>
    public NexusControlClient(string? storeDirectory=null, HttpMessageHandler? handler=null, Func<DateTimeOffset>? clock=null){ _storeDirectory=storeDirectory??DefaultStoreDirectory; _store=new NexusLocalStore(_storeDirectory); _http=new HttpClient(handler??new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(15)}; _clock=clock??(()=>DateTimeOffset.UtcNow);}    private long Now=>_clock().ToUnixTimeSeconds();
    public async Task<NexusSyncResult> ConfigureAsync(NexusTrust trust,string licenseKey,string deviceName,CancellationToken ct=default)
    {
        // The issuer is reduced to scheme, host and port, so the equality checks below compare
        // normalized origins.
        NexusProtocol.ValidateTrust(trust); trust=trust with{Issuer=NexusProtocol.ValidateOrigin(trust.Issuer).GetLeftPart(UriPartial.Authority)};
        if(NexusEnrollmentValidation.ErrorCode(licenseKey,deviceName) is {} inputError)throw new NexusControlException(inputError);
        using var lease=await _store.LockAsync(ct,"store.lock");
        using var key=RSA.Create(2048);
        var existing=_store.Read<NexusState>(StateFile);
        var pending=_store.Read<NexusState>("pending.bin");
        // Earlier state is reused only when both issuer and tenant match, and state.bin takes
        // priority over pending.bin; otherwise the new key from the line above is kept.
        var state=(existing?.Trust?.Issuer==trust.Issuer&&existing.Trust.TenantSlug==trust.TenantSlug)?existing:(pending?.Trust?.Issuer==trust.Issuer&&pending.Trust.TenantSlug==trust.TenantSlug?pending:null);
        // Reusing the stored private key keeps the key-derived device id the same when an
        // interrupted enrollment is retried.
        if(state?.PrivateKey.Length>0)key.ImportPkcs8PrivateKey(Convert.FromBase64String(state.PrivateKey),out _);
        // A licensed connection to a different issuer or tenant blocks enrollment instead of being
        // overwritten.
        if(existing?.LicenseId.Length>0&&!ReferenceEquals(state,existing))throw new NexusControlException("EXISTING_CONNECTION_DIFFERENT_AUTHORITY");
        // The anti-rollback counters and the license id carry over, so enrolling again cannot
        // accept a configuration older than one already seen.
        state=new NexusState{Trust=trust,PrivateKey=Convert.ToBase64String(key.ExportPkcs8PrivateKey()),HighestConfigVersion=state?.HighestConfigVersion??0,HighestIssuedAt=state?.HighestIssuedAt??0,LastSeenTime=state?.LastSeenTime??0,LicenseId=state?.LicenseId??""};
        // The key is saved before the network call, so a failed enrollment can reload it from
        // pending.bin on the next attempt.
        _store.Write("pending.bin",state);
        var body=JsonSerializer.Serialize(new{licenseKey=licenseKey.Trim(),publicKeyPem=Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),deviceName=deviceName.Trim(),protocolVersion="1"},NexusProtocol.Json);
        var response=await SendAsync(trust,key,"enroll",body,ct);
        var config=AcceptConfiguration(state!,key,response);
        // state.bin is written only after the token has been checked; if enrollment throws,
        // state.bin is left as it was.
        state!.Enabled=true; _store.Write(StateFile,state);
        return new(true,true,false,"Nexus bağlantısı doğrulandı.",config);
    }
    /// <summary>
    /// Disabling keeps the key and the cached token and changes only the Enabled flag.
    /// </summary>
    public async Task DisableAsync(CancellationToken ct=default){using var lease=await _store.LockAsync(ct,"store.lock");var state=_store.Read<NexusState>(StateFile);if(state is null)return;state.Enabled=false;_store.Write(StateFile,state);}
    public async Task<NexusSyncResult> SynchronizeAsync(CancellationToken ct=default){using var lease=await _store.LockAsync(ct,"store.lock");var state=_store.Read<NexusState>(StateFile);if(state?.Enabled!=true||state.Trust is null)return new(false,false,false,"Nexus bağlantısı etkin değil.",null);using var key=RSA.Create();int read;key.ImportPkcs8PrivateKey(Convert.FromBase64String(state.PrivateKey),out read);
        // This detects a clock set backwards. With LastSeenTime 1000 and Now 960, 990 < 1000
        // holds, so sync stops without contacting the server.
        if(Now+30<state.LastSeenTime)return new(true,false,false,"Bilgisayar saati geriye alınmış. Saat ayarını kontrol edin.",null);
        // The new configuration is saved before events are sent, so a failed event send keeps the
        // new token and only changes the message.
        try{var response=await SendAsync(state.Trust,key,"sync","{}",ct);var config=AcceptConfiguration(state,key,response);_store.Write(StateFile,state);try{await FlushEventsAsync(state,key,ct);}catch(Exception flushFailure) when(flushFailure is TransientFailure or NexusControlException){return new(true,true,false,"Yapılandırma güncel; bildirimler gönderilmeyi bekliyor.",config);}return new(true,true,false,"Nexus bilgileri güncel.",config);}
        catch(TransientFailure){state.LastSeenTime=Math.Max(state.LastSeenTime,Now);_store.Write(StateFile,state);return Cached(state,key,false);}
        catch(NexusControlException exception){state.Denied=true;_store.Write(StateFile,state);return new(true,false,false,"Nexus doğrulaması başarısız: "+exception.Code,null);}
    }
    /// <summary>
    /// LastSeenTime is stamped after the cache is checked, so a later backward clock change is
    /// caught by Cached and SynchronizeAsync.
    /// </summary>
    public async Task<NexusSyncResult> ReadCachedAsync(CancellationToken ct=default){using var lease=await _store.LockAsync(ct,"store.lock");var state=_store.Read<NexusState>(StateFile);if(state?.Enabled!=true||state.Trust is null)return new(false,false,false,"Nexus bağlantısı etkin değil.",null);using var key=RSA.Create();int read;key.ImportPkcs8PrivateKey(Convert.FromBase64String(state.PrivateKey),out read);var result=Cached(state,key,true);state.LastSeenTime=Math.Max(state.LastSeenTime,Now);_store.Write(StateFile,state);return result;}
    private NexusSyncResult Cached(NexusState state,RSA key,bool localRead)
    {
        // Denied is set after the server rejects the device and is cleared only by
        // AcceptConfiguration.
        if(state.Denied||Now+30<state.LastSeenTime)return new(true,false,false,"Önbellekte kullanılabilir yetki yok.",null);
        // Offline permission is needed on a network fallback, or when LastOnlineTime lies in the
        // future or is at least 300 s old. For example, a local read 120 s after going online
        // passes, but at 300 s it needs OfflineAllowed and an OfflineUntil later than Now.
        try{var config=NexusProtocol.VerifyConfiguration(state.ConfigurationToken,state.Trust!,NexusProtocol.DeviceId(key),Now,state.HighestConfigVersion,state.HighestIssuedAt,state.LicenseId);if((!localRead||state.LastOnlineTime>Now||Now-state.LastOnlineTime>=300)&&(!config.OfflineAllowed||config.OfflineUntil<=Now))return new(true,false,false,"Çevrimdışı kullanım süresi dolmuş veya izin verilmemiş.",null);return new(true,false,true,"Nexus erişilemiyor; son doğrulanmış atama kullanılıyor.",config);}
        catch(Exception exception) when(exception is NexusControlException or JsonException or FormatException or CryptographicException)
        {
            // If the stored token fails to decode or verify, the result carries no configuration
            // instead of an exception.
            return new(true,false,false,"Doğrulanmış güncel Nexus yapılandırması bulunamadı.",null);
        }
    }
    /// <summary>
    /// The token is checked against the trust, the key-derived device id, the time and the highest
    /// version and issue time seen, with an empty license id passed as null. On success those
    /// values are set from the token and Denied is cleared; the caller must save the state.
    /// </summary>
    private NexusConfiguration AcceptConfiguration(NexusState state,RSA key,JsonElement response)
    {if(!response.TryGetProperty("configurationToken",out var tokenElement)||tokenElement.ValueKind!=JsonValueKind.String)throw new NexusControlException("MISSING_CONFIGURATION");var token=tokenElement.GetString()??throw new NexusControlException("MISSING_CONFIGURATION");var config=NexusProtocol.VerifyConfiguration(token,state.Trust!,NexusProtocol.DeviceId(key),Now,state.HighestConfigVersion,state.HighestIssuedAt,state.LicenseId.Length>0?state.LicenseId:null);state.ConfigurationToken=token;state.LicenseId=config.LicenseId;state.HighestConfigVersion=config.ConfigVersion;state.LastOnlineTime=Now;state.HighestIssuedAt=config.IssuedAt;state.LastSeenTime=Math.Max(state.LastSeenTime,Now);state.Denied=false;return config;}
    public async Task QueueEventAsync(NexusEvent item,CancellationToken ct=default)
    {
        // Events are checked before any lock is taken. The id must be a GUID and the type one of
        // five names. The time must be parseable and at most 5 minutes ahead. The size, if given,
        // must be a non-negative integer of at most 18 digits, so it fits in a long.
        var invalid=!Guid.TryParse(item.EventId,out _)||item.Type is not("backup_completed"or"backup_failed"or"restore_completed"or"restore_failed"or"client_started")||!DateTimeOffset.TryParse(item.OccurredAt,out var occurred)||occurred>_clock().AddMinutes(5)||item.JobId?.Length>120||item.BackupType?.Length>40||item.ErrorCode?.Length>80||(item.NodeId is not null&&!Guid.TryParse(item.NodeId,out _))||(item.SizeBytes is not null&&(item.SizeBytes.Length>18||!long.TryParse(item.SizeBytes,out var size)||size<0));
        if(invalid)throw new NexusControlException("INVALID_EVENT");
        using var lease=await _store.LockAsync(ct,"events.lock").ConfigureAwait(false);
        // While the connection is not enabled, events are dropped without error.
        if(_store.Read<NexusState>(StateFile)?.Enabled!=true)return;
        var events=_store.Read<List<NexusEvent>>(EventsFile)??[];
        // A repeated EventId is ignored, so retried queueing does not create duplicates.
        if(events.Any(e=>e.EventId==item.EventId))return;
        // The queue holds at most 10000 events.
        if(events.Count>=10000)throw new NexusControlException("EVENT_QUEUE_FULL");
        events.Add(item);_store.Write(EventsFile,events);
    }
    /// <summary>
    /// Takes up to the first 100 queued events and releases the lock for the network call, so
    /// queueing can continue meanwhile. It then locks again and removes only the accepted ids from
    /// the current file, which keeps events added in between. A receipt naming an id that was not
    /// sent fails the flush.
    /// </summary>
    private async Task FlushEventsAsync(NexusState state,RSA key,CancellationToken ct)
    {NexusEvent[] batch;using(await _store.LockAsync(ct,"events.lock")){batch=(_store.Read<List<NexusEvent>>(EventsFile)??[]).Take(100).ToArray();}if(batch.Length==0)return;
        var response=await SendAsync(state.Trust!,key,"events",JsonSerializer.Serialize(new{events=batch},NexusProtocol.Json),ct);
        var accepted=JsonSerializer.Deserialize<string[]>(response.GetProperty("acceptedEventIds"),NexusProtocol.Json)??[];
        var sent=batch.Select(e=>e.EventId).ToHashSet(StringComparer.Ordinal);
        if(accepted.Any(id=>!sent.Contains(id)))throw new NexusControlException("INVALID_EVENT_RECEIPT");
        var ids=accepted.ToHashSet(StringComparer.Ordinal);
        using var notificationLease=await _store.LockAsync(ct,"events.lock");
        var pending=_store.Read<List<NexusEvent>>(EventsFile)??[];pending.RemoveAll(e=>ids.Contains(e.EventId));_store.Write(EventsFile,pending);
    }
    private async Task<JsonElement> SendAsync(NexusTrust trust,RSA key,string operation,string body,CancellationToken ct)
    {
        // The linked source adds a 15 s deadline; when it expires while ct is not cancelled, the
        // catch below turns it into TransientFailure.
        using var request=NexusProtocol.CreateRequest(trust,key,operation,body,Now);using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(TimeSpan.FromSeconds(15));var requestToken=deadline.Token;
        try
        {
            using var response=await _http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,requestToken);
            // 5xx, 408 and 429 responses are transient, so sync falls back to the cache instead of
            // marking the device denied.
            if((int)response.StatusCode>=500||response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests)throw new TransientFailure();
            await using var stream=await response.Content.ReadAsStreamAsync(requestToken);
            using var memory=new MemoryStream();
            var buffer=new byte[8192];
            int read;
            while((read=await stream.ReadAsync(buffer,requestToken))>0)
            {
                // The response body is limited to 128 KiB (131072 bytes), checked before each
                // chunk is kept.
                if(memory.Length+read>128*1024)throw new NexusControlException("RESPONSE_TOO_LARGE");
                memory.Write(buffer,0,read);
            }
            using var document=JsonDocument.Parse(memory.ToArray());
            // A non-2xx status or a body without success:true becomes the server's error code,
            // which SynchronizeAsync records as a denial.
            if(!response.IsSuccessStatusCode||!document.RootElement.TryGetProperty("success",out var success)||!success.GetBoolean())
            {
                var code=document.RootElement.TryGetProperty("error",out var error)&&error.TryGetProperty("code",out var c)?c.GetString():"CONTROL_REJECTED";
                throw new NexusControlException(code??"CONTROL_REJECTED");
            }
            // The data element is cloned so it stays usable after the JsonDocument is disposed.
            return document.RootElement.GetProperty("data").Clone();
        }
        catch(HttpRequestException) { throw new TransientFailure(); }
        catch(OperationCanceledException) when(!ct.IsCancellationRequested) { throw new TransientFailure(); }
        catch(JsonException) { throw new NexusControlException("INVALID_RESPONSE"); }
        catch(KeyNotFoundException) { throw new NexusControlException("INVALID_RESPONSE"); }
        catch(InvalidOperationException) { throw new NexusControlException("INVALID_RESPONSE"); }
    }
    /// <summary>
    /// Marks network failures, which keep cached authority, apart from rejections, which set
    /// Denied.
    /// </summary>
    private sealed class TransientFailure:Exception{}
    public void Dispose()=>_http.Dispose();

    internal async Task<HttpRequestMessage> CreateStorageRequestAsync(string nodeId,HttpMethod method,string target,byte[] body,CancellationToken ct)
    {
        // The target must be a "/v1/" path with no query, percent-encoding or "..", so it stays
        // inside the versioned path on the node's origin.
        if(!target.StartsWith("/v1/",StringComparison.Ordinal)||target.Contains('?')||target.Contains('%')||target.Contains(".."))throw new NexusControlException("INVALID_STORAGE_TARGET");
        using var lease=await _store.LockAsync(ct,"store.lock").ConfigureAwait(false);
        var state=_store.Read<NexusState>(StateFile)??throw new NexusControlException("NEXUS_DISABLED");
        if(state.Enabled!=true||state.Trust is null)throw new NexusControlException("NEXUS_DISABLED");
        using var key=RSA.Create();int read;
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(state.PrivateKey),out read);
        // Storage requests need a cached configuration that passes the local-read offline rules in
        // Cached.
        var config=Cached(state,key,true).Configuration??throw new NexusControlException("STORAGE_AUTHORITY_EXPIRED");
        // SingleOrDefault also throws if two targets share the same node id.
        var assignment=config.StorageTargets.SingleOrDefault(t=>t.NodeId==nodeId)??throw new NexusControlException("NODE_NOT_ASSIGNED");
        if(string.IsNullOrEmpty(assignment.AccessToken))throw new NexusControlException("STORAGE_NOT_ENABLED");
        state.LastSeenTime=Math.Max(state.LastSeenTime,Now);_store.Write(StateFile,state);
        var baseUri=NexusProtocol.ValidateOrigin(assignment.Endpoint);
        var timestamp=Now.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // 24 random bytes become a 32-character base64url nonce without padding.
        var nonce=Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+','-').Replace('/','_');
        // The canonical lines bind the method, target, time, nonce, body hash and access-token
        // hash; the body is hashed even for GET. The signature is RSA PKCS#1 v1.5 over SHA-256,
        // encoded as base64url.
        var canonical=string.Join("\n","JALRIDEX-STORAGE1",method.Method,target,timestamp,nonce,Sha256Hex(body),Sha256Hex(Encoding.UTF8.GetBytes(assignment.AccessToken)));
        var signature=Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(canonical),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1)).TrimEnd('=').Replace('+','-').Replace('/','_');
        var request=new HttpRequestMessage(method,new Uri(baseUri,target));
        request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",assignment.AccessToken);
        request.Headers.Add("x-jalridex-time",timestamp);request.Headers.Add("x-jalridex-nonce",nonce);request.Headers.Add("x-jalridex-signature",signature);
        // GET requests carry no body; PUT sends octet-stream and other methods send JSON.
        if(method!=HttpMethod.Get){request.Content=new ByteArrayContent(body);request.Content.Headers.ContentType=new MediaTypeHeaderValue(method==HttpMethod.Put?"application/octet-stream":"application/json");}
        return request;
    }

    /// <summary>
    /// Returns the 64-character lowercase hex SHA-256 digest.
    /// </summary>
    internal static string Sha256Hex(byte[] value) => Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();
}
