/*
 * Integration tests for the document-banner gRPC calls, run through the shared fixture's channel
 * and database. Insert creates a residence, signs in a management admin and stores one banner with
 * one document, then finds the banner's id by its title. Each test passes a distinct name, so
 * lookups by title or path never meet another test's rows. The tests then read, page, update or
 * delete that banner and check both the responses and the rows left in the database.
 */
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Protos;
using RMS.Utility.Models;
using static RMS.Utility.AppConstant;
using RMS.Utility.Models.Enums;

namespace RMS.GrpcService.Tests;

[Collection(nameof(ServiceCollection))]
public class DocBannerServiceTests(ServiceFixture fixture) {
    private readonly RpcDocBanner.RpcDocBannerClient _client = new(fixture.Channel);

    /// <summary>
    /// A document whose path and name both come from the given name, so tests can recognise it
    /// after a round trip.
    /// </summary>
    private static DocBannerDocsModel Doc(string name) => new() { Path = $"/banners/{name}", Name = name, Type = "pdf" };

    // A residence, an admin and a banner "<name>" of that residence with one document; the banner's id.
    private async Task<(int Residence, int Banner, Grpc.Core.Metadata Admin)> Insert(string name) {
        var admin = await fixture.SignIn($"{name}@banner.rms.test", RoleTypes.ManagementAdmin);
        var residence = (await fixture.AddResidence(name)).Id;
        var request = new DocBannerRequest { Title = name, ResidenceId = residence, IsActive = true, Document = { Doc($"{name}.pdf") } };
        Assert.Equal(ResultConstant.SUCCESS, (await _client.InsertDocBannerAsync(request, admin)).Result);
        return (residence, await fixture.Db(db => db.TbDocBanner.Where(x => x.Title == name).Select(x => x.ID).SingleAsync()), admin);
    }

    [Fact]
    public async Task InsertDocBanner_StoresBannerWithDocsOrReportsUnknownResidence() {
        var (_, banner, admin) = await Insert("insert");

        var doc = await fixture.Db(db => db.TbDocBannerDocs.SingleAsync(x => x.DocBannerID == banner));
        Assert.Equal("/banners/insert.pdf", doc.Path);
        // Residence id -1 matches no residence, so the insert is expected to answer
        // RECORD_NOT_FOUND.
        var unknown = await _client.InsertDocBannerAsync(new DocBannerRequest { Title = "x", ResidenceId = -1 }, admin);
        Assert.Equal(MessageConstant.RECORD_NOT_FOUND, unknown.Message);
    }

    [Fact]
    public async Task UpdateDocBanner_ChangesBannerUpdatesKnownDocsAndAddsNewOnes() {
        var (residence, banner, admin) = await Insert("update");
        var docId = await fixture.Db(db => db.TbDocBannerDocs.Where(x => x.DocBannerID == banner).Select(x => x.ID).SingleAsync());
        var changed = Doc("changed.pdf");
        // Giving the changed document the stored id makes it an edit of the existing row, while
        // the second document has no id and is expected to be added.
        changed.Id = docId;

        var request = new DocBannerRequest { Id = banner, Title = "updated", ResidenceId = residence, IsActive = true, Document = { changed, Doc("added.pdf") } };
        Assert.Equal(ResultConstant.SUCCESS, (await _client.UpdateDocBannerAsync(request, admin)).Result);

        var read = await _client.GetDocBannerByIdAsync(new DocBannerLookupModel { Id = banner }, admin);
        // Names are sorted before joining so the check does not depend on the order in which the
        // documents come back.
        Assert.Equal(("updated", "added.pdf changed.pdf"), (read.Title, string.Join(" ", read.Document.Select(x => x.Name).Order())));
        request.Id = -1;
        Assert.Equal(ResultConstant.FAIL, (await _client.UpdateDocBannerAsync(request, admin)).Result);
    }

    [Fact]
    public async Task GetDocBannerById_AndDocById_ReadBannerAndActiveDoc() {
        var (residence, banner, admin) = await Insert("get");

        var read = await _client.GetDocBannerByIdAsync(new DocBannerLookupModel { Id = banner }, admin);
        var doc = await _client.GetDocBannerDocByIdAsync(new DocBannerDocLookupModel { Id = read.Document[0].Id }, admin);

        Assert.Equal((residence, "get.pdf"), (read.ResidenceId, doc.Name));
        // An unknown id returns a default message, recognisable by Id 0.
        Assert.Equal(0, (await _client.GetDocBannerByIdAsync(new DocBannerLookupModel { Id = -1 }, admin)).Id);
    }

    [Fact]
    public async Task GetAllDocBanners_PagesTheResidencesBanners() {
        var (residence, _, admin) = await Insert("all");
        await fixture.Db(db => {
            // Together with the banner from Insert, the residence now holds three banners.
            db.TbDocBanner.AddRange(new DocBanner { Title = "all-2", ResidenceId = residence }, new DocBanner { Title = "all-3", ResidenceId = residence });
            return db.SaveChangesAsync();
        });

        var page = await _client.GetAllDocBannersAsync(new ResDocBannerLookupModel { ResidenceId = residence, CurrentPageIndex = 2, PageSize = 2 }, admin);

        // Three banners at two per page give two pages, which is what TotalCount is expected to
        // hold, and page 2 carries the one left over.
        Assert.Equal(2, page.TotalCount);
        Assert.Single(page.DocBannersList_);
    }

    [Fact]
    public async Task DeleteDocBanner_RemovesBannerDocsAndLocalPathAndReportsSuccess() {
        var (_, banner, admin) = await Insert("delete");
        await fixture.Db(db => {
            // A local-path row tied to the banner by UniqueId and the table tag "Dock_Banner"; the
            // delete is expected to remove it along with the banner.
            db.TbAccidentLocalPath.Add(new AccidentLocalPath { TableFor = "Dock_Banner", UniqueId = banner });
            return db.SaveChangesAsync();
        });

        Assert.Equal(ResultConstant.SUCCESS, (await _client.DeleteDocBannerAsync(new DocBannerLookupModel { Id = banner }, admin)).Result);

        Assert.False(await fixture.Db(async db => await db.TbDocBanner.AnyAsync(x => x.ID == banner) || await db.TbAccidentLocalPath.AnyAsync(x => x.UniqueId == banner && x.TableFor == "Dock_Banner")));
        // Deleting the same id again fails because the banner is gone.
        Assert.Equal(ResultConstant.FAIL, (await _client.DeleteDocBannerAsync(new DocBannerLookupModel { Id = banner }, admin)).Result);
    }
}
