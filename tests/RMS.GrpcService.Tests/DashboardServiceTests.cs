using Google.Protobuf.WellKnownTypes;
using RMS.Utility.Models;

namespace RMS.GrpcService.Tests;

[Collection(nameof(ServiceCollection))]
public class DashboardServiceTests(ServiceFixture fixture) {
    private readonly RpcDashboard.RpcDashboardClient _client = new(fixture.Channel);

    private static int Sum(SuperAdminResponse.Types.UserPerMonth? m) => m is null ? 0 : m.January + m.February + m.March;

    [Fact]
    public async Task SuperAdminProvider_CountsRowsAndUsersOfTheLastThreeMonths() {
        var admin = await fixture.SignIn("super@dashboard.rms.test", 1);
        var before = await _client.SuperAdminProviderAsync(new Empty(), admin);

        await fixture.AddUser("last.month@dashboard.rms.test", setup: u => u.CreatedDate = DateTime.UtcNow.AddMonths(-1));
        await fixture.AddUser("last.year@dashboard.rms.test", setup: u => u.CreatedDate = DateTime.UtcNow.AddYears(-1));
        await fixture.Db(db => {
            db.Complaints.Add(new Complaint { SubmittedDate = DateTime.UtcNow });
            return db.SaveChangesAsync();
        });
        var after = await _client.SuperAdminProviderAsync(new Empty(), admin);

        Assert.Equal(before.TotalNoOfUser + 2, after.TotalNoOfUser);
        Assert.Equal(before.TotalNoOfComplaint + 1, after.TotalNoOfComplaint);
        Assert.Equal(Sum(before.UserPerMonth.SingleOrDefault()) + 1, Sum(after.UserPerMonth.Single()));
    }

    [Fact]
    public async Task ManagementAdminProvider_CountsTheResidencesComplaintsPerMonth() {
        var residence = new Residence { ResidenceId = Guid.NewGuid(), UnitNumber = "D-1", DBIdentifier = "dash-1" };
        await fixture.Db(db => {
            db.Residences.Add(residence);
            db.Complaints.AddRange(
                new Complaint { Residence = residence, DBIdentifier = "dash-1", SubmittedDate = new DateTime(2026, 3, 5, 0, 0, 0, DateTimeKind.Utc), ResoveCountOver60 = true },
                new Complaint { Residence = residence, DBIdentifier = "dash-1", SubmittedDate = new DateTime(2026, 3, 9, 0, 0, 0, DateTimeKind.Utc), ResoveCountNotOver60 = true },
                new Complaint { Residence = residence, DBIdentifier = "dash-1", SubmittedDate = new DateTime(2026, 7, 1, 0, 0, 0, DateTimeKind.Utc) });
            return db.SaveChangesAsync();
        });
        var admin = await fixture.SignIn("management@dashboard.rms.test", 3);

        var response = await _client.ManagementAdminProviderAsync(new DResidenceLookupModel { UnitNumber = "D-1" }, admin);
        var unknown = await _client.ManagementAdminProviderAsync(new DResidenceLookupModel { UnitNumber = "none" }, admin);

        var months = Assert.Single(response.ComplaintPerMonths);
        Assert.Equal((0, 2, 1), (months.January, months.March, months.July));
        Assert.Equal((1, 1), (response.ResolveCountNotOver60, response.ResolveCountOver60));
        Assert.Empty(unknown.ComplaintPerMonths);
    }
}
