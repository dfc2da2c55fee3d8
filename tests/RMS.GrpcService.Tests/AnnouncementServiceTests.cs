/*
 * Tests the announcement gRPC service end to end through a client on the shared fixture channel.
 * Each test creates its own residence under a unique domain and signs in with a role token sent as
 * call metadata, so rows left by other tests in the same database do not disturb it. Insert posts
 * one announcement with a single .txt document and reads the stored row back by its email, which
 * gives later tests an id and an attachment to work on. Pushes are checked through the messages
 * the fixture's push receiver recorded.
 */
using Google.Protobuf;
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.HelperSettings;
using RMS.Utility.Models;
using RMS.Utility.Models.Entities;
using RMS.Utility.Models.Enums;

namespace RMS.GrpcService.Tests;

/// <summary>
/// Every class in this xUnit collection shares one ServiceFixture, and with it one server channel,
/// database and push and mail receivers.
/// </summary>
[Collection(nameof(ServiceCollection))]
public class AnnouncementServiceTests(ServiceFixture fixture) {
    private readonly RpcAnnouncement.RpcAnnouncementClient _client = new(fixture.Channel);

    /// <summary>
    /// Stores a residence whose name and ResDomain are the given domain, then signs in that
    /// domain's admin as Administrator. The returned Metadata carries the token and goes with each
    /// call.
    /// </summary>
    private async Task<(Residence Residence, Metadata Admin)> Residence(string domain) {
        var residence = await fixture.Db(async db => {
            var r = new Residence { ResidenceId = Guid.NewGuid(), Name = domain, ResDomain = domain, AppUrl = $"https://{domain}" };
            db.Residences.Add(r);
            await db.SaveChangesAsync();
            return r;
        });
        return (residence, await fixture.SignIn($"admin@{domain}", RoleTypes.Administrator));
    }

    /// <summary>
    /// Carries one user with a device token by default, so the service does not refuse it for
    /// having nobody to notify.
    /// </summary>
    private static AnnouncementRequest Announcement(string domain, string category = Config.Announcement) => new() {
        Email = $"admin@{domain}", Domain = domain, AnnouncementTitle = "Water", AnnouncementDescription = "Off at noon",
        AnnouncementType = "General", AdminMessage = "", RequestCategory = category, Users = { new AnnouncementUser { UserId = 1, UserEmail = "u@x", DeviceToken = "d" } },
    };

    /// <summary>
    /// Residence adds a new row on each call, so every caller passes a fresh domain. The email is
    /// changed so that SingleAsync by email finds exactly this announcement.
    /// </summary>
    private async Task<Announcement> Insert(string domain, string email) {
        var (_, admin) = await Residence(domain);
        var request = Announcement(domain);
        request.Email = email;
        // The file content is read back as "minutes" by the document test.
        request.Documents.Add(new AnnouncementDocument { FileType = ".txt", Documents = ByteString.CopyFromUtf8("minutes") });
        Assert.Equal(Config.Success, (await _client.InsertAnnouncementAsync(request, admin)).Response);
        return await fixture.Db(db => db.Announcements.AsNoTracking().SingleAsync(x => x.Email == email));
    }

    [Fact]
    public async Task InsertAnnouncement_NoticeGivesEachUserRowsForHisOwnUnits() {
        var (residence, admin) = await Residence("notice.rms.test");
        var units = await fixture.Db(async db => {
            var list = new[] { "a@notice.rms.test", "a@notice.rms.test", "b@notice.rms.test" }
                .Select(owner => new Unit { ResId = residence.Id, OwnerEmail = owner, ResidingUnit = true }).ToList();
            db.Units.AddRange(list);
            await db.SaveChangesAsync();
            return list;
        });
        var request = Announcement("notice.rms.test", Config.Notice);
        request.EventDate = "2026-12-31";
        request.StartTime = "10:00";
        request.EndTime = "11:00";
        request.Users.Clear();
        request.Users.Add(new AnnouncementUser { UserId = 11, UserEmail = "a@notice.rms.test", DeviceToken = "device-a" });
        request.Users.Add(new AnnouncementUser { UserId = 12, UserEmail = "b@notice.rms.test", DeviceToken = "device-b" });

        Assert.Equal(Config.Success, (await _client.InsertAnnouncementAsync(request, admin)).Response);

        // Filtering on these three unit ids keeps out Noticeboard rows written by other tests.
        var rows = await fixture.Db(db => db.Noticeboards.AsNoTracking().Where(x => units.Select(u => u.Id).Contains(x.UnitId)).ToListAsync());
        // Order sorts the pairs by UserId, then UnitId, so the expected array is written in that
        // order as well.
        Assert.Equal(new[] { (11, units[0].Id), (11, units[1].Id), (12, units[2].Id) }, rows.Select(x => (x.UserId, x.UnitId)).Order());
        // The push body is the JSON the service posted, so finding a device token in it shows that
        // device was sent the notice.
        Assert.Contains(fixture.Push.Messages, m => m.Contains("device-a"));
        Assert.Contains(fixture.Push.Messages, m => m.Contains("device-b"));
    }

