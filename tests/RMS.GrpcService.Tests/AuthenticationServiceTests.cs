/*
 * Tests the authentication gRPC service: the sign-in calls for app users, guards, workers and
 * admins, token refresh, password mail and reset, and account deactivation. Users come from the
 * fixture, and sign-ins use the password "secret" unless a test passes another. Some calls need no
 * token, while the device-token and deactivation calls need the bearer token returned by an
 * earlier app sign-in.
 */
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.HelperSettings;
using RMS.Utility.Models;
using RMS.Utility.Models.Entities;
using RMS.Utility.Models.Enums;

namespace RMS.GrpcService.Tests;

[Collection(nameof(ServiceCollection))]
public class AuthenticationServiceTests(ServiceFixture fixture) {
    private readonly RpcAuthentication.RpcAuthenticationClient _client = new(fixture.Channel);

    /// <summary>
    /// CompanyCode "RMS" matches the CompanyName that AddUser sets on every user. UserStatus and
    /// the device fields fill in what an app sends at sign-in.
    /// </summary>
    private static AuthenticationRequest SignIn(string email, string password = "secret") =>
        new() { Email = email, Password = password, CurrentDate = "2026-12-24T10:00:00", DeviceInfo = "phone", DeviceToken = "token-1", UserStatus = true, CompanyCode = "RMS" };

    // Authenticate checks the company code of the user with Id 3, so every user here carries one.
    private Task<User> AddUser(string email, RoleTypes role = RoleTypes.User, Action<User>? setup = null) =>
        fixture.AddUser(email, role, setup: u => { u.CompanyName = "RMS"; setup?.Invoke(u); });

    /// <summary>
    /// AsNoTracking reads the row fresh, so values the service wrote through its own context are
    /// seen.
    /// </summary>
    private Task<User> Stored(int id) => fixture.Db(db => db.Users.AsNoTracking().FirstAsync(x => x.Id == id));

    [Fact]
    public async Task AppUserAuthenticate_SignsInWithTheResidencesDomainAndForcesOldDeviceOut() {
        var residence = await fixture.AddResidence("app-user", "app.rms.test");
        var user = await AddUser("app.user@rms.test", setup: u => { u.DeviceToken = "old"; u.ResidenceId = residence.Id; });

        var response = await _client.AppUserAuthenticateAsync(SignIn(user.Email));

        Assert.Equal(Config.Success, response.Response);
        Assert.Equal(("User", "app.rms.test", residence.Id, "app.rms.test"), (response.Role, response.ResidentDomain, response.ResidenceId, response.AppUrl));
        Assert.NotEmpty(response.AccessJwt);
        Assert.False(response.IsLogin);
        Assert.Equal(string.Empty, (await Stored(user.Id)).DeviceToken);
        Assert.True(await fixture.Db(db => db.DataProtections.AnyAsync(x => x.UserId == user.Id && x.LocationAccessStatus)));
    }

    [Fact]
    public async Task AppUserAuthenticate_RefusesWrongPasswordAndUnknownEmail() {
        var user = await AddUser("wrong.password@rms.test");

        Assert.Equal("Invalid Credentials", (await _client.AppUserAuthenticateAsync(SignIn(user.Email, "nope"))).Response);
        Assert.Equal("Invalid Credentials", (await _client.AppUserAuthenticateAsync(SignIn("nobody@rms.test"))).Response);
    }

    [Fact]
    public async Task AppUserAuthenticate_ResidentEmailSignsInAsLinkedUser() {
        var user = await AddUser("owner@rms.test");
        await fixture.Db(db => {
            db.Residents.Add(new Resident { Email = user.Email, ResidentEmail = "family.member@rms.test" });
            return db.SaveChangesAsync();
        });

        var response = await _client.AppUserAuthenticateAsync(SignIn("family.member@rms.test"));

        Assert.Equal(Config.Success, response.Response);
        Assert.Equal(user.Email, response.Email);
        Assert.True(response.IsLogin);
    }

    [Fact]
    public async Task AppGuardAuthenticate_SignsInGuard() {
        var user = await AddUser("guard@rms.test", RoleTypes.SecurityGuard);

        var response = await _client.AppGuardAuthenticateAsync(SignIn(user.Email));

        Assert.Equal("SecurityGuard", response.Role);
        Assert.True(await fixture.Db(db => db.Datarepositories.AnyAsync(x => x.AdminId == user.Id && x.Action.StartsWith("Guard Login"))));
        Assert.Equal("invalid credentials", (await _client.AppGuardAuthenticateAsync(SignIn(user.Email, "nope"))).Response);
    }

    [Fact]
    public async Task AppWorkerAuthenticate_SignsInTechnician() {
        var user = await AddUser("worker@rms.test", RoleTypes.Technician);

        var response = await _client.AppWorkerAuthenticateAsync(SignIn(user.Email));

        Assert.Equal(Config.Success, response.Response);
        Assert.Equal(("Technician", "", 0, ""), (response.Role, response.ResidentDomain, response.ResidenceId, response.AppUrl));
    }

