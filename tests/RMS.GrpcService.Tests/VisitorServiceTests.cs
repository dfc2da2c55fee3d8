/*
 * Tests the visitor gRPC service. Each test builds its own residence, building, unit, signed-in
 * resident with a registered device, and ManagementAdmin through Residence. Overnight parking
 * numbers are drawn from the unit's Parkings and the building's Parking lists and returned to them
 * when a visitor is deleted, and Pools reads both lists back, unit first. Inserts answer with JSON
 * in VisitorInfo, from which Id extracts the new visitor's id for later lookups.
 */
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using RMS.Utility.Models;
using RMS.Utility.Models.Enums;

namespace RMS.GrpcService.Tests;

[Collection(nameof(ServiceCollection))]
public class VisitorServiceTests(ServiceFixture fixture) {
    private readonly RpcVisitor.RpcVisitorClient _client = new(fixture.Channel);

    /// <summary>
    /// Ids of the created rows plus the resident's and the admin's headers.
    /// </summary>
    private record Setup(int Residence, int Building, int Unit, int Resident, Metadata User, Metadata Admin);

    // A residence with a building (parking pool [7]), a unit (pool [0, 5]) of a signed-in resident with a device, and an admin.
    private async Task<Setup> Residence(string name) {
        var email = $"{name}@visitor.rms.test";
        var (residence, building, unit) = await fixture.Db(async db => {
            var r = db.Residences.Add(new Residence { ResidenceId = Guid.NewGuid(), Name = $"Tower {name}" }).Entity;
            // The building is saved first so its id exists for the unit that refers to it.
            var b = db.Buildings.Add(new Building { Parking = [7] }).Entity;
            await db.SaveChangesAsync();
            var u = db.Units.Add(new Unit { ResId = r.Id, BuildingId = b.Id, OwnerEmail = email, Parkings = [0, 5] }).Entity;
            await db.SaveChangesAsync();
            return (r.Id, b.Id, u.Id);
        });
        // The resident gets the residence and building ids so the service links him to them.
        var resident = await fixture.AddUser(email, setup: u => { u.ResidenceId = residence; u.BuildingId = building; });
        var authentication = new RpcAuthentication.RpcAuthenticationClient(fixture.Channel);
        var signIn = await authentication.AppUserAuthenticateAsync(new AuthenticationRequest { Email = email, Password = "secret", CurrentDate = "2026-12-24T10:00:00" });
        // The device token gives push notifications a target, "visitor-device-<name>", which the
        // insert test waits for.
        await authentication.AppDeviceTokenUpdateAsync(new DeviceTokenRequest { Email = email, DeviceToken = $"visitor-device-{name}" }, ServiceFixture.Bearer(signIn.AccessJwt));
        return new Setup(residence, building, unit, resident.Id, ServiceFixture.Bearer(signIn.AccessJwt), await fixture.SignIn($"admin-{name}@visitor.rms.test", RoleTypes.ManagementAdmin));
    }

    /// <summary>
    /// A unit of -1 means the setup's unit; passing 0 gives a visitor with no unit, as the building
    /// car below uses.
    /// </summary>
    private static VisitorRequest Visitor(Setup setup, string name, int unit = -1) => new() {
        ResidenceId = setup.Residence, UserId = setup.Resident, UnitId = unit < 0 ? setup.Unit : unit, Type = 1, Name = name,
        VisitCode = $"pin-{name}", CheckInDate = "2026-12-24", CheckInTime = "10:00",
    };

    private async Task<int> Insert(Setup setup, VisitorRequest request, Metadata? caller = null) {
        var response = await _client.InsertVisitorAsync(request, caller ?? setup.Admin);
        // The service's message is shown if the insert fails.
        Assert.True(response.IsSuccess, response.Message);
        return Id(response);
    }

    private static int Id(VisitorResponse response) => System.Text.Json.JsonDocument.Parse(response.VisitorInfo).RootElement.GetProperty("Id").GetInt32();

