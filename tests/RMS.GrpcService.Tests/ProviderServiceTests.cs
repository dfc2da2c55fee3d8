/*
 * Tests the service-provider gRPC service. Insert adds a residence, signs in a super
 * administrator, stores a provider through ServiceFixture.Paid and then reads its id back by name.
 * Each test therefore uses a distinct provider name, while the residences may share one name.
 * Calls made outside Paid are expected to be refused for payment, which the unpaid test checks;
 * the others check duplicate, unknown and not-found answers.
 */
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using RMS.Utility.Models;
using RMS.Utility.Models.Enums;

namespace RMS.GrpcService.Tests;

[Collection(nameof(ServiceCollection))]
public class ProviderServiceTests(ServiceFixture fixture) {
    private readonly RpcSerProvider.RpcSerProviderClient _client = new(fixture.Channel);

    /// <summary>
    /// The email is derived from name, and the second contact number differs from the first so
    /// tests can see that it is stored and returned.
    /// </summary>
    private static SerProviderRequest Request(int resId, string name) =>
        new() { ResId = resId, Name = name, Email = $"{name}@rms.test", Specialty = "Plumbing", Notes = "24h", ContactNumber = "0100", ContactNumber2 = "0200" };

    private async Task<(int ResId, int Id, Metadata Admin)> Insert(string name) {
        var resId = (await fixture.AddResidence("Providers")).Id;
        var admin = await fixture.SignIn($"admin.{name}@provider.rms.test", RoleTypes.SuperAdministrator);
        await ServiceFixture.Paid(() => _client.InsertSerProviderAsync(Request(resId, name), admin).ResponseAsync);
        // SingleAsync relies on the provider name being used by no other test.
        return (resId, await fixture.Db(db => db.SerProviders.Where(x => x.Name == name).Select(x => x.Id).SingleAsync()), admin);
    }

    [Fact]
    public async Task InsertSerProvider_RefusedWhileUnpaid() {
        var resId = (await fixture.AddResidence("Providers")).Id;
        var admin = await fixture.SignIn("unpaid@provider.rms.test", RoleTypes.SuperAdministrator);

        var error = await Assert.ThrowsAsync<RpcException>(() => _client.InsertSerProviderAsync(Request(resId, "unpaid"), admin).ResponseAsync);

        Assert.Equal(GlobalStaticConstants.ADMIN_OUT_OF_MONEY, error.Status.Detail);
        // The refused call must leave no provider row behind.
        Assert.False(await fixture.Db(db => db.SerProviders.AnyAsync(x => x.Name == "unpaid")));
    }

    [Fact]
    public async Task InsertSerProvider_StoresItAndRefusesKnownNameAndUnknownResidence() {
        var (resId, _, admin) = await Insert("insert");

        // Even with payment in place, a second provider with the same name is refused as already
        // existing.
        var known = await Assert.ThrowsAsync<RpcException>(() => ServiceFixture.Paid(() => _client.InsertSerProviderAsync(Request(resId, "insert"), admin).ResponseAsync));
        // This call is made outside Paid yet fails for the unknown residence, so the test expects
        // the residence to be checked before payment.
        var unknown = await Assert.ThrowsAsync<RpcException>(() => _client.InsertSerProviderAsync(Request(-1, "other"), admin).ResponseAsync);

        Assert.Equal(StatusCode.AlreadyExists, known.StatusCode);
        Assert.Equal(GlobalStaticConstants.RESIDENCE_NOT_FOUND, unknown.Status.Detail);
    }

    [Fact]
    public async Task UpdateSerProvider_ChangesItOrReportsNotFound() {
        var (resId, id, admin) = await Insert("update");
        var request = Request(resId, "updated");
        request.Id = id;

        // The update goes through Paid, as the insert does.
        Assert.True((await ServiceFixture.Paid(() => _client.UpdateSerProviderAsync(request, admin).ResponseAsync)).IsSuccess);

        Assert.Equal("updated", await fixture.Db(db => db.SerProviders.Where(x => x.Id == id).Select(x => x.Name).SingleAsync()));
        request.Id = -1;
        // An id of -1 matches no provider.
        var error = await Assert.ThrowsAsync<RpcException>(() => ServiceFixture.Paid(() => _client.UpdateSerProviderAsync(request, admin).ResponseAsync));
        Assert.Equal(GlobalStaticConstants.SER_PROVIDER_NOT_FOUND, error.Status.Detail);
    }

    [Fact]
    public async Task GetSerProviderById_ReturnsIt() {
        var (_, id, admin) = await Insert("byid");

        var provider = await _client.GetSerProviderByIdAsync(new SerProviderLookupModel { Id = id }, admin);

        Assert.Equal(("byid", "0200"), (provider.Name, provider.ContactNumber2));
    }

    [Fact]
    public async Task GetAllSerProviders_ListsTheResidencesProviders() {
        var (resId, id, _) = await Insert("all");

        // A technician signs in just for the listing call, so the call is expected to succeed for
        // that role.
        var items = (await _client.GetAllSerProvidersAsync(new ResSerProviderLookupModel { ResId = resId }, await fixture.SignIn("tech@provider.rms.test", RoleTypes.Technician))).Items;

        // The residence is new, so its list holds exactly this provider.
        Assert.Equal((id, "0200"), (Assert.Single(items).Id, items[0].ContactNumber2));
    }

    [Fact]
    public async Task DeleteSerProvider_RemovesItOrReportsNotFound() {
        var (_, id, admin) = await Insert("delete");

        Assert.True((await _client.DeleteSerProviderAsync(new SerProviderLookupModel { Id = id }, admin)).IsSuccess);

        // The second delete finds nothing and fails with NotFound.
        var error = await Assert.ThrowsAsync<RpcException>(() => _client.DeleteSerProviderAsync(new SerProviderLookupModel { Id = id }, admin).ResponseAsync);
        Assert.Equal(StatusCode.NotFound, error.StatusCode);
    }
}
