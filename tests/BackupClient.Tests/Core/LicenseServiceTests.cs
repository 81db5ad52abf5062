/*
 * Tests LicenseService against a fake IBackupApiClient built with DispatchProxy. Each call
 * dequeues the next queued handler and passes it the call's first argument. The handler's answer
 * is wrapped in a completed or faulted Task of the method's result type. The order of the queue
 * therefore scripts the server's answers, and Calls records which API methods the service invoked,
 * in order. A call made with nothing queued throws InvalidOperationException from Dequeue.
 */
using System.Reflection;
using BackupClient.Core.Services;
using Shared.Contracts.DTOs;
using Shared.Contracts.Interfaces;
using Shared.Contracts.Models;
using Xunit;

namespace BackupClient.Tests.Core;

public class LicenseServiceTests
{
    /// <summary>IBackupApiClient whose licence calls answer from the queued handlers; any other call fails the test.</summary>
    public class FakeApi : DispatchProxy
    {
        public Queue<Func<object?, object?>> Answers = new();
        public List<string> Calls = new();

        public static (IBackupApiClient Api, FakeApi Fake) Create()
        {
            var api = DispatchProxy.Create<IBackupApiClient, FakeApi>();
            // DispatchProxy.Create returns an instance of a generated subclass of FakeApi, so this
            // cast reaches the fake's queue and call list.
            return (api, (FakeApi)(object)api);
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            Calls.Add(method!.Name);
            // Only the first argument is handed to the handler, and the return type is taken to be
            // Task<T> for a single T.
            var answer = Answers.Dequeue()(args![0]);
            // An Exception answer becomes a faulted Task<T> through the one-type-parameter
            // FromException overload; any other answer becomes a completed Task<T> through
            // FromResult.
            if (answer is Exception ex)
                return typeof(Task).GetMethod(nameof(Task.FromException), 1, new[] { typeof(Exception) })!
                    .MakeGenericMethod(method.ReturnType.GetGenericArguments()[0]).Invoke(null, new object[] { ex });
            return typeof(Task).GetMethod(nameof(Task.FromResult))!
                .MakeGenericMethod(method.ReturnType.GetGenericArguments()[0]).Invoke(null, new[] { answer });
        }
    }

    private static LicenseInfo Active() => new() { LicenseKey = "KEY-1", Status = LicenseStatus.Active, ExpiryDate = DateTime.UtcNow.AddDays(30) };

    [Fact]
    public async Task Refusal_by_the_server_is_returned_and_ends_a_previously_accepted_licence()
    {
        var (api, fake) = FakeApi.Create();
        // The first answer accepts the key and the second revokes it, so the later refusal must
        // override the acceptance the service already holds.
        fake.Answers.Enqueue(_ => new LicenseValidationResponse { IsValid = true, License = Active() });
        fake.Answers.Enqueue(_ => new LicenseValidationResponse { IsValid = false, ErrorCode = "LICENSE_REVOKED", ErrorMessage = "Lisans iptal edildi." });
        var service = new LicenseService(api, "client-1");

        Assert.True((await service.ValidateLicenseAsync("KEY-1", forceOnline: true)).IsValid);
        Assert.True(service.IsLicenseValid());

        var refused = await service.ValidateLicenseAsync("KEY-1", forceOnline: true);

        Assert.False(refused.IsValid);
        Assert.Equal("LICENSE_REVOKED", refused.ErrorCode);
        Assert.False(service.IsLicenseValid());
        Assert.Equal(LicenseStatus.Invalid, (await service.GetCurrentLicenseAsync())!.Status);
    }

    [Fact]
    public async Task Unreachable_server_is_no_acceptance_and_can_be_rethrown()
    {
        var (api, fake) = FakeApi.Create();
        // Two answers are queued, one for each ValidateLicenseAsync call below.
        fake.Answers.Enqueue(_ => new HttpRequestException("bağlantı reddedildi"));
        fake.Answers.Enqueue(_ => new HttpRequestException("bağlantı reddedildi"));
        var service = new LicenseService(api, "client-1");

        var response = await service.ValidateLicenseAsync("KEY-1");

        Assert.False(response.IsValid);
        Assert.Equal("LICENSE_SERVER_UNREACHABLE", response.ErrorCode);
        Assert.False(service.IsLicenseValid());
        await Assert.ThrowsAsync<HttpRequestException>(() => service.ValidateLicenseAsync("KEY-1", throwOnNetworkOrInfrastructure: true));
    }

    [Fact]
    public async Task Machine_not_bound_is_activated_then_validated_unless_rebind_is_skipped()
    {
        var (api, fake) = FakeApi.Create();
        // The scripted sequence: the key is not registered for this client, the service activates
        // it (the handler succeeds only if ClientId is "client-1"), and then it validates again.
        fake.Answers.Enqueue(_ => new LicenseValidationResponse { IsValid = false, ErrorCode = "CLIENT_NOT_REGISTERED_FOR_LICENSE" });
        fake.Answers.Enqueue(req => new LicenseActivationResponse { IsSuccess = ((LicenseActivationRequest)req!).ClientId == "client-1", License = Active() });
        fake.Answers.Enqueue(_ => new LicenseValidationResponse { IsValid = true, License = Active() });
        var service = new LicenseService(api, "client-1");

        Assert.True((await service.ValidateLicenseAsync("KEY-1")).IsValid);
        Assert.Equal(new[] { "ValidateLicenseAsync", "ActivateLicenseAsync", "ValidateLicenseAsync" }, fake.Calls);

        // With skipLocalMachineRebind the refusal is returned as it is: the call count grows by
        // one, to 4, and no activation follows.
        fake.Answers.Enqueue(_ => new LicenseValidationResponse { IsValid = false, ErrorCode = "CLIENT_NOT_REGISTERED_FOR_LICENSE" });
        Assert.False((await service.ValidateLicenseAsync("KEY-1", skipLocalMachineRebind: true)).IsValid);
        Assert.Equal(4, fake.Calls.Count);
    }

    [Fact]
    public async Task Offline_payload_for_another_key_is_refused()
    {
        var (api, _) = FakeApi.Create();
        var service = new LicenseService(api, "client-1");
        var payload = new OfflineActivationPayload { LicenseKeyHash = new string('0', 64), ExpiresAtUtc = DateTime.UtcNow.AddYears(1) };

        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ApplyOfflineActivationPayloadAsync(payload, "KEY-1", "client-1"));
        // The refused payload must leave the service without a valid licence.
        Assert.False(service.IsLicenseValid());
    }
}
