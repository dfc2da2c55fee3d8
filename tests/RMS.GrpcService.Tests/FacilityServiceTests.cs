/*
 * Integration tests for the facility gRPC calls, run as a super administrator through the shared
 * fixture. Insert adds a facility named "Pool <name>", checks the success message and reads its
 * Guid id back by that name, so every test uses a different name. The tests then update, read,
 * list and delete by that id. They check the plain-text ResponseMessage, or the empty replies the
 * service gives for ids that match nothing.
 */
using Google.Protobuf.WellKnownTypes;
using Microsoft.EntityFrameworkCore;
using RMS.Utility.Models;
using RMS.Utility.Models.Enums;

namespace RMS.GrpcService.Tests;

[Collection(nameof(ServiceCollection))]
public class FacilityServiceTests(ServiceFixture fixture) {
    private readonly RpcFacility.RpcFacilityClient _client = new(fixture.Channel);
    /// <summary>
    /// A random Guid made once for the class, used as an id that matches no facility.
    /// </summary>
    private static readonly string Unknown = Guid.NewGuid().ToString();

    private async Task<(string Id, Grpc.Core.Metadata Admin)> Insert(string name) {
        var admin = await fixture.SignIn($"{name}@facility.rms.test", RoleTypes.SuperAdministrator);
        var request = new FacilityRequest { FacilityName = $"Pool {name}", FacilityDescription = "Heated", CreatedBy = Guid.NewGuid().ToString() };
        // The response message is built from the facility name.
        Assert.Equal($"Successfully added Pool {name}", (await _client.InsertFacilityAsync(request, admin)).ResponseMessage);
        var id = await fixture.Db(db => db.Facilities.Where(x => x.FacilityName == $"Pool {name}").Select(x => x.FacilityId).SingleAsync());
        return (id.ToString(), admin);
    }

    [Fact]
    public async Task InsertFacility_AddsFacilityOnceByName() {
        var (_, admin) = await Insert("insert");

        var again = new FacilityRequest { FacilityName = "Pool insert", FacilityDescription = "", CreatedBy = Guid.NewGuid().ToString() };
        // A second insert with the same name is refused whatever the description.
        Assert.Equal("Pool insert already exists", (await _client.InsertFacilityAsync(again, admin)).ResponseMessage);
    }

    [Fact]
    public async Task UpdateFacility_ChangesFacilityAndReportsUnknownId() {
        var (id, admin) = await Insert("update");
        var request = new FacilityRequest { FacilityId = id, FacilityName = "Gym update", FacilityDescription = "Weights", CreatedBy = Guid.NewGuid().ToString() };

        // "Found <name>" is the answer to a successful update.
        Assert.Equal("Found Gym update", (await _client.UpdateFacilityAsync(request, admin)).ResponseMessage);
        Assert.Equal("Weights", (await _client.GetFacilityByIdAsync(new FacilityLookupModel { FacilityId = id }, admin)).FacilityDescription);
        request.FacilityId = Unknown;
        Assert.Equal("Facility Not Found", (await _client.UpdateFacilityAsync(request, admin)).ResponseMessage);
    }

    [Fact]
    public async Task GetFacilityById_ReadsFacilityOrAnswersEmpty() {
        var (id, admin) = await Insert("get");
        var created = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        // DateCreated is set to a fixed instant straight in the database so DateAdded can be
        // compared with that instant's ToString() text.
        await fixture.Db(db => db.Facilities.Where(x => x.FacilityId == Guid.Parse(id)).ExecuteUpdateAsync(s => s.SetProperty(x => x.DateCreated, created)));

        var facility = await _client.GetFacilityByIdAsync(new FacilityLookupModel { FacilityId = id }, admin);

        Assert.Equal(("Pool get", created.ToString()), (facility.FacilityName, facility.DateAdded));
        // An unknown id returns an empty name rather than an error.
        Assert.Equal("", (await _client.GetFacilityByIdAsync(new FacilityLookupModel { FacilityId = Unknown }, admin)).FacilityName);
    }

    [Fact]
    public async Task GetAllFacilitiesByResidenceById_ListsOnlyTheResidencesFacilities() {
        var (own, admin) = await Insert("own");
        var (other, _) = await Insert("other");
        var (residence, otherResidence) = (Guid.NewGuid(), Guid.NewGuid());
        await fixture.Db(db => {
            // Each residence links to a single facility through its Facilities collection, so only
            // the "own" facility belongs to the residence being asked about.
            db.Residences.Add(new Residence { ResidenceId = residence, Name = "Pools own", Facilities = [new() { FacilityId = own }] });
            db.Residences.Add(new Residence { ResidenceId = otherResidence, Name = "Pools other", Facilities = [new() { FacilityId = other }] });
            return db.SaveChangesAsync();
        });

        var list = await _client.GetAllFacilitiesByResidenceByIdAsync(new ResidenceFacilityLookupModel { ResidenceId = residence.ToString() }, admin);

        var item = Assert.Single(list.FacilitiesList_);
        // This list returns the id in upper case, while Guid.ToString gives lower case, hence the
        // ToUpper.
        Assert.Equal((own.ToUpper(), "Pool own"), (item.FacilityId, item.FacilityName));
    }

    [Fact]
    public async Task GetAllFacilities_ListsFacilities() {
        var (id, admin) = await Insert("all");

        // Here the id is matched in lower case, as Guid.ToString wrote it.
        Assert.Contains((await _client.GetAllFacilitiesAsync(new Empty(), admin)).FacilitiesList_, x => x.FacilityId == id);
    }

    [Fact]
    public async Task DeleteFacility_RemovesFacilityAndReportsUnknownId() {
        var (id, admin) = await Insert("delete");

        Assert.Equal("Successfully removed", (await _client.DeleteFacilityAsync(new FacilityLookupModel { FacilityId = id }, admin)).ResponseMessage);
        // Deleting the same id again answers "Not found".
        Assert.Equal("Not found", (await _client.DeleteFacilityAsync(new FacilityLookupModel { FacilityId = id }, admin)).ResponseMessage);
    }
}