    [Fact]
    public async Task InsertAnnouncement_RefusesNoUsersAndUnknownDomain() {
        var (_, admin) = await Residence("refuse.rms.test");
        var request = Announcement("refuse.rms.test");
        request.Users.Clear();
        Assert.Equal("No person for notified", (await _client.InsertAnnouncementAsync(request, admin)).Response);
        // No residence was ever added for this domain.
        Assert.Equal("No such residence exists!", (await _client.InsertAnnouncementAsync(Announcement("unknown.rms.test"), admin)).Response);
    }

    [Fact]
    public async Task InsertAnnouncement_NeedsTokenOfAnAdministrator() {
        var user = await fixture.SignIn("resident@token.rms.test", RoleTypes.User);

        // ResponseAsync is awaited inside ThrowsAsync, so the RpcException surfaces there and not
        // when the call object is built.
        var refused = await Assert.ThrowsAsync<RpcException>(() => _client.InsertAnnouncementAsync(Announcement("token.rms.test")).ResponseAsync);
        var denied = await Assert.ThrowsAsync<RpcException>(() => _client.InsertAnnouncementAsync(Announcement("token.rms.test"), user).ResponseAsync);

        Assert.Equal(StatusCode.Unauthenticated, refused.StatusCode);
        Assert.Equal(StatusCode.PermissionDenied, denied.StatusCode);
    }

    [Fact]
    public async Task UpdateAnnouncement_ChangesFieldsAddsAndRemovesDocuments() {
        var announcement = await Insert("update.rms.test", "writer@update.rms.test");
        var oldDoc = await fixture.Db(db => db.AnnouncementDocs.SingleAsync(x => x.AnnouncementId == announcement.AnnouncementId));
        var request = new AnnouncementRequest {
            AnnouncementId = announcement.AnnouncementId, Readstatus = true, FeedbackMessage = "Seen", EventDate = "2027-01-02",
            RemoveDocsId = { oldDoc.AttachmentId }, Documents = { new AnnouncementDocument { FileType = ".pdf", Documents = ByteString.CopyFromUtf8("new") } },
        };

        // The update is made with a ManagementAdmin token, a different user and role from the one
        // that inserted.
        Assert.Equal(Config.Success, (await _client.UpdateAnnouncementAsync(request, await fixture.SignIn("admin2@update.rms.test", RoleTypes.ManagementAdmin))).Response);

        var stored = await fixture.Db(db => db.Announcements.AsNoTracking().SingleAsync(x => x.AnnouncementId == announcement.AnnouncementId));
        var docs = await fixture.Db(db => db.AnnouncementDocs.Where(x => x.AnnouncementId == announcement.AnnouncementId).ToListAsync());
        Assert.True(stored.Readstatus);
        Assert.Equal("Seen", stored.FeedbackMessage);
        // EventDate goes in as a text date and is stored as a DateOnly.
        Assert.Equal(new DateOnly(2027, 1, 2), stored.EventDate);
        // Only the new document is left; its stored file name keeps the .pdf extension, and
        // FilePath points at a file holding the sent bytes.
        Assert.Equal(".pdf", Path.GetExtension(Assert.Single(docs).FileName));
        Assert.Equal("new", File.ReadAllText(docs[0].FilePath));
        // An id that matches no row gives the not-found message.
        Assert.Equal("Notice not found!", (await _client.UpdateAnnouncementAsync(new AnnouncementRequest { AnnouncementId = -1 }, await fixture.SignIn("admin3@update.rms.test", RoleTypes.SuperAdministrator))).Response);
    }

