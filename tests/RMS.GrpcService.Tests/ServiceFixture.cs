/*
 * Hosts the service in memory for the integration tests and gives them a gRPC channel into it,
 * plus helpers that seed rows through the program's own database context. The constructor must set
 * the environment variables before the WebApplicationFactory is built, because the host reads its
 * configuration when it starts. It also drops any database left by an earlier run. Since xUnit
 * shares one instance across the collection, every test sees the same database and should use its
 * own emails and names.
 */
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RMS.GrpcService.Context;
using RMS.Utility.Models;
using RMS.Utility.Models.Enums;

namespace RMS.GrpcService.Tests;

// Starts the real program on a fresh PostgreSQL database (rms_test), with local mail and push receivers.
public sealed class ServiceFixture : IDisposable {
    private const string ConnectionString = "Host=localhost;Port=5432;Database=rms_test;Username=rms;Password=rms";
    private readonly WebApplicationFactory<Program> _factory;

    public SmtpSink Smtp { get; } = new();
    public PushReceiver Push { get; } = new();
    public GrpcChannel Channel { get; }

    public ServiceFixture() {
        // Double underscores map to the ':' section separator in .NET configuration, so these
        // override DefaultConnection, Smtp:Port and Push:Url for the hosted program.
        Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", ConnectionString);
        Environment.SetEnvironmentVariable("Smtp__Port", Smtp.Port.ToString());
        Environment.SetEnvironmentVariable("Push__Url", Push.Url);

        // The context is built straight from the connection string because the factory, and with
        // it the app's service provider, does not exist yet.
        using (var db = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseNpgsql(ConnectionString).Options)) {
            db.Database.EnsureDeleted();
        }

        _factory = new WebApplicationFactory<Program>();
        // Calls on the channel go through the in-memory test server's handler, so no network port
        // is opened.
        Channel = GrpcChannel.ForAddress(_factory.Server.BaseAddress, new GrpcChannelOptions { HttpHandler = _factory.Server.CreateHandler() });
    }

    /// <summary>
    /// Resolves the context inside a new scope that is disposed when work completes; any entity
    /// returned outlives that scope.
    /// </summary>
    public async Task<T> Db<T>(Func<AppDbContext, Task<T>> work) {
        using var scope = _factory.Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    public Task<User> AddUser(string email, RoleTypes role = RoleTypes.User, string password = "secret", Action<User>? setup = null) {
        return Db(async db => {
            var user = new User { Email = email, Password = password, UserName = email.Split('@')[0], ContactNo = "0100", RoleId = (int)role };
            // setup runs before the save, so fields it sets are persisted.
            setup?.Invoke(user);
            db.Users.Add(user);
            await db.SaveChangesAsync();
            return user;
        });
    }

    public Task<Residence> AddResidence(string name, string domain = "") => Db(async db => {
        var residence = db.Residences.Add(new Residence { ResidenceId = Guid.NewGuid(), Name = name, ResDomain = domain, AppUrl = domain }).Entity;
        await db.SaveChangesAsync();
        return residence;
    });

    public static Metadata Bearer(string token) => new() { { "Authorization", $"Bearer {token}" } };

    // A new user of the role, signed in through AppUserAuthenticate; the headers carry its token.
    public async Task<Metadata> SignIn(string email, RoleTypes role) {
        await AddUser(email, role);
        var response = await new RpcAuthentication.RpcAuthenticationClient(Channel).AppUserAuthenticateAsync(
            new AuthenticationRequest { Email = email, Password = "secret", CurrentDate = "2026-12-24T10:00:00" });
        return Bearer(response.AccessJwt);
    }

    // Billing answers unpaid; tests pay (test code only) to reach the writes behind the check.
    public static async Task<T> Paid<T>(Func<Task<T>> work) {
        // The flag is static and so is seen by every request in the process; finally restores it
        // even if work throws.
        ADSetting.ROStatus = false;
        try { return await work(); }
        finally { ADSetting.ROStatus = true; }
    }

    public void Dispose() {
        Channel.Dispose();
        _factory.Dispose();
        Smtp.Dispose();
        Push.Dispose();
    }
}

[CollectionDefinition(nameof(ServiceCollection))]
public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
