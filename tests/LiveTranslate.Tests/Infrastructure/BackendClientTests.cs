/*
 * Tests the account-facing HTTP clients against FakeHttp handlers that route by request path. It
 * covers Firebase sign-in, token refresh and the remembered credential in a MemorySecretStore. It
 * also covers the backend client's account, session, credential and history calls, and recording
 * uploads to a storage upload session. Each fake records its requests, so the tests check both the
 * parsed results and the URLs, headers and bodies sent, often by their position in the request
 * list.
 */
using System.Net;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using static LiveTranslate.Tests.Infrastructure.Infra;

namespace LiveTranslate.Tests.Infrastructure;

public sealed class BackendClientTests
{
    /// <summary>
    /// The password endpoint returns id-0 and r-0, valid for 3600 s. Any other request counts as a
    /// refresh and gets id-N and r-N, with N counting up from 1 and a 60 s lifetime, unless
    /// refreshFailure is given, in which case that response is returned instead.
    /// </summary>
    static FakeHttp SignInService(HttpResponseMessage? refreshFailure = null)
    {
        var refreshes = 0;
        return new FakeHttp((request, _) => request.RequestUri!.AbsolutePath.EndsWith("accounts:signInWithPassword")
            ? Json(new { localId = "u1", idToken = "id-0", refreshToken = "r-0", expiresIn = "3600" })
            : refreshFailure ?? Json(new Dictionary<string, string>
            {
                ["user_id"] = "u1", ["id_token"] = $"id-{++refreshes}", ["refresh_token"] = $"r-{refreshes}", ["expires_in"] = "60"
            }));
    }

    [Fact]
    public async Task Sign_in_is_remembered_restored_through_a_token_refresh_and_forgotten_on_sign_out()
    {
        var store = new MemorySecretStore();
        var http = SignInService();
        // The username is trimmed and lower-cased, and the request carries an email address built
        // from it.
        var session = await new FirebaseAuthenticationService(http.Client(), Options, store).SignInAsync("  Alice ", "pw", remember: true);
        Assert.Equal(("u1", "id-0", "alice"), (session.UserId, session.IdToken, session.Username));
        Assert.Contains("alice@users.internal", http.Requests[0].Body);
        // With remember set to true, the store keeps refresh token r-0.
        Assert.Contains("r-0", store.Value);

        // A new service sharing the store restores the session by refreshing r-0, then stores the
        // new r-1.
        var auth = new FirebaseAuthenticationService(http.Client(), Options, store);
        Assert.Equal("id-1", (await auth.TryRestoreAsync())!.IdToken);
        Assert.Contains("refresh_token=r-0", http.Requests[1].Body);
        Assert.Contains("r-1", store.Value);
        // The refreshed token expires within the two-minute margin, so the next read refreshes again.
        Assert.Equal("id-2", (await auth.GetValidSessionAsync())!.IdToken);

        // Logout empties the store, and no valid session is available afterwards.
        await auth.LogoutAsync();
        Assert.Null(store.Value);
        Assert.Null(await auth.GetValidSessionAsync());
    }

    /// <summary>
    /// Known sign-in error messages map to specific codes, and any other message becomes
    /// AUTH_NETWORK; a failed sign-in leaves the stored value untouched.
    /// </summary>
    [Theory]
    [InlineData("INVALID_LOGIN_CREDENTIALS", "AUTH_INVALID")]
    [InlineData("USER_DISABLED", "ACCOUNT_DISABLED")]
    [InlineData("TOO_MANY_ATTEMPTS_TRY_LATER", "AUTH_RATE_LIMITED")]
    [InlineData("SOMETHING_ELSE", "AUTH_NETWORK")]
    public async Task Sign_in_failures_map_to_their_codes_and_keep_the_stored_credential(string error, string code)
    {
        var store = new MemorySecretStore { Value = "kept" };
        var http = new FakeHttp((_, _) => Json(new { error = new { message = error } }, HttpStatusCode.BadRequest));
        var failure = await Assert.ThrowsAsync<AuthenticationException>(() =>
            new FirebaseAuthenticationService(http.Client(), Options, store).SignInAsync("alice", "pw", false));
        Assert.Equal((code, "kept"), (failure.Code, store.Value));
    }

    [Fact]
    public async Task A_rejected_refresh_or_an_unremembered_sign_in_clears_the_stored_credential()
    {
        var store = new MemorySecretStore { Value = """{"Username":"alice","RefreshToken":"old"}""" };
        // Every refresh gets a 400 error, while the password endpoint still succeeds for the
        // second half of the test.
        var http = SignInService(Json(new { error = "TOKEN_EXPIRED" }, HttpStatusCode.BadRequest));
        // A rejected refresh yields no session and clears the stored credential.
        Assert.Null(await new FirebaseAuthenticationService(http.Client(), Options, store).TryRestoreAsync());
        Assert.Null(store.Value);

        store.Value = "earlier";
        // Signing in without remember removes a previously stored value.
        await new FirebaseAuthenticationService(http.Client(), Options, store).SignInAsync("alice", "pw", remember: false);
        Assert.Null(store.Value);
    }

