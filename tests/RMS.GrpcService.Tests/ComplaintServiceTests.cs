/*
 * Tests the complaint gRPC service: filing a complaint with attached files, updating, reading by
 * id, listing, filtering by dates and deleting. Each test builds its own residence account, whose
 * UnitNumber is the prefix, plus one user of unit prefix+"12" and a ManagementAdmin token. A
 * complaint is filed under the account's user name and unit, and its files come back by the file
 * names stored for it. ResponseResult is 1 on success, 0 when nothing matches, and -1 for an
 * unknown account.
 */
using Microsoft.EntityFrameworkCore;
using RMS.Utility.Models;
using RMS.Utility.Models.Enums;

namespace RMS.GrpcService.Tests;

[Collection(nameof(ServiceCollection))]
public class ComplaintServiceTests(ServiceFixture fixture) {
    private readonly RpcComplaint.RpcComplaintClient _client = new(fixture.Channel);

    /// <summary>
    /// Holds the account user name, the unit prefix the list calls match on, the one unit that has
    /// a user, and the admin's call metadata.
    /// </summary>
    private record Setup(string Account, string Prefix, string Unit, Grpc.Core.Metadata Admin);

    // A residence account (units C<name>...) with the user of unit C<name>12 and a signed-in ManagementAdmin.
    private async Task<Setup> Residence(string name) {
        // Each name gives its own account and prefix, so tests never share complaints.
        var (account, prefix) = ($"acc-{name}", $"C{name}");
        await fixture.Db(db => {
            db.Residences.Add(new Residence { ResidenceId = Guid.NewGuid(), Name = name, UserName = account, UnitNumber = prefix, DBIdentifier = $"db-{name}" });
            return db.SaveChangesAsync();
        });
        // The service finds the complaint's user by this UnitCode and AccountUserName; FirstName
        // and email show up later in GetComplaintById.
        await fixture.AddUser($"{name}@complaint.rms.test", setup: u => { u.UnitCode = prefix + "12"; u.FirstName = "Sara"; u.AccountUserName = account; });
        return new Setup(account, prefix, prefix + "12", await fixture.SignIn($"admin-{name}@complaint.rms.test", RoleTypes.ManagementAdmin));
    }

    /// <summary>
    /// Original and modified names are the same file name, and the content is the bytes of "png" as
    /// base64.
    /// </summary>
    private static ComplaintDocsModel Doc(string file) =>
        new() { OriginalFileName = file, ModifiedFileName = file, DocType = "image/png", ImageBase64String = Convert.ToBase64String("png"u8.ToArray()) };

    /// <summary>
    /// Returns the highest complaint id of the unit, which is the one just filed.
    /// </summary>
    private async Task<int> Insert(Setup setup, string date, params string[] files) {
        var request = new ComplaintRequest { Username = setup.Account, UnitNumber = setup.Unit, SubmittedDate = date, Category = "Noise", Description = "Loud" };
        request.ComplaintDocs.Add(files.Select(Doc));
        Assert.Equal(1, (await _client.InsertComplaintAsync(request, setup.Admin)).ResponseResult);
        return await fixture.Db(db => db.Complaints.Where(x => x.UnitNumber == setup.Unit).MaxAsync(x => x.Id));
    }

    private Task<List<string>> Files(int id) => fixture.Db(db => db.ComplaintDocs.Where(x => x.ComplaintId == id).Select(x => x.ModifiedFileName).ToListAsync());

    [Fact]
    public async Task InsertComplaint_AttachesDocsAndNotificationToTheNewComplaint() {
        var setup = await Residence("insert");
        var first = await Insert(setup, "2026-12-01", "insert-a.png");

        var second = await Insert(setup, "2026-12-02", "insert-b.png");

        Assert.Equal(["insert-a.png"], await Files(first));
        Assert.Equal(["insert-b.png"], await Files(second));
        Assert.Equal(2, await fixture.Db(db => db.Notifications.CountAsync(x => x.RoleToken == "ManagementAdmin" && x.DBIdentifier == "db-insert")));
        var unknown = new ComplaintRequest { Username = "nobody", UnitNumber = setup.Unit, SubmittedDate = "2026-12-01" };
        Assert.Equal(-1, (await _client.InsertComplaintAsync(unknown, setup.Admin)).ResponseResult);
    }

    [Fact]
    public async Task InsertComplaint_ForAUnitThatNoUserHas_FilesNothingAndTheListStillReads() {
        var setup = await Residence("nouser");
        await Insert(setup, "2026-12-01");
        var request = new ComplaintRequest { Username = setup.Account, UnitNumber = setup.Prefix + "99", SubmittedDate = "2026-12-02" };

        Assert.Equal(0, (await _client.InsertComplaintAsync(request, setup.Admin)).ResponseResult);

        Assert.False(await fixture.Db(db => db.Complaints.AnyAsync(x => x.UnitNumber == request.UnitNumber)));
        Assert.Single((await _client.GetAllComplaintsAsync(new ResComplaintLookupModel { UnitNumber = setup.Prefix }, setup.Admin)).Complaints);
    }

