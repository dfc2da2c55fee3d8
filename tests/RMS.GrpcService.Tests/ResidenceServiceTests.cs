/*
 * Tests the residence gRPC service end to end. Request first stores a building and a facility so
 * their generated ids can go into a full residence request. That request has documents and a
 * management with its own documents. Insert sends it through ServiceFixture.Paid as a super
 * administrator and reads the new residence's id back by name. The tests read residences back
 * through the service to check what was stored and which refusals come first, and use Parkings to
 * set up units and parking numbers for the three parking lists.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using RMS.Utility.Models;
using RMS.Utility.Models.Enums;

namespace RMS.GrpcService.Tests;

[Collection(nameof(ServiceCollection))]
public class ResidenceServiceTests(ServiceFixture fixture) {
    private readonly RpcResidence.RpcResidenceClient _client = new(fixture.Channel);

    // A residence request naming a new building and facility, with its management and their documents.
    private async Task<ResidenceRequest> Request(string name) {
        // The building and facility are saved first because the request refers to them only by
        // their database ids.
        var (building, facility) = await fixture.Db(async db => {
            var b = db.Buildings.Add(new Building { Name = $"Block {name}" }).Entity;
            var f = db.Facilities.Add(new Facility { FacilityId = Guid.NewGuid(), FacilityName = $"Court {name}" }).Entity;
            await db.SaveChangesAsync();
            return (b.Id, f.Id);
        });
        // Every name in the request is derived from name, so each test's rows can be told apart in
        // the shared database.
        return new() {
            Name = name, City = "Cairo", Email = $"{name}@rms.test", AdmDeliveryPermission = true,
            Buildings = { new ResBuilding { BuildingId = building } },
            Facilities = { new ResFacility { FacilityId = facility } },
            Documents = { new ResidenceDocModel { Name = "Deed", FileId = $"deed-{name}" } },
            Management = new ManagementRequest {
                Name = $"Managers of {name}", TaxNumber = "T-1",
                SystemStartDate = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToTimestamp(),
                SystemEndDate = new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToTimestamp(),
                Documents = { new ManagementDocModel { Name = "Licence", FileId = $"licence-{name}" } }
            }
        };
    }

    private async Task<(int Id, Metadata Admin)> Insert(string name) {
        var admin = await fixture.SignIn($"admin@{name}.residence.rms.test", RoleTypes.SuperAdministrator);
        var request = await Request(name);
        await ServiceFixture.Paid(() => _client.InsertResidenceAsync(request, admin).ResponseAsync);
        // SingleAsync relies on the residence name being unique among the tests.
        return (await fixture.Db(db => db.Residences.Where(x => x.Name == name).Select(x => x.Id).SingleAsync()), admin);
    }

    /// <summary>
    /// Runs a call that must fail and returns only its status code.
    /// </summary>
    private static async Task<StatusCode> Error(Func<Task> call) => (await Assert.ThrowsAsync<RpcException>(call)).StatusCode;

    [Fact]
    public async Task InsertResidence_StoresTheResidenceThatGetResidenceByIdReturnsWhole() {
        var (id, admin) = await Insert("whole");

        var residence = await _client.GetResidenceByIdAsync(new ResidenceLookupModel { Id = id }, admin);

        Assert.Equal((id, "whole", "Cairo", true), (residence.Id, residence.Name, residence.City, residence.AdmDeliveryPermission));
        Assert.Equal(["Block whole"], residence.Buildings.Select(x => x.Building.Name));
        Assert.Equal(["Court whole"], residence.Facilities.Select(x => x.Facility.Name));
        // Each stored document points back at the new residence through ResId.
        Assert.Equal([("Deed", "deed-whole", id)], residence.Documents.Select(x => (x.Name, x.FileId, x.ResId)));
        // The management's dates come back as timestamps, and only the year of the start date is
        // checked.
        Assert.Equal(("Managers of whole", 2026), (residence.Management.Name, residence.Management.SystemStartDate.ToDateTime().Year));
        Assert.Equal(["licence-whole"], residence.Management.Documents.Select(x => x.FileId));
    }

    [Fact]
    public async Task InsertResidence_RefusesATakenNameAndAnUnpaidPlan() {
        var (_, admin) = await Insert("taken");

        // A request holding nothing but a taken name is refused as already existing, so the name
        // is checked before any other part of the request.
        var taken = await Assert.ThrowsAsync<RpcException>(() => _client.InsertResidenceAsync(new ResidenceRequest { Name = "taken" }, admin).ResponseAsync);
        // The full request for a new name, sent outside Paid, is refused for payment and stores
        // nothing.
        var unpaid = await Assert.ThrowsAsync<RpcException>(async () => await _client.InsertResidenceAsync(await Request("unpaid"), admin));

        Assert.Equal((StatusCode.AlreadyExists, GlobalStaticConstants.RESIDENCE_IS_FOUND), (taken.StatusCode, taken.Status.Detail));
        Assert.Equal((StatusCode.PermissionDenied, GlobalStaticConstants.ADMIN_OUT_OF_MONEY), (unpaid.StatusCode, unpaid.Status.Detail));
        Assert.False(await fixture.Db(db => db.Residences.AnyAsync(x => x.Name == "unpaid")));
    }

    [Fact]
    public async Task UpdateResidence_ReplacesTheDetailsAndTheManagementsDocuments() {
        var (id, admin) = await Insert("update");
        // The residence reply is sent back as the update request, so every part not changed below
        // is resent as it was read.
        var request = await _client.GetResidenceByIdAsync(new ResidenceLookupModel { Id = id }, admin);
        request.City = "Giza";
        // The management's only document is swapped for a new one.
        request.Management.Documents.Clear();
        request.Management.Documents.Add(new ManagementDocModel { Name = "Tax card", FileId = "tax-update" });

        var response = await ServiceFixture.Paid(() => _client.UpdateResidenceAsync(request, admin).ResponseAsync);

        Assert.Equal(GlobalStaticConstants.RESIDENCE_UPDATE_SUCCESS, response.Message);
        var updated = await _client.GetResidenceByIdAsync(new ResidenceLookupModel { Id = id }, admin);
        Assert.Equal("Giza", updated.City);
        Assert.Equal(["tax-update"], updated.Management.Documents.Select(x => x.FileId));
        // Buildings, facilities and residence documents that were resent unchanged survive the
        // update.
        Assert.Equal(["Block update"], updated.Buildings.Select(x => x.Building.Name));
        Assert.Equal(["Court update"], updated.Facilities.Select(x => x.Facility.Name));
        Assert.Equal(["deed-update"], updated.Documents.Select(x => x.FileId));
    }

    [Fact]
    public async Task UpdateResidence_RefusesAnUnpaidPlanAndUnknownResidenceOrManagement() {
        var (id, admin) = await Insert("refused");
        var request = await _client.GetResidenceByIdAsync(new ResidenceLookupModel { Id = id }, admin);
        request.City = "Giza";

        // The first attempt is made outside Paid and must be refused for payment.
        Assert.Equal(StatusCode.PermissionDenied, await Error(() => _client.UpdateResidenceAsync(request, admin).ResponseAsync));
        request.Management.Id = -1;
        var management = await Assert.ThrowsAsync<RpcException>(() => ServiceFixture.Paid(() => _client.UpdateResidenceAsync(request, admin).ResponseAsync));
        // The management id is still -1 here, yet the expected error names the residence, so the
        // residence is checked before the management.
        request.Id = -1;
        var residence = await Assert.ThrowsAsync<RpcException>(() => ServiceFixture.Paid(() => _client.UpdateResidenceAsync(request, admin).ResponseAsync));

        Assert.Equal((StatusCode.NotFound, GlobalStaticConstants.MANAGEMENT_IS_NOT_FOUND), (management.StatusCode, management.Status.Detail));
        Assert.Equal((StatusCode.NotFound, GlobalStaticConstants.RESIDENCE_NOT_FOUND), (residence.StatusCode, residence.Status.Detail));
        // None of the refused updates may have changed the stored city.
        Assert.Equal("Cairo", (await _client.GetResidenceByIdAsync(new ResidenceLookupModel { Id = id }, admin)).City);
    }

    [Fact]
    public async Task GetResidenceById_RefusesUnknownResidenceAndResidenceWithoutManagement() {
        // The residence comes from fixture.AddResidence rather than InsertResidence, and the call
        // is expected to fail for a missing management.
        var id = (await fixture.AddResidence("unmanaged")).Id;
        var guard = await fixture.SignIn("guard@unmanaged.residence.rms.test", RoleTypes.SecurityGuard);

        var unmanaged = await Assert.ThrowsAsync<RpcException>(() => _client.GetResidenceByIdAsync(new ResidenceLookupModel { Id = id }, guard).ResponseAsync);

        Assert.Equal((StatusCode.NotFound, GlobalStaticConstants.MANAGEMENT_IS_NOT_FOUND), (unmanaged.StatusCode, unmanaged.Status.Detail));
        Assert.Equal(StatusCode.NotFound, await Error(() => _client.GetResidenceByIdAsync(new ResidenceLookupModel { Id = -1 }, guard).ResponseAsync));
    }

    [Fact]
    public async Task GetAllResidences_ListsResidencesWithTheirBuildings() {
        var (id, _) = await Insert("listed");

        // GetAllResidences is called without sign-in headers, and other tests' residences are
        // listed too, so this one is picked out by id.
        var items = (await _client.GetAllResidencesAsync(new Empty())).Items;

        var listed = Assert.Single(items, x => x.Id == id);
        Assert.Equal(("listed", 1), (listed.Name, listed.Buildings.Count));
    }

    [Fact]
    public async Task GetResidenceDocById_ReadsTheDocumentOrAnswersNotFound() {
        var (id, admin) = await Insert("document");
        var docId = await fixture.Db(db => db.ResidenceDocs.Where(x => x.ResId == id).Select(x => x.Id).SingleAsync());

        // The document's id travels in the lookup's ResId field.
        var doc = await _client.GetResidenceDocByIdAsync(new ResidenceDocLookUpModel { ResId = docId }, admin);

        Assert.Equal((docId, "Deed", "deed-document", id), (doc.Id, doc.Name, doc.FileId, doc.ResId));
        Assert.Equal(StatusCode.NotFound, await Error(() => _client.GetResidenceDocByIdAsync(new ResidenceDocLookUpModel { ResId = -1 }, admin).ResponseAsync));
    }

    [Fact]
    public async Task DeleteResidence_RemovesTheResidenceWithItsPartsAndKeepsItsUsers() {
        var (id, admin) = await Insert("deleted");
        // The user points at the residence through ResidenceId, which the delete must clear while
        // keeping the user.
        var user = await fixture.AddUser("resident@deleted.residence.rms.test", setup: u => u.ResidenceId = id);

        var response = await _client.DeleteResidenceAsync(new ResidenceLookupModel { Id = id }, admin);

        Assert.Equal(GlobalStaticConstants.RESIDENCE_DELETE_SUCCESS, response.Message);
        Assert.False(await fixture.Db(db => db.ResidenceDocs.AnyAsync(x => x.ResId == id)));
        Assert.Null(await fixture.Db(db => db.Users.Where(x => x.Id == user.Id).Select(x => x.ResidenceId).SingleAsync()));
        // Deleting the same residence again fails with NotFound.
        Assert.Equal(StatusCode.NotFound, await Error(() => _client.DeleteResidenceAsync(new ResidenceLookupModel { Id = id }, admin).ResponseAsync));
    }

    // Two units, one of them deactivated, each with a parking number; one number is taken and one belongs to another residence.
    private async Task<(int Id, int ActiveUnit, int DeactiveUnit, int Taken, Metadata Guard)> Parkings(string name) {
        // The parking numbers 11, 12 and 13 make each list's expected entries easy to tell apart.
        var id = (await fixture.AddResidence(name)).Id;
        var (active, deactive, taken) = await fixture.Db(async db => {
            var active = new Unit { ResId = id };
            var deactive = new Unit { ResId = id, ActivationState = ActivationStatus.Deactive };
            // The taken parking leaves IsFree unset, unlike number 11.
            var taken = new Parking { ResId = id, ParkingNo = 12 };
            // Adding the UnitParking links also inserts their units and parkings in the same save,
            // so the ids read afterwards are the generated ones.
            db.UnitParking.AddRange(new UnitParking { Unit = active, Parking = new Parking { ResId = id, ParkingNo = 11, IsFree = true } },
                new UnitParking { Unit = deactive, Parking = taken });
            // Adding 1000 to id gives a ResId other than this residence's, so this parking must
            // appear in none of its lists.
            db.Parkings.Add(new Parking { ResId = id + 1000, ParkingNo = 13 });
            await db.SaveChangesAsync();
            return (active.Id, deactive.Id, taken.Id);
        });
        return (id, active, deactive, taken, await fixture.SignIn($"guard@{name}.residence.rms.test", RoleTypes.SecurityGuard));
    }

    [Fact]
    public async Task GetResidenceAvailableParkingListById_ListsTheNumbersOfDeactivatedUnits() {
        var setup = await Parkings("available");

        var items = (await _client.GetResidenceAvailableParkingListByIdAsync(new ResidenceLookupModel { Id = setup.Id }, setup.Guard)).Items;

        // Only the deactivated unit is listed, by unit id with its number 12, and the active
        // unit's 11 is left out.
        Assert.Equal([(setup.DeactiveUnit, 12)], items.Select(x => (x.Id, x.ParkingNumber)));
        Assert.Equal(StatusCode.NotFound, await Error(() => _client.GetResidenceAvailableParkingListByIdAsync(new ResidenceLookupModel { Id = -1 }, setup.Guard).ResponseAsync));
    }

    [Fact]
    public async Task GetResidenceAllParkingListById_ListsTheNumbersOfAllUnits() {
        var setup = await Parkings("all");

        var items = (await _client.GetResidenceAllParkingListByIdAsync(new ResidenceLookupModel { Id = setup.Id }, setup.Guard)).Items;

        // Both units are listed by unit id, and the results are sorted so the test does not depend
        // on the service's order.
        Assert.Equal([(setup.ActiveUnit, 11), (setup.DeactiveUnit, 12)], items.Select(x => (x.Id, x.ParkingNumber)).Order());
    }

    [Fact]
    public async Task GetResidenceAvailableParkingListForuserById_ListsTheResidencesNumbersThatAreNotFree() {
        var setup = await Parkings("foruser");

        var items = (await _client.GetResidenceAvailableParkingListForuserByIdAsync(new ResidenceLookupModel { Id = setup.Id }, setup.Guard)).Items;

        // Here the entries are parking ids: only 12 qualifies, since 11 is marked free and 13
        // belongs to another residence.
        Assert.Equal([(setup.Taken, 12)], items.Select(x => (x.Id, x.ParkingNumber)));
    }
}
