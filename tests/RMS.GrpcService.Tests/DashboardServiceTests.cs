/*
 * Integration tests for the dashboard gRPC calls, sharing one fixture's channel and database with
 * the other test classes in the same xUnit collection. The super-admin test reads the dashboard
 * before and after adding rows and asserts only the differences, because other tests leave rows
 * behind. The management test creates its own residence and complaints through the complaint
 * service. It then checks exact per-month and resolution-time counts for that residence.
 */
using Google.Protobuf.WellKnownTypes;
using Microsoft.EntityFrameworkCore;
using RMS.Utility.Models;
using RMS.Utility.Models.Enums;

namespace RMS.GrpcService.Tests;

[Collection(nameof(ServiceCollection))]
public class DashboardServiceTests(ServiceFixture fixture) {
    private readonly RpcDashboard.RpcDashboardClient _client = new(fixture.Channel);

    /// <summary>
    /// Pulls the January to March counts out of the single UserPerMonth entry, or three zeros when
    /// there is none, so a snapshot taken on an empty list still compares index by index.
    /// </summary>
    private static int[] Months(SuperAdminResponse response) => response.UserPerMonth.Select(m => new[] { m.January, m.February, m.March }).SingleOrDefault() ?? new int[3];

    [Fact]
    public async Task SuperAdminProvider_CountsRowsAndUsersOfTheLastThreeMonthsUnderTheirMonth() {
        var admin = await fixture.SignIn("super@dashboard.rms.test", RoleTypes.SuperAdministrator);
        var before = await _client.SuperAdminProviderAsync(new Empty(), admin);

        await fixture.AddUser("today@dashboard.rms.test");
        await fixture.AddUser("last.month@dashboard.rms.test", setup: u => u.CreatedDate = DateTime.UtcNow.AddMonths(-1));
        await fixture.AddUser("last.year@dashboard.rms.test", setup: u => u.CreatedDate = DateTime.UtcNow.AddYears(-1));
        await fixture.Db(db => {
            db.Complaints.Add(new Complaint { SubmittedDate = DateTime.UtcNow });
            return db.SaveChangesAsync();
        });
        var after = await _client.SuperAdminProviderAsync(new Empty(), admin);

        // All three users count toward the total, including the one dated a year back.
        Assert.Equal(before.TotalNoOfUser + 3, after.TotalNoOfUser);
        Assert.Equal(before.TotalNoOfComplaint + 1, after.TotalNoOfComplaint);
        // March is this month and February the month before it, on every date.
        var expected = Months(before);
        // The last-month user raises February and the user made today raises March; the year-old
        // user falls outside both.
        expected[1]++;
        expected[2]++;
        Assert.Equal(expected, Months(after));
    }

    [Fact]
    public async Task ManagementAdminProvider_CountsTheResidencesComplaintsPerMonthAndHowSoonTheyWereResolved() {
        await fixture.Db(db => {
            db.Residences.Add(new Residence { ResidenceId = Guid.NewGuid(), UserName = "acc-dash", UnitNumber = "D-1", DBIdentifier = "dash-1" });
            return db.SaveChangesAsync();
        });
        await fixture.AddUser("resident@dashboard.rms.test", setup: u => u.UnitCode = "D-112");
        var admin = await fixture.SignIn("management@dashboard.rms.test", RoleTypes.ManagementAdmin);
        var complaints = new RpcComplaint.RpcComplaintClient(fixture.Channel);
        // Resolved after 88 days, after 32 days, not at all.
        foreach (var (submitted, resolved) in new[] { ("2026-03-05", "2026-06-01"), ("2026-03-09", "2026-04-10"), ("2026-07-01", "") }) {
            await complaints.InsertComplaintAsync(new ComplaintRequest { Username = "acc-dash", UnitNumber = "D-112", SubmittedDate = submitted }, admin);
            // The new complaint's id is taken as the highest Id in the table, which holds only
            // while no other complaint is inserted in between.
            var id = await fixture.Db(db => db.Complaints.MaxAsync(x => x.Id));
            await complaints.UpdateComplaintAsync(new ComplaintRequest { ComplaintId = id, UnitNumber = "D-112", IsResolved = resolved != "", ResolvedDate = resolved }, admin);
        }

        var response = await _client.ManagementAdminProviderAsync(new DResidenceLookupModel { UnitNumber = "D-1" }, admin);
        var unknown = await _client.ManagementAdminProviderAsync(new DResidenceLookupModel { UnitNumber = "none" }, admin);

        var months = Assert.Single(response.ComplaintPerMonths);
        Assert.Equal((0, 2, 1), (months.January, months.March, months.July));
        // 88 days counts as over 60 and 32 days as not over 60; the unresolved complaint is in
        // neither count.
        Assert.Equal((1, 1), (response.ResolveCountNotOver60, response.ResolveCountOver60));
        // A unit number that matches no residence yields no month entry at all.
        Assert.Empty(unknown.ComplaintPerMonths);
    }
}
