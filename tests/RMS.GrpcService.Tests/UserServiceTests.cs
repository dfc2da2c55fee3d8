/*
 * Tests the user gRPC service against the shared fixture. Insert creates users through an
 * InsertUser call sent with no headers and reads the stored row back from the database, while
 * admin calls sign in with the role under test. Some refusals arrive as an RpcException with a
 * status code, others as a status inside the response body, and the tests check each the way the
 * service gives it.
 */
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using RMS.Utility.Models;
using RMS.Utility.Models.Enums;

namespace RMS.GrpcService.Tests;

[Collection(nameof(ServiceCollection))]
public class UserServiceTests(ServiceFixture fixture) {
    private readonly RpcUser.RpcUserClient _client = new(fixture.Channel);

    /// <summary>
    /// Carries both the residence's Guid and its integer Id.
    /// </summary>
    private static UserResidenceModel Model(Residence residence) => new() { ResidenceId = residence.ResidenceId.ToString(), Id = residence.Id, Name = residence.Name };

    // A user inserted through InsertUser (anonymous) into the residence.
    private async Task<User> Insert(string email, Residence residence) {
        await _client.InsertUserAsync(new UserRequest { Email = email, Password = "secret", FirstName = "Una", RoleId = (int)RoleTypes.User, UserResidence = Model(residence) });
        return await fixture.Db(db => db.Users.SingleAsync(x => x.Email == email));
    }

    [Fact]
    public async Task InsertUser_StoresHashedPasswordCodeAndResidence() {
        var residence = await fixture.AddResidence("insert-user");

        var user = await Insert("new@user.rms.test", residence);

        Assert.Equal(residence.Id, user.ResidenceId);
        // UserId is a generated code of exactly eight letters or digits.
        Assert.Matches("^[A-Za-z0-9]{8}$", user.UserId);
        Assert.NotEqual("secret", user.Password);
        // The stored password differs from the one sent, and Organization is filled in by the
        // service.
        Assert.Equal("RMS", user.Organization);
    }

    [Fact]
    public async Task InsertUser_KnownEmailAnswersWarningAndMailsNewOtpCode() {
        var user = await Insert("known@user.rms.test", await fixture.AddResidence("known-user"));

        // A second InsertUser carrying only a known email answers with a warning and no code in
        // the response; the code is stored in OtpTrackers and mailed instead.
        var response = await _client.InsertUserAsync(new UserRequest { Email = user.Email });

        Assert.Equal((RpcStatusEnum.Warning, ""), (response.Response.Status, response.OtpCode));
        // SingleAsync requires exactly one OTP row for the user.
        var code = await fixture.Db(db => db.OtpTrackers.Where(x => x.UserId == user.UserId).Select(x => x.OtpCode).SingleAsync());
        await fixture.Smtp.WaitFor(m => m.Contains(user.Email) && m.Contains($"Your OTP code is {code}"));
    }

    [Fact]
    public async Task UpdateUser_ChangesUserAndResidenceAndRefusesUnknownUser() {
        var residence = await fixture.AddResidence("update-user");
        var user = await Insert("update@user.rms.test", residence);
        var admin = await fixture.SignIn("admin@update-user.rms.test", RoleTypes.Administrator);
        var request = new UserRequest { Id = user.Id, UserId = user.UserId, Email = user.Email, FirstName = "Ola", RoleId = (int)RoleTypes.User, UserResidence = Model(residence) };
        // Renaming the residence inside the user update changes the Residences row itself.
        request.UserResidence.Name = "renamed";

        var response = await _client.UpdateUserAsync(request, admin);

        Assert.Equal((RpcStatusEnum.Ok, "Ola"), (response.Response.Status, response.User.FirstName));
        Assert.Equal("renamed", await fixture.Db(db => db.Residences.Where(x => x.Id == residence.Id).Select(x => x.Name).SingleAsync()));
        // ResponseAsync is awaited so the RpcException surfaces inside ThrowsAsync.
        var error = await Assert.ThrowsAsync<RpcException>(() => _client.UpdateUserAsync(new UserRequest { UserId = "unknown" }, admin).ResponseAsync);
        Assert.Equal(StatusCode.NotFound, error.StatusCode);
    }

    [Fact]
    public async Task GetUserById_ReturnsUserAndRefusesUnknownId() {
        var user = await Insert("get@user.rms.test", await fixture.AddResidence("get-user"));
        var admin = await fixture.SignIn("admin@get-user.rms.test", RoleTypes.SuperAdministrator);

        Assert.Equal(user.Email, (await _client.GetUserByIdAsync(new UserLookupModel { UserId = user.UserId }, admin)).Email);
        var error = await Assert.ThrowsAsync<RpcException>(() => _client.GetUserByIdAsync(new UserLookupModel { UserId = "unknown" }, admin).ResponseAsync);
        // The message detail names the unknown UserId.
        Assert.Equal("User with ID unknown is not found", error.Status.Detail);
    }

    [Fact]
    public async Task GetAllUsers_ListsEveryUser() {
        var user = await Insert("all@user.rms.test", await fixture.AddResidence("all-user"));

        var users = await _client.GetAllUsersAsync(new(), await fixture.SignIn("admin@all-user.rms.test", RoleTypes.ManagementAdmin));

        Assert.Contains(users.Users, x => x.UserId == user.UserId);
    }

    [Fact]
    public async Task GetAllResidentUsers_ListsOnlyUsersOfTheResidence() {
        var residence = await fixture.AddResidence("resident-users");
        var user = await Insert("resident@user.rms.test", residence);
        // A user of a second residence must be left out of the first residence's list.
        await Insert("other@user.rms.test", await fixture.AddResidence("other-users"));

        var users = await _client.GetAllResidentUsersAsync(new ResidenceUserLookupModel { ResidenceId = residence.ResidenceId.ToString() }, await fixture.SignIn("admin@resident-users.rms.test", RoleTypes.Administrator));

        Assert.Equal([user.Email], users.Users.Select(x => x.Email));
    }

    [Fact]
    public async Task DeleteUser_RemovesUserAndOtpCodes() {
        var user = await Insert("delete@user.rms.test", await fixture.AddResidence("delete-user"));
        // Repeating the insert for a known email creates an OTP row, so the delete can be seen to
        // remove it too.
        await _client.InsertUserAsync(new UserRequest { Email = user.Email });

        var response = await _client.DeleteUserAsync(new UserLookupModel { UserId = user.UserId }, await fixture.SignIn("admin@delete-user.rms.test", RoleTypes.Administrator));

        Assert.Equal(RpcStatusEnum.Ok, response.Response.Status);
        Assert.False(await fixture.Db(db => db.Users.AnyAsync(x => x.Id == user.Id)));
        Assert.False(await fixture.Db(db => db.OtpTrackers.AnyAsync(x => x.UserId == user.UserId)));
    }
}