    /// <summary>
    /// Unit list first, then building list: at the start [0, 5] + [7] gives [0, 5, 7].
    /// </summary>
    private Task<List<int>> Pools(Setup setup) => fixture.Db(async db =>
        (await db.Units.SingleAsync(x => x.Id == setup.Unit)).Parkings.Concat((await db.Buildings.SingleAsync(x => x.Id == setup.Building)).Parking).ToList());

    private static List<string> Names(VisitorsList list) => list.Visitor.Select(x => x.Name).ToList();

    [Fact]
    public async Task InsertVisitor_SavesVisitorAndNotifiesTheUnitsUser() {
        var setup = await Residence("insert");

        var id = await Insert(setup, Visitor(setup, "Ali"));

        Assert.Equal("Ali", (await _client.GetVisitorByIdAsync(new VisitorLookupModel { VisitorId = id }, setup.Admin)).Name);
        Assert.Contains("Ali is registered to visit you at Tower insert", await fixture.Push.WaitFor(m => m.Contains("visitor-device-insert")));
        var unknown = Visitor(setup, "Ali");
        unknown.ResidenceId = -1;
        Assert.False((await _client.InsertVisitorAsync(unknown, setup.Admin)).IsSuccess);
    }

    [Fact]
    public async Task OvernightParking_TakesANumberFromThePoolsAndDeleteVisitorGivesItBack() {
        var setup = await Residence("parking");
        var fromUnit = Visitor(setup, "Unit car");
        var fromBuilding = Visitor(setup, "Building car", unit: 0);
        // Both requests ask for overnight parking with slot type 1.
        foreach (var request in new[] { fromUnit, fromBuilding }) (request.OverNightParking, request.ParkingSlotType) = (1, 1);

        var unitVisitor = await Insert(setup, fromUnit);
        // The building car is inserted by the resident through UserInsertVisitor rather than by
        // the admin.
        var response = await _client.UserInsertVisitorAsync(fromBuilding, setup.User);
        var buildingVisitor = Id(response);

        // The unit car took 5 from the unit and the building car took 7 from the building; the
        // leftover 0 is not handed out, as the failing inserts below show.
        Assert.Equal([0], await Pools(setup));
        // The pools have no number left: the inserts fail and keep no visitor.
        var visitors = await fixture.Db(db => db.Visitors.CountAsync());
        Assert.False((await _client.InsertVisitorAsync(fromUnit, setup.Admin)).IsSuccess);
        Assert.False((await _client.UserInsertVisitorAsync(fromBuilding, setup.User)).IsSuccess);
        Assert.Equal(visitors, await fixture.Db(db => db.Visitors.CountAsync()));
        // Only the unit's visitor is listed here, although both visitors hold a number.
        var overnight = await _client.GetAllOvernightParkingVisitorsAsync(new ResidenceVisitorLookupModel { ResidenceId = setup.Residence, Take = 10 }, setup.Admin);
        Assert.Equal(["Unit car"], Names(overnight));
        // The building car's parking row records the building id as its BuildingNo.
        Assert.Equal(setup.Building, await fixture.Db(db => db.Parkings.Where(x => x.VisitorId == buildingVisitor).Select(x => x.BuildingNo).SingleAsync()));
        foreach (var id in new[] { unitVisitor, buildingVisitor })
            Assert.True((await _client.DeleteVisitorAsync(new VisitorLookupModel { VisitorId = id }, setup.Admin)).IsSuccess);
        // Deleting both visitors returns 5 to the unit and 7 to the building.
        Assert.Equal([0, 5, 7], await Pools(setup));
        Assert.False((await _client.DeleteVisitorAsync(new VisitorLookupModel { VisitorId = -1 }, setup.Admin)).IsSuccess);
    }

