/*
 * Drives LicenseService through the shared FakeApi, whose queued answers are used one per server
 * call and whose Calls list shows how many calls were made. The tests cover three things: offline
 * validation that relies on the stored NextValidationDate, activation that counts only when the
 * returned licence is active and unexpired, and a managed mode in which an
 * IExternalLicenseAuthority answers every validation.
 */
using BackupClient.Core.Services;
using Shared.Contracts.Interfaces;
using Shared.Contracts.Models;
using Xunit;
using FakeApi = BackupClient.Tests.Core.LicenseServiceTests.FakeApi;

namespace BackupClient.Tests.Dashboard;

/// <summary>
/// The licence rules the Control Center's start rests on: offline sign-in, the registration window
/// and a Nexus-managed licence.
/// </summary>
public class LicenseFlowTests
{
    /// <summary>
    /// Builds an Active licence that expires in 30 days by default; a negative day count gives one
    /// that has already expired.
    /// </summary>
    private static LicenseInfo Licence(LicenseStatus status = LicenseStatus.Active, int expiresInDays = 30) =>
        new() { LicenseKey = "KEY-1", Status = status, ExpiryDate = DateTime.UtcNow.AddDays(expiresInDays) };

    [Fact]
    public async Task Offline_sign_in_answers_from_the_accepted_licence_only_until_its_next_validation_date()
    {
        var (api, fake) = FakeApi.Create();
        fake.Answers.Enqueue(_ => new LicenseValidationResponse { IsValid = true, License = Licence(), NextValidationDate = DateTime.UtcNow.AddDays(1) });
        var service = new LicenseService(api, "client-1");
        await service.ValidateLicenseAsync("KEY-1", forceOnline: true);

        // With the next validation date a day ahead, the preferLocal call must answer from the
        // stored result, so the fake still shows only the first call.
        var offline = await service.ValidateLicenseAsync(preferLocal: true);

        Assert.True(offline.IsValid);
        Assert.Single(fake.Calls);

        var (staleApi, staleFake) = FakeApi.Create();
        // This accepted answer was due for revalidation a minute ago. The local copy therefore no
        // longer counts, and the next preferLocal call goes to the server, which fails.
        staleFake.Answers.Enqueue(_ => new LicenseValidationResponse { IsValid = true, License = Licence(), NextValidationDate = DateTime.UtcNow.AddMinutes(-1) });
        staleFake.Answers.Enqueue(_ => new HttpRequestException("bağlantı reddedildi"));
        var stale = new LicenseService(staleApi, "client-1");
        await stale.ValidateLicenseAsync("KEY-1", forceOnline: true);

        Assert.False(stale.IsLicenseValid());
        Assert.False((await stale.ValidateLicenseAsync(preferLocal: true)).IsValid);
        // Two calls were made: the forced online validation and the revalidation attempt that hit
        // the connection error.
        Assert.Equal(2, staleFake.Calls.Count);
    }

    [Fact]
    public async Task Registration_counts_only_an_accepted_licence_that_is_active()
    {
        var (api, fake) = FakeApi.Create();
        fake.Answers.Enqueue(_ => new LicenseActivationResponse { IsSuccess = false, ErrorCode = "LICENSE_NOT_FOUND" });
        // This activation reports success, but the licence expired yesterday, so IsLicenseValid
        // must stay false.
        fake.Answers.Enqueue(_ => new LicenseActivationResponse { IsSuccess = true, License = Licence(expiresInDays: -1) });
        fake.Answers.Enqueue(_ => new LicenseActivationResponse { IsSuccess = true, License = Licence() });
        var service = new LicenseService(api, "client-1");

        Assert.False((await service.ActivateLicenseAsync("KEY-1", "client-1")).IsSuccess);
        Assert.False(service.IsLicenseValid());

        Assert.True((await service.ActivateLicenseAsync("KEY-1", "client-1")).IsSuccess);
        Assert.False(service.IsLicenseValid());

        await service.ActivateLicenseAsync("KEY-1", "client-1");
        Assert.True(service.IsLicenseValid());
    }

    /// <summary>
    /// Returns the queued answers in order and ignores the online flag. Dequeue throws on an empty
    /// queue, so a third validation call would fail the test.
    /// </summary>
    private sealed class Authority : IExternalLicenseAuthority
    {
        public Queue<LicenseValidationResponse> Answers { get; } = new();
        public bool IsManaged => true;

        public Task<LicenseValidationResponse> ValidateAsync(bool online, CancellationToken ct = default) =>
            Task.FromResult(Answers.Dequeue());
    }

    [Fact]
    public async Task Nexus_managed_licence_is_what_the_authority_answers_and_never_the_server()
    {
        var (api, fake) = FakeApi.Create();
        var authority = new Authority();
        authority.Answers.Enqueue(new LicenseValidationResponse { IsValid = true, License = Licence() });
        authority.Answers.Enqueue(new LicenseValidationResponse { IsValid = false, ErrorCode = "LICENSE_SUSPENDED" });
        var service = new LicenseService(api, "client-1", authority);

        Assert.True(service.IsNexusManaged);
        // Before any validation the service holds no licence, so managed mode still starts out
        // invalid.
        Assert.False(service.IsLicenseValid());

        Assert.True((await service.ValidateLicenseAsync("KEY-1", forceOnline: true)).IsValid);
        Assert.True(service.IsLicenseValid());

        Assert.False((await service.ValidateLicenseAsync(silent: true)).IsValid);
        Assert.False(service.IsLicenseValid());
        // The server fake saw no calls, so both validations were answered by the authority alone.
        Assert.Empty(fake.Calls);
    }
}
