using System.Security.Cryptography;
using System.Text;
using Quasavex.Broadcaster.Core;
using Quasavex.Broadcaster.Core.Identity;
using Quasavex.Broadcaster.Core.Security;

namespace Quasavex.Broadcaster.Tests.Core;

public sealed class SecurityTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temp folder, which
    /// Dispose removes with its contents.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("qb-security-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task Runtime_identity_loads_the_client_id_once_and_retries_after_a_failure()
    {
        var store = new CountingStore { FailFirst = true };
        // The fixed Guid fixes the boot id: it comes out as "boot-" plus the 32 hex digits without
        // dashes.
        var provider = new ClientRuntimeIdentityProvider(store, () => Guid.Parse("0123456789abcdef0123456789abcdef"));

        // The first load fails, and that failure must not be cached.
        Assert.Equal("STORE_LOCKED", (await Assert.ThrowsAsync<ClientIdentityStoreException>(() => provider.GetAsync(default))).Code);
        ClientRuntimeIdentity identity = await provider.GetAsync(default);
        // Once a load succeeds, later calls return the same instance without touching the store.
        Assert.Same(identity, await provider.GetAsync(default));
        Assert.Equal(("client-7", "boot-0123456789abcdef0123456789abcdef"), (identity.ClientId, identity.BootId));
        // Two loads: the failed one and the retry; the third call is served from the cache.
        Assert.Equal(2, store.Loads);
        // An empty Guid is refused as a boot id source.
        Assert.Throws<ArgumentException>(() => new ClientRuntimeIdentityProvider(store, () => Guid.Empty));
    }

    [Fact]
    public async Task Secrets_file_yields_the_single_webrtc_push_url_and_its_expiry()
    {
        // The "export" prefix, quotes, comment lines and unrelated keys must all be tolerated.
        string path = Write("secrets.env", "# local\nexport CLIENT_PUSH_URL=\"webrtc://push.example.com/live/s1?txSecret=abc&txTime=5F5E1000\"\nOTHER=1\n");
        SignedPushCredential credential = await new SecretsFilePushUrlSource(path).LoadAsync(default);
        Assert.Equal("webrtc://push.example.com/live/s1?txSecret=abc&txTime=5F5E1000", credential.Url.Reveal());
        // txTime is read as hexadecimal Unix seconds: 0x5F5E1000 = 1,600,000,000.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1_600_000_000), credential.ExpiresAtUtc);
    }

    [Theory]
    [InlineData("CLIENT_PUSH_URL=webrtc://h/a?txTime=5F5E1000\nTENCENT_CSS_PUSH_URL=webrtc://h/a?txTime=5F5E1000", "Multiple CLIENT_PUSH URL values were found; refusing to guess.")]
    [InlineData("CLIENT_PUSH_URL=rtmp://h/a?txTime=5F5E1000", "The configured CLIENT_PUSH URL must use webrtc://.")]
    [InlineData("CLIENT_PUSH_URL=webrtc://h/a?txTime=5F5E1000&txtime=1", "The configured CLIENT_PUSH URL has no valid unique expiry.")]
    [InlineData("UNRELATED=webrtc://h/a?txTime=5F5E1000", "No configured CLIENT_PUSH URL was found in the secrets file.")]
    [InlineData("CLIENT_PUSH_URL=not a url", "The configured CLIENT_PUSH URL is invalid.")]
    public async Task Secrets_file_refuses_anything_but_one_valid_url(string content, string message)
    {
        var source = new SecretsFilePushUrlSource(Write("secrets.env", content));
        Assert.Equal(message, (await Assert.ThrowsAsync<InvalidOperationException>(() => source.LoadAsync(default))).Message);
    }

    [Fact]
    public async Task Verified_script_is_returned_only_when_its_hash_is_approved()
    {
        string path = Write("sdk.js", "window.sdk = 1;");
        // The approved hash is given as lowercase hex of the UTF-8 bytes.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("window.sdk = 1;"))).ToLowerInvariant();
        Assert.Equal("window.sdk = 1;", await new VerifiedScriptFileSource(path, hash).LoadAsync(default));

        // A well-formed 64-digit hash that does not match the content.
        var tampered = new VerifiedScriptFileSource(path, new string('0', 64));
        Assert.Equal("The configured browser SDK hash is not approved.", (await Assert.ThrowsAsync<InvalidOperationException>(() => tampered.LoadAsync(default))).Message);
        var missing = new VerifiedScriptFileSource(Path.Combine(_directory, "none.js"), hash);
        Assert.Equal("The configured browser SDK file could not be read.", (await Assert.ThrowsAsync<InvalidOperationException>(() => missing.LoadAsync(default))).Message);
        // The 15-byte file exceeds the 4-byte limit, so it is refused even though its hash
        // matches.
        var oversized = new VerifiedScriptFileSource(path, hash, maximumBytes: 4);
        Assert.Equal("The configured browser SDK file size is invalid.", (await Assert.ThrowsAsync<InvalidOperationException>(() => oversized.LoadAsync(default))).Message);
        // A hash that is not 64 hex digits is refused at construction.
        Assert.Throws<ArgumentException>(() => new VerifiedScriptFileSource(path, "xyz"));
    }

    [Fact]
    public void Control_center_profile_obeys_the_address_policy_and_hides_its_token()
    {
        var token = new SensitiveClientToken("secret-token");
        var profile = new ControlCenterProfile(new Uri("wss://control.example.com/v3"), token);
        Assert.Equal("[CONTROL_CENTER_PROFILE]", profile.ToString());
        Assert.Equal("[REDACTED_CREDENTIAL]", token.ToString());
        // The raw value is reachable only inside the callback; "secret-token" has 12 characters.
        Assert.Equal(12, token.Use(value => value.Length));
        Assert.Throws<ArgumentException>(() => new SensitiveClientToken("two words"));

        // Plain ws is refused in the default mode, even to a loopback address.
        Assert.Throws<ArgumentException>(() => new ControlCenterProfile(new Uri("ws://127.0.0.1:9000/"), token));
        Assert.Equal(ControlCenterTransportMode.LocalManualTestLoopbackWs,
            new ControlCenterProfile(new Uri("ws://localhost:9000/"), token, ControlCenterTransportMode.LocalManualTestLoopbackWs).TransportMode);
        Assert.True(ControlCenterAddressPolicy.IsAllowed(new Uri("wss://control.example.com/"), ControlCenterTransportMode.LocalManualTestLoopbackWs));
        // Loopback mode still allows wss but never ws to a non-loopback host.
        Assert.False(ControlCenterAddressPolicy.IsAllowed(new Uri("ws://control.example.com/"), ControlCenterTransportMode.LocalManualTestLoopbackWs));
        Assert.False(ControlCenterAddressPolicy.IsAllowed(new Uri("https://control.example.com/"), ControlCenterTransportMode.TrustedWss));
        // An undefined mode value is refused rather than treated as a default.
        Assert.False(ControlCenterAddressPolicy.IsAllowed(new Uri("wss://control.example.com/"), (ControlCenterTransportMode)9));
    }

    [Fact]
    public void Sanitizers_redact_signed_urls_and_credentials()
    {
        const string url = "webrtc://push.example.com/live/s1?txSecret=abc123&txTime=5F5E1000";
        Assert.Equal("push [REDACTED_SIGNED_URL] Authorization: [REDACTED_CREDENTIAL]",
            SensitiveLogSanitizer.Sanitize($"push {url} Authorization: Bearer xyz"));
        // The "sig:" separator comes back as "sig=".
        Assert.Equal("{\"token\":\"[REDACTED_CREDENTIAL]\"} sig=[REDACTED_CREDENTIAL]", SensitiveLogSanitizer.Sanitize("{\"token\":\"t0k\"} sig:s1g"));
        Assert.Equal("[REDACTED_SIGNED_URL]", SensitiveUrl.FromAbsolute(url).ToString());
        Assert.Throws<ArgumentException>(() => SensitiveUrl.FromAbsolute("relative/path"));

        // This sanitizer keeps the scheme and host and redacts the rest of the URL.
        Assert.Equal("push webrtc://push.example.com/[REDACTED] password=[REDACTED] Bearer [REDACTED]",
            SensitiveDataSanitizer.Sanitize($"push {url} password=hunter2 Bearer xyz"));

        Assert.Equal("push webrtc://push.example.com/[REDACTED] token=[REDACTED]", DiagnosticTextSanitizer.Sanitize($"push {url} token=t0k"));
        // The user info is dropped while the port is kept.
        Assert.Equal("rtmp://cdn.example.com:1935/[REDACTED]", DiagnosticTextSanitizer.Sanitize("rtmp://user:pw@cdn.example.com:1935/app/key"));
        Assert.Equal("player pd=[REDACTED] retry", DiagnosticTextSanitizer.Sanitize("player pd=s3cr3t retry"));
    }

    /// <summary>
    /// Both sanitizers must give identical output on these shared inputs.
    /// </summary>
    [Fact]
    public void The_hand_written_sanitizer_redacts_what_its_twin_redacts()
    {
        foreach ((string input, string expected) in new[]
        {
            ("token: abc123 password = hunter2 token=t2", "token: [REDACTED] password = [REDACTED] token=[REDACTED]"),
            ("Authorization: Bearer eyJhbGciOi.abc.def; retry", "Authorization: Bearer [REDACTED]; retry"),
            ("Mic (1b3f:2008)", "Mic ([REDACTED])"),
            ("Gateway (10.0.0.7)", "Gateway[LOCAL_PATH]")
        })
        {
            Assert.Equal(expected, SensitiveDataSanitizer.Sanitize(input));
            Assert.Equal(expected, DiagnosticTextSanitizer.Sanitize(input));
        }
    }

    private string Write(string name, string content)
    {
        string path = Path.Combine(_directory, name);
        File.WriteAllText(path, content);
        return path;
    }

    private sealed class CountingStore : IStableClientIdStore
    {
        public bool FailFirst { get; set; }
        public int Loads { get; private set; }

        public Task<string> LoadOrCreateAsync(CancellationToken cancellationToken)
        {
            Loads++;
            if (FailFirst)
            {
                // Reset before throwing so only the first call fails.
                FailFirst = false;
                throw new ClientIdentityStoreException("STORE_LOCKED");
            }

            return Task.FromResult("client-7");
        }
    }
}