    [Fact]
    public async Task UpdateVisitor_ChangesVisitorAndItsParkingNumber() {
        var setup = await Residence("update");
        var request = Visitor(setup, "Omar");
        (request.OverNightParking, request.ParkingSlotType) = (1, 1);
        request.Id = await Insert(setup, request);
        (request.Name, request.ParkingNo) = ("Omar Ali", 9);

        Assert.True((await _client.UpdateVisitorAsync(request, setup.Admin)).IsSuccess);

        Assert.Equal(9, await fixture.Db(db => db.Parkings.Where(x => x.VisitorId == request.Id).Select(x => x.ParkingNo).SingleAsync()));
        Assert.Equal("Omar Ali", (await _client.GetVisitorByIdAsync(new VisitorLookupModel { VisitorId = request.Id }, setup.Admin)).Name);
        // An unknown id makes the update fail through IsSuccess, not an exception.
        request.Id = -1;
        Assert.False((await _client.UpdateVisitorAsync(request, setup.Admin)).IsSuccess);
    }

    [Fact]
    public async Task GuardUpdateVisitor_CheckOutMovesVisitorFromCheckInToCheckOutList() {
        var setup = await Residence("guard");
        var request = Visitor(setup, "Huda");
        request.Id = await Insert(setup, request);
        var lookup = new ResidenceVisitorLookupModel { ResidenceId = setup.Residence, Take = 10 };

        Assert.Equal(["Huda"], Names(await _client.GetAllCheckInVisitorsAsync(lookup, setup.Admin)));
        Assert.Empty((await _client.GetAllCheckOutVisitorsAsync(lookup, setup.Admin)).Visitor);
        (request.CheckOutDate, request.CheckOutTime) = ("2026-12-24", "18:00");
        Assert.True((await _client.GuardUpdateVisitorAsync(request, setup.Admin)).IsSuccess);

        Assert.Empty((await _client.GetAllCheckInVisitorsAsync(lookup, setup.Admin)).Visitor);
        Assert.Equal("18:00", Assert.Single((await _client.GetAllCheckOutVisitorsAsync(lookup, setup.Admin)).Visitor).CheckOutTime);
    }

    [Fact]
    public async Task GetAllVisitors_ShowsAUserOnlyHisUnitsVisitorsAndASuperAdministratorTheResidences() {
        var setup = await Residence("all");
        var otherUnit = await fixture.Db(async db => {
            // A second unit in the same residence with another owner and no building.
            var unit = db.Units.Add(new Unit { ResId = setup.Residence, OwnerEmail = "other@visitor.rms.test" }).Entity;
            await db.SaveChangesAsync();
            return unit.Id;
        });
        await Insert(setup, Visitor(setup, "Mine"));
        await Insert(setup, Visitor(setup, "Other", otherUnit));
        var lookup = new ResidenceVisitorLookupModel { ResidenceId = setup.Residence, Take = 10 };

        Assert.Equal(["Mine"], Names(await _client.GetAllVisitorsAsync(lookup, setup.User)));
        // Visitors come newest first: "Other" was inserted after "Mine"; the admin and the super
        // administrator see both, the resident only his unit's.
        Assert.Equal(["Other", "Mine"], Names(await _client.GetAllVisitorsAsync(lookup, setup.Admin)));
        Assert.Equal(["Other", "Mine"], Names(await _client.GetAllVisitorsAsync(lookup, await fixture.SignIn("super@all.visitor.rms.test", RoleTypes.SuperAdministrator))));
    }

    [Fact]
    public async Task FilterGetAllVisitors_AndByUserId_FindVisitorsByPinAndByTheirUser() {
        var setup = await Residence("filter");
        await Insert(setup, Visitor(setup, "Sami"));
        await Insert(setup, Visitor(setup, "Rami"));

        var byPin = await _client.FilterGetAllVisitorsAsync(new VisitorRequest { ResidenceId = setup.Residence, PinCode = "pin-Sami", Take = 10 }, setup.Admin);
        // The request names no user; called with the resident's headers it returns both of his
        // visitors.
        var byUser = await _client.GetAllVisitorsByUserIdAsync(new VisitorRequest { ResidenceId = setup.Residence, Take = 10 }, setup.User);

        Assert.Equal(["Sami"], Names(byPin));
        Assert.Equal(2, byUser.Count);
        // Newest first again: "Rami" was inserted after "Sami".
        Assert.Equal(["Rami", "Sami"], Names(byUser));
    }
}