    /// <summary>
    /// The /base prefix is removed before routing, so a client whose base URL lacks it falls
    /// through to NOT_FOUND. Translation paths containing test get the t-1 test session and all
    /// others the p-1 paid one; paths ending in end report the session as ended.
    /// </summary>
    static FakeHttp Backend(object? history = null) => new((request, _) =>
    {
        var path = request.RequestUri!.AbsolutePath.Replace("/base", "");
        var session = new TranslationAuthorizationSession(path.Contains("test") ? "t-1" : "p-1", path.Contains("test") ? "test" : "paid",
            DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch.AddHours(1), null, path.EndsWith("end") ? "ended" : "active");
        // Specific paths are matched before the /api/translation/ catch-all, so the credential
        // refresh and history requests get their own bodies.
        return path switch
        {
            "/api/account/status" => Json(new { status = "Active", username = "alice" }),
            "/api/entitlement" => Json(new { planName = "Pro", status = "active", outputLanguageCount = 40, maxConcurrentSessions = 3, remainingSeconds = 90, paidSessionActive = true }),
            "/api/account/session/start" => Json(new AccountSession("acc-1", DateTimeOffset.UnixEpoch, 1, "dev", "code")),
            "/api/account/session/end" => new HttpResponseMessage(HttpStatusCode.NoContent),
            "/api/translation/session/credentials/refresh" => Json(new ProviderCredentialRefresh("p-1", "openai",
                new Dictionary<string, string> { ["text:en"] = "key" }, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch)),
            "/api/translation/session/history" => Json(history!),
            _ when path.StartsWith("/api/translation/") => Json(session),
            _ => Json(new { code = "NOT_FOUND", message = "missing" }, HttpStatusCode.NotFound)
        };
    });

    [Fact]
    public async Task Backend_client_bootstraps_the_account_runs_sessions_refreshes_credentials_and_reads_history()
    {
        // The history mixes a number into targetLanguages and sends an empty nextCursor.
        var http = Backend(new { sessions = new[] { new { sessionId = "s1", targetLanguages = new object[] { "en", 5, "vi" } } }, nextCursor = "" });
        var client = new LiveTranslateBackendClient(http.Client(), Options);

        var account = await client.LoadAsync("tok");
        // The server's outputLanguageCount of 40 comes back as 16, and maxConcurrentSessions fills
        // MaxConcurrentLoginSessions.
        Assert.Equal(("alice", "Active", 16, 3, 90L, true), (account.DisplayName, account.Status, account.Entitlement.OutputLanguageCount,
            account.Entitlement.MaxConcurrentLoginSessions, account.Entitlement.RemainingSeconds, account.Entitlement.PaidSessionActive));
        Assert.Equal("acc-1", (await client.StartAsync("tok", new AccountSessionRequest("dev", "inst", "1.0", "pc", "os", "x64"))).SessionId);
        await client.EndAsync("tok", "acc-1", "closed");
        var request = new TranslationAuthorizationRequest("dev", "vi", ["en"], 1, "acc-1");
        Assert.Equal("p-1", (await client.StartPaidAsync("tok", request)).SessionId);
        Assert.Equal("t-1", (await client.StartTestAsync("tok", request)).SessionId);
        Assert.Equal("key", (await client.RefreshProviderCredentialsAsync("tok", "p-1")).ProviderCredentials["text:en"]);
        Assert.Equal("ended", (await client.EndPaidAsync("tok", "p-1", "done")).Status);
        Assert.Equal("ended", (await client.EndTestAsync("tok", "t-1", "done")).Status);
        var page = await client.GetHistoryPageAsync("tok", limit: 500);

        Assert.Equal(["s1"], page.Sessions.Select(item => item.SessionId));
        // The non-string 5 is dropped, and the empty cursor becomes null.
        Assert.Equal(["en", "vi"], page.Sessions[0].TargetLanguages);
        Assert.Null(page.NextCursor);
        // The requested limit of 500 is sent as 100.
        Assert.Equal("?limit=100", http.Requests[^1].Request.RequestUri!.Query);
        Assert.All(http.Requests, item => Assert.Equal("Bearer tok", item.Request.Headers.Authorization!.ToString()));
        // LoadAsync makes two requests, for status and entitlement, and StartAsync makes one, so
        // index 3 is the EndAsync call that carries the reason.
        Assert.Contains("\"reason\":\"closed\"", http.Requests[3].Body);
        // Requests 4 to 8 are the translation session calls, in the order they were made.
        Assert.Equal(["/api/translation/session/start", "/api/translation/test/start", "/api/translation/session/credentials/refresh",
            "/api/translation/session/end", "/api/translation/test/end"], http.Paths()[4..9].Select(path => path.Replace("/base", "")));
    }