    [Fact]
    public async Task Authenticate_ChecksCategoryTypeAndStoresRefreshToken() {
        var user = await AddUser("admin@rms.test", RoleTypes.SuperAdministrator);
        var request = SignIn(user.Email);

        request.CategoryType = "Resident";
        Assert.Empty((await _client.AuthenticateAsync(request)).AccessJwt);

        request.CategoryType = "Admin";
        var response = await _client.AuthenticateAsync(request);

        Assert.Equal("SuperAdministrator", response.Role);
        Assert.NotEmpty(response.AccessJwt);
        Assert.Equal(response.RefreshJwt, (await Stored(user.Id)).RefreshToken);
    }

    [Fact]
    public async Task RefreshToken_ReplacesTokenOnlyForTheStoredOne() {
        var user = await AddUser("refresh@rms.test", RoleTypes.Administrator);
        var first = await _client.AuthenticateAsync(new AuthenticationRequest { Email = user.Email, Password = "secret", CategoryType = "Admin", CompanyCode = "RMS" });

        var refreshed = await _client.RefreshTokenAsync(new AuthenticationRequest { Email = user.Email, RefreshToken = first.RefreshJwt });

        Assert.NotEmpty(refreshed.AccessJwt);
        Assert.NotEqual(first.RefreshJwt, refreshed.RefreshJwt);
        Assert.Empty((await _client.RefreshTokenAsync(new AuthenticationRequest { Email = user.Email, RefreshToken = first.RefreshJwt })).AccessJwt);
    }

    [Fact]
    public async Task ForgotPassword_MailsKnownUserAndReportsMailFailure() {
        var user = await AddUser("forgot@rms.test");

        var sent = await _client.ForgotPasswordAsync(new ForgotPasswordRequest { Email = user.Email });

        Assert.Equal("mail sent successfully!", sent.Response);
        Assert.Contains(fixture.Smtp.Mails, mail => mail.Contains(user.Email) && mail.Contains("Forget Password"));

        var port = Config.Settings["Smtp:Port"];
        Config.Settings["Smtp:Port"] = "1";
        try {
            var failed = await _client.ForgotPasswordAsync(new ForgotPasswordRequest { Email = user.Email });
            Assert.Equal("something went wrong please try again later!", failed.Response);
        }
        finally {
            Config.Settings["Smtp:Port"] = port;
        }
    }

    [Fact]
    public async Task ResetPassword_SetsNewPassword() {
        var user = await AddUser("reset@rms.test");

        var response = await _client.ResetPasswordAsync(new ResetPasswordRequest { Email = user.Email, NewPassword = "changed" });

        Assert.Equal(Config.Success, response.Response);
        Assert.Equal(Config.Success, (await _client.AppUserAuthenticateAsync(SignIn(user.Email, "changed"))).Response);
        Assert.Equal("no such user exists!", (await _client.ResetPasswordAsync(new ResetPasswordRequest { Email = "nobody@rms.test" })).Response);
    }

    [Fact]
    public async Task AccountActivate_DeactivatesThroughStoredProcedure() {
        var user = await AddUser("activate@rms.test");
        await new RpcUser.RpcUserClient(fixture.Channel).InsertUserAsync(new UserRequest { Email = user.Email });

        var response = await _client.AccountActivateAsync(new AccountActivateRequest { Id = user.Id, Activate = false });

        Assert.Equal(Config.Success, response.Response);
        Assert.False((await Stored(user.Id)).ActiveStatus);
        Assert.False(await fixture.Db(db => db.OtpTrackers.AnyAsync(x => x.Email == user.Email && x.ActiveStatus)));
    }

    [Fact]
    public async Task AppDeviceTokenUpdate_StoresToken() {
        var user = await AddUser("device@rms.test");
        var token = (await _client.AppUserAuthenticateAsync(SignIn(user.Email))).AccessJwt;

        var response = await _client.AppDeviceTokenUpdateAsync(new DeviceTokenRequest { Email = user.Email, DeviceToken = "new-device" }, ServiceFixture.Bearer(token));

        Assert.Equal(Config.Success, response.Response);
        Assert.Equal("new-device", (await Stored(user.Id)).DeviceToken);
    }

    [Fact]
    public async Task AppInactiveAccount_DeactivatesTheCallerFromToken() {
        var user = await AddUser("leaving@rms.test");
        var token = (await _client.AppUserAuthenticateAsync(SignIn(user.Email))).AccessJwt;

        Assert.Equal("No such user exists!", (await _client.AppInactiveAccountAsync(new InactiveRequest())).Response);

        var response = await _client.AppInactiveAccountAsync(new InactiveRequest { Reason = "moving" }, ServiceFixture.Bearer(token));

        Assert.Equal(Config.Success, response.Response);
        Assert.False((await Stored(user.Id)).ActiveStatus);
    }
}