    [Fact]
    public async Task UpdateComplaint_ReplacesTheDocsOfThatComplaintOnly() {
        var setup = await Residence("update");
        var first = await Insert(setup, "2026-12-01", "update-a.png");
        var second = await Insert(setup, "2026-12-02", "update-b.png");
        var request = new ComplaintRequest { ComplaintId = first, UnitNumber = setup.Unit, Category = "Water", IsResolved = true, ComplaintDocs = { Doc("update-c.png") } };

        Assert.Equal(1, (await _client.UpdateComplaintAsync(request, setup.Admin)).ResponseResult);

        Assert.Equal(["update-c.png"], await Files(first));
        Assert.Equal(["update-b.png"], await Files(second));
        Assert.Equal("Water", (await _client.GetComplaintByIdAsync(new ComplaintLookupModel { Id = first }, setup.Admin)).Category);
        request.ComplaintId = 0;
        Assert.Equal(0, (await _client.UpdateComplaintAsync(request, setup.Admin)).ResponseResult);
    }

    [Fact]
    public async Task GetComplaintById_ReadsComplaintWithItsUserAndFiles() {
        var setup = await Residence("get");
        var id = await Insert(setup, "2026-12-01", "get-a.png");

        var complaint = await _client.GetComplaintByIdAsync(new ComplaintLookupModel { Id = id }, setup.Admin);

        Assert.Equal(("Sara", "Loud", "get@complaint.rms.test"), (complaint.Name, complaint.Description, complaint.Email));
        Assert.Equal(Doc("x").ImageBase64String, Assert.Single(complaint.ComplaintDocs).ImageBase64String);
        Assert.Equal(0, (await _client.GetComplaintByIdAsync(new ComplaintLookupModel { Id = -1 }, setup.Admin)).ResponseResult);
    }

    [Fact]
    public async Task GetComplaintDocById_AndImage_ReadTheFileOfTheDoc() {
        var setup = await Residence("doc");
        var id = await Insert(setup, "2026-12-01", "doc-a.png");
        var docId = await fixture.Db(db => db.ComplaintDocs.Where(x => x.ComplaintId == id).Select(x => x.Id).SingleAsync());

        var doc = await _client.GetComplaintDocByIdAsync(new ComplaintDocLookupModel { Id = docId }, setup.Admin);
        var image = await _client.GetComplaintImageByAccountIdAsync(new ComplaintImageRequest { ComplaintDocId = docId }, setup.Admin);

        Assert.Equal((setup.Unit, Doc("x").ImageBase64String), (doc.UnitNumber, doc.ImageBase64String));
        Assert.Equal("doc-a.png", image.ComplaintDocsModel.OriginalFileName);
        Assert.Equal(0, (await _client.GetComplaintDocByIdAsync(new ComplaintDocLookupModel { Id = -1 }, setup.Admin)).ResponseResult);
    }

    [Fact]
    public async Task GetAllComplaints_ListsTheResidencesComplaintsNewestFirstWithTheLevel() {
        var setup = await Residence("all");
        var older = await Insert(setup, "2026-11-01");
        var newer = await Insert(setup, "2026-12-01");

        var list = await _client.GetAllComplaintsAsync(new ResComplaintLookupModel { UnitNumber = setup.Prefix }, setup.Admin);

        Assert.Equal([newer, older], list.Complaints.Select(x => x.ComplaintId));
        Assert.Equal(("UnitNumber", "1"), (list.Level, list.LevelNo));
        var unknown = await _client.GetAllComplaintsAsync(new ResComplaintLookupModel { UnitNumber = "none" }, setup.Admin);
        Assert.Equal(0, Assert.Single(unknown.Complaints).ResponseResult);
    }

    [Fact]
    public async Task GetFiltterAllComplaints_LeavesOutComplaintsOutsideTheDates() {
        var setup = await Residence("filter");
        await Insert(setup, "2026-10-01");
        var inside = await Insert(setup, "2026-12-01");
        var lastDay = await Insert(setup, "2026-12-15T10:00");

        var request = new ComplaintRequest { UnitNumber = setup.Prefix, FromDate = "2026-11-15", ToDate = "2026-12-15" };
        var list = await _client.GetFiltterAllComplaintsAsync(request, setup.Admin);

        Assert.Equal([(inside, "2026-12-01"), (lastDay, "2026-12-15")], list.Complaints.Select(x => (x.ComplaintId, x.SubmittedDate)).Order());
        Assert.Equal(3, (await _client.GetFiltterAllComplaintsAsync(new ComplaintRequest { UnitNumber = setup.Prefix }, setup.Admin)).Complaints.Count);
    }

    [Fact]
    public async Task DeleteComplaint_RemovesComplaintDocsAndFiles() {
        var setup = await Residence("delete");
        var id = await Insert(setup, "2026-12-01", "delete-a.png");

        Assert.Equal(1, (await _client.DeleteComplaintAsync(new ComplaintLookupModel { Id = id }, setup.Admin)).ResponseResult);

        Assert.Empty(await Files(id));
        Assert.False(File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "Images", "delete-a.png")));
        Assert.Equal(0, (await _client.DeleteComplaintAsync(new ComplaintLookupModel { Id = id }, setup.Admin)).ResponseResult);
    }
}