    [Theory]
    [InlineData(null, 10, "s10")]
    [InlineData("s20", 5, null)]
    [InlineData("gone", 0, null)]
    public async Task History_without_server_paging_is_paged_locally_and_an_unknown_cursor_is_refused(string? after, int count, string? next)
    {
        // The server returns all 25 sessions with no cursor, so the client pages them itself, 10
        // per page by default. With no cursor the page is s1 to s10, with s10 as the next cursor;
        // after s20 only 5 remain and there is no next cursor; an id not in the list is refused.
        var sessions = Enumerable.Range(1, 25).Select(index => new { sessionId = $"s{index}" }).ToArray();
        var client = new LiveTranslateBackendClient(Backend(new { sessions }).Client(), Options);
        if (after == "gone")
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetHistoryPageAsync("tok", after));
            return;
        }
        var page = await client.GetHistoryPageAsync("tok", after);
        Assert.Equal((count, next), (page.Sessions.Count, page.NextCursor));
    }

    [Fact]
    public async Task Backend_errors_carry_the_server_code_and_a_disabled_account_is_refused()
    {
        // Under the /other base path no route matches, so the fake answers 404 with NOT_FOUND, and
        // the client passes that code on in the exception.
        var client = new LiveTranslateBackendClient(Backend().Client(), Options with { BackendUrl = "http://127.0.0.1:9/other" });
        Assert.Equal("NOT_FOUND", (await Assert.ThrowsAsync<AuthenticationException>(() => client.GetHistoryAsync("tok"))).Code);
        // Every request gets status disabled, and LoadAsync refuses the account with
        // ACCOUNT_DISABLED.
        var disabled = new FakeHttp((request, _) => Json(new { status = "disabled" }));
        Assert.Equal("ACCOUNT_DISABLED", (await Assert.ThrowsAsync<AuthenticationException>(() =>
            new LiveTranslateBackendClient(disabled.Client(), Options).LoadAsync("tok"))).Code);
    }

    [Fact]
    public async Task Recording_upload_sends_the_file_to_the_storage_session_and_lists_cloud_archives()
    {
        using var folder = new TempFolder();
        var file = Path.Combine(folder.Path, "track.wav");
        await File.WriteAllBytesAsync(file, Enumerable.Range(0, 10).Select(value => (byte)value).ToArray());
        var archive = Guid.NewGuid();
        const string session = "https://storage.googleapis.com/upload/storage/v1/b/bucket/o?upload_id=1";
        // Requests ending in upload/init get a ticket holding the storage session URI; any other
        // backend request gets a listing page with one archive.
        var backend = new FakeHttp((request, _) => request.RequestUri!.AbsolutePath.EndsWith("upload/init")
            ? Json(new RecordingUploadTicket(false, session, "recordings/track.wav"))
            : Json(new CloudArchivePage([new CloudArchive(archive, DateTimeOffset.UnixEpoch)], null)));
        var storage = new FakeHttp((_, _) => new HttpResponseMessage(HttpStatusCode.Created));
        var client = new RecordingUploadClient(backend.Client(), storage.Client(), Options);

        // The size of 10 matches the file, so the upload goes out as one Content-Range covering
        // bytes 0 to 9.
        var ticket = await client.StartAsync("tok", archive, "part/track.wav", 10, new string('a', 64), CancellationToken.None);
        long reported = 0;
        await client.UploadAsync(ticket.SessionUri, file, 10, new SyncProgress(value => reported = value), CancellationToken.None);
        // The page token is URL-escaped: the space becomes %20 and the & becomes %26.
        var page = await client.ListCloudArchivesAsync("tok", "a b&c", CancellationToken.None);

        Assert.Contains("\"relativePath\":\"part/track.wav\"", backend.Requests[0].Body);
        Assert.Equal("bytes 0-9/10", storage.Requests.Single().Request.Content!.Headers.ContentRange!.ToString());
        Assert.Equal(10, reported);
        Assert.Equal("?pageToken=a%20b%26c", backend.Requests[1].Request.RequestUri!.Query);
        Assert.Equal(archive, page.Archives.Single().ArchiveId);
    }

    /// <summary>
    /// Each session URI breaks exactly one requirement: the https scheme, the storage host, or a
    /// path under the upload endpoint.
    /// </summary>
    [Theory]
    [InlineData("http://storage.googleapis.com/upload/storage/v1/b/bucket/o")]
    [InlineData("https://127.0.0.1/upload/storage/v1/b/bucket/o")]
    [InlineData("https://storage.googleapis.com/other/path")]
    public async Task Upload_sessions_outside_the_storage_upload_endpoint_are_refused(string session)
    {
        var backend = new FakeHttp((_, _) => Json(new RecordingUploadTicket(false, session, "object")));
        var client = new RecordingUploadClient(backend.Client(), new HttpClient(), Options);
        await Assert.ThrowsAsync<InvalidDataException>(() => client.StartAsync("tok", Guid.NewGuid(), "a.wav", 1, "x", CancellationToken.None));
        // The session URI is refused before the file is read, so the path may name a file that
        // does not exist.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.UploadAsync(session, "unused", 1, null, CancellationToken.None));
    }

    /// <summary>
    /// Reports synchronously, unlike Progress&lt;T&gt;, which may post to a synchronization
    /// context, so the value is already set when the assertion runs.
    /// </summary>
    sealed class SyncProgress(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
