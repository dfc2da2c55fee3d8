/*
 * Tests the panic gRPC service against residences built for each test. The Residence helper stores
 * a residence and links an installer with a device token through Install and a resident through
 * ResidenceUser. It then signs the resident in through the authentication RPC to get bearer
 * headers. Alarms raised with those headers are checked in the database, in the fixture's push
 * receiver, and in the service's listing and deletion replies.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using RMS.Utility.Models;
using RMS.Utility.Models.Enums;

namespace RMS.GrpcService.Tests;

[Collection(nameof(ServiceCollection))]
public class PanicServiceTests(ServiceFixture fixture) {
    private readonly RpcPanic.RpcPanicClient _client = new(fixture.Channel);

    // A residence with its installer and one resident (with a device), and the resident's signed-in headers.
    private async Task<(int ResId, Metadata Resident)> Residence(string name) {
        var installer = await fixture.AddUser($"installer@{name}.rms.test", RoleTypes.SuperAdministrator, setup: u => u.DeviceToken = $"installer-device-{name}");
        var resident = await fixture.AddUser($"resident@{name}.rms.test", RoleTypes.User, setup: u => { u.FirstName = "Rana"; u.LastName = name;});
        var resId = await fixture.Db(async db => {
            var residence = new Residence { ResidenceId = Guid.NewGuid(), Name = $"Tower {name}" };
            db.Residences.Add(residence);
            // Saving first gives the residence its generated Id, which the Install and
            // ResidenceUser rows need.
            await db.SaveChangesAsync();
            db.Installs.Add(new Install { ResId = residence.Id, UserId = installer.Id });
            db.UserResidences.Add(new ResidenceUser { ResId = residence.Id, UserId = resident.Id });
            await db.SaveChangesAsync();
            return residence.Id;
        });
        // Signing in through the authentication RPC, rather than fixture.SignIn, yields this
        // resident's access token, which Bearer turns into call headers.
        var signIn = await new RpcAuthentication.RpcAuthenticationClient(fixture.Channel).AppUserAuthenticateAsync(
            new AuthenticationRequest { Email = resident.Email, Password = "secret", CurrentDate = "2026-12-24T10:00:00" });
        return (resId, ServiceFixture.Bearer(signIn.AccessJwt));
    }

    /// <summary>
    /// Every alarm is of the fire type and stamped with the current UTC time.
    /// </summary>
    private static PanicRequest Alarm(int resId) => new() { ResId = resId, PanicType = (int)PanicTypes.Fire, CreationDate = DateTime.UtcNow.ToTimestamp() };

    [Fact]
    public async Task InsertPanic_StoresAlarmOfTheCallerAndPushesItToTheResidence() {
        var (resId, resident) = await Residence("insert");

        var response = await _client.InsertPanicAsync(Alarm(resId), resident);

        Assert.True(response.IsSuccess);
        Assert.Equal(GlobalStaticConstants.PANIC_INSERT_SUCCESS, response.Message);
        // The push is matched by the installer's device token, so only the alarm for this test's
        // residence is taken; its text joins the residence name and the alarm type.
        var message = await fixture.Push.WaitFor(m => m.Contains("installer-device-insert"));
        Assert.Contains("Tower insert - Fire", message);
        // A residence made by AddResidence, with no installer linked here, still accepts the
        // alarm.
        Assert.True((await _client.InsertPanicAsync(Alarm((await fixture.AddResidence("Tower without installer")).Id), resident)).IsSuccess);
    }

    [Fact]
    public async Task InsertPanic_RefusesUnknownResidence() {
        var (_, resident) = await Residence("unknown");

        // An id of -1 matches no residence, and the failure arrives as an RpcException with
        // NotFound status.
        var error = await Assert.ThrowsAsync<RpcException>(() => _client.InsertPanicAsync(Alarm(-1), resident).ResponseAsync);

        Assert.Equal(StatusCode.NotFound, error.StatusCode);
        Assert.Equal(GlobalStaticConstants.RESIDENCE_NOT_FOUND, error.Status.Detail);
    }

    [Fact]
    public async Task GetAllPanics_ListsAlarmWithTheUserWhoRaisedIt() {
        var (resId, resident) = await Residence("list");
        await _client.InsertPanicAsync(Alarm(resId), resident);

        // A security guard, not the resident, lists the alarms, and the listed item carries the
        // raising user's details.
        var items = (await _client.GetAllPanicsAsync(new PanicLookupModel { ResId = resId }, await fixture.SignIn("guard@list.rms.test", RoleTypes.SecurityGuard))).Items;

        var item = Assert.Single(items);
        Assert.Equal("resident@list.rms.test", item.User.Email);
        Assert.Equal(("Rana", "list"), (item.User.FirstName, item.User.LastName));
    }

    [Fact]
    public async Task DeletePanic_RemovesAlarmAndRefusesUnknownId() {
        var (resId, resident) = await Residence("delete");
        await _client.InsertPanicAsync(Alarm(resId), resident);
        var id = await fixture.Db(db => db.Panics.Where(x => x.ResId == resId).Select(x => x.Id).SingleAsync());
        var admin = await fixture.SignIn("admin@delete.rms.test", RoleTypes.Administrator);

        Assert.True((await _client.DeletePanicAsync(new PanicLookupModel { Id = id }, admin)).IsSuccess);

        // Deleting the same id a second time fails because the alarm is gone.
        var error = await Assert.ThrowsAsync<RpcException>(() => _client.DeletePanicAsync(new PanicLookupModel { Id = id }, admin).ResponseAsync);
        Assert.Equal(GlobalStaticConstants.PANIC_NOT_FOUND, error.Status.Detail);
    }
}