    [Fact]
    public async Task GetAnnouncementById_ReturnsTheAnnouncement() {
        var announcement = await Insert("byid.rms.test", "writer@byid.rms.test");

        var response = await _client.GetAnnouncementByIdAsync(new AnnouncementLookupModel { AnnouncementId = announcement.AnnouncementId }, await fixture.SignIn("reader@byid.rms.test", RoleTypes.SuperAdministrator));

        Assert.Equal("Water", response.AnnouncementTitle);
        Assert.Equal(Config.Announcement, response.RequestCategory);
    }

    [Fact]
    public async Task GetAnnouncementByUserId_ListsTheWritersAnnouncementsWithDocuments() {
        await Insert("byuser.rms.test", "writer@byuser.rms.test");

        var response = await _client.GetAnnouncementByUserIdAsync(new AnnouncementRequest { Email = "writer@byuser.rms.test", RequestCategory = Config.Announcement },
            await fixture.SignIn("writer@byuser.rms.test", RoleTypes.User));

        // Each listed announcement carries its documents as Images, here the one .txt file.
        Assert.Equal(".txt", Assert.Single(Assert.Single(response.Announcements).Images).FileType);
    }

    [Fact]
    public async Task GetNoticeByUserId_ListsOnlyTheAskedCategory() {
        await Insert("bynotice.rms.test", "writer@bynotice.rms.test");
        var user = await fixture.SignIn("writer@bynotice.rms.test", RoleTypes.User);

        var notices = await _client.GetNoticeByUserIdAsync(new AnnouncementRequest { Email = "writer@bynotice.rms.test", RequestCategory = Config.Notice }, user);
        var announcements = await _client.GetNoticeByUserIdAsync(new AnnouncementRequest { Email = "writer@bynotice.rms.test", RequestCategory = Config.Announcement }, user);

        Assert.Empty(notices.Announcements);
        Assert.Single(announcements.Announcements);
    }

    [Fact]
    public async Task GetAnnouncementDocById_ReturnsTheStoredFile() {
        var announcement = await Insert("doc.rms.test", "writer@doc.rms.test");
        var doc = await fixture.Db(db => db.AnnouncementDocs.SingleAsync(x => x.AnnouncementId == announcement.AnnouncementId));

        var response = await _client.GetAnnouncementDocByIdAsync(new AnnouncementDocLookupModel { AttachmentId = doc.AttachmentId }, await fixture.SignIn("reader@doc.rms.test", RoleTypes.User));

        Assert.Equal("minutes", File.ReadAllText(response.FilePath));
        Assert.True(response.ActiveStatus);
    }

    [Fact]
    public async Task DeleteAnnouncement_HidesItFromGetAllAndRefusesUnknownId() {
        var first = await Insert("all.rms.test", "first@all.rms.test");
        var admin = await fixture.SignIn("deleter@all.rms.test", RoleTypes.SuperAdministrator);
        var request = Announcement("all.rms.test");
        request.Email = "second@all.rms.test";
        // This second announcement, under another email, is inserted with the SuperAdministrator
        // token and its response is not checked; the count of 2 below confirms it.
        await _client.InsertAnnouncementAsync(request, admin);
        var lookup = new ResAnnouncementLookupModel { Email = "deleter@all.rms.test", Domain = "all.rms.test", State = "0" };
        Assert.Equal(2, (await _client.GetAllAnnouncementsAsync(lookup, admin)).Announcements.Count);

        Assert.Equal(Config.Success, (await _client.DeleteAnnouncementAsync(new AnnouncementLookupModel { AnnouncementId = first.AnnouncementId }, admin)).Response);

        Assert.Equal("second@all.rms.test", Assert.Single((await _client.GetAllAnnouncementsAsync(lookup, admin)).Announcements).Email);
        // The row is still there, so the delete only marks it.
        Assert.Equal("deleter@all.rms.test", (await fixture.Db(db => db.Announcements.SingleAsync(x => x.AnnouncementId == first.AnnouncementId))).UpdatedBy);
        Assert.Equal("Notice not found!", (await _client.DeleteAnnouncementAsync(new AnnouncementLookupModel { AnnouncementId = first.AnnouncementId }, admin)).Response);
    }
}
