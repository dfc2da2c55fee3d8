/*
 * Tests the management gRPC service through the shared fixture's channel and database. Request
 * builds a management with one attached document for a given email. Insert signs in a super
 * administrator, adds that management and reads its id back by email, so each test uses its own
 * email. The tests then check stored documents, duplicate and unknown cases, id casing and removal
 * of documents along with their management.
 */
using Google.Protobuf.WellKnownTypes;
using Microsoft.EntityFrameworkCore;
using RMS.Utility.Models.Enums;

namespace RMS.GrpcService.Tests;

[Collection(nameof(ServiceCollection))]
public class ManagementServiceTests(ServiceFixture fixture) {
    private readonly RpcManagement.RpcManagementClient _client = new(fixture.Channel);

    /// <summary>
    /// CreatedBy is a random GUID rather than a signed-in user's id, and every request carries
    /// exactly one document.
    /// </summary>
    private static ManagementRequest Request(string email) => new() {
        FirstName = "Mona", LastName = "Said", EmailAddress = email, MobileNumber = "0100", CreatedBy = Guid.NewGuid().ToString(),
        ManagementDoc = { new ManagementDocModel { DocName = "licence", DocType = ".pdf", DocContent = "content" } },
    };

    private async Task<(Guid Id, Grpc.Core.Metadata Admin)> Insert(string email) {
        // Prefixing the email keeps the admin's account apart from the management record that uses
        // the bare email.
        var admin = await fixture.SignIn($"admin.{email}", RoleTypes.SuperAdministrator);
        // The success message is built from the first and last names in the request.
        Assert.Equal("Successfully added Mona Said", (await _client.InsertManagementAsync(Request(email), admin)).ResponseMessage);
        return (await fixture.Db(db => db.Managements.Where(x => x.EmailAddress == email).Select(x => x.ManagementId).SingleAsync()), admin);
    }

    [Fact]
    public async Task InsertManagement_StoresItWithDocumentsAndRefusesKnownEmail() {
        var (id, admin) = await Insert("insert@management.rms.test");

        // The document's content is stored in its own table, keyed by the management's id.
        Assert.Equal("content", await fixture.Db(db => db.ManagementDocs.Where(x => x.ManagementId == id).Select(x => x.ManageDocContent).SingleAsync()));
        // A second insert with an email that is already stored is answered with a not-added
        // message rather than an RPC error.
        Assert.Equal("Mona Said not added", (await _client.InsertManagementAsync(Request("insert@management.rms.test"), admin)).ResponseMessage);
    }

    [Fact]
    public async Task UpdateManagement_ReplacesFieldsAndDocumentsOrReportsNotFound() {
        var (id, admin) = await Insert("update@management.rms.test");
        var request = Request("updated@management.rms.test");
        request.ManageId = id.ToString();
        request.ManagementDoc[0].DocName = "new";

        Assert.Equal("Successfully update Mona Said", (await _client.UpdateManagementAsync(request, admin)).ResponseMessage);

        // SingleAsync would throw if the update had appended a second document, so this shows the
        // documents were replaced.
        Assert.Equal("new", await fixture.Db(db => db.ManagementDocs.Where(x => x.ManagementId == id).Select(x => x.ManageDocName).SingleAsync()));
        request.ManageId = Guid.NewGuid().ToString();
        // A random GUID matches no management and gets a not-found message.
        Assert.Equal("Mona Said not found", (await _client.UpdateManagementAsync(request, admin)).ResponseMessage);
    }

    [Fact]
    public async Task GetManagementById_ReturnsItOrEmpty() {
        var (id, admin) = await Insert("byid@management.rms.test");

        Assert.Equal("byid@management.rms.test", (await _client.GetManagementByIdAsync(new ManagementLookupModel { ManagementId = id.ToString() }, admin)).EmailAddress);
        // An unknown id gives an empty reply whose ManageId is the empty string.
        Assert.Equal(string.Empty, (await _client.GetManagementByIdAsync(new ManagementLookupModel { ManagementId = Guid.NewGuid().ToString() }, admin)).ManageId);
    }

    [Fact]
    public async Task GetAllManagements_ListsThemWithUpperCaseIds() {
        var (id, admin) = await Insert("all@management.rms.test");

        // The list also holds other tests' managements, so Contains is used, and ids come back in
        // uppercase.
        Assert.Contains((await _client.GetAllManagementsAsync(new Empty(), admin)).ManagementsList_, x => x.ManageId == id.ToString().ToUpper());
    }

    [Fact]
    public async Task GetManagementDocById_ReturnsTheDocument() {
        var (id, admin) = await Insert("doc@management.rms.test");
        var docId = await fixture.Db(db => db.ManagementDocs.Where(x => x.ManagementId == id).Select(x => x.ManageDocId).SingleAsync());

        var doc = await _client.GetManagementDocByIdAsync(new ManagementDocLookUpModel { DocId = docId.ToString() }, admin);

        Assert.Equal(("licence", "content"), (doc.DocName, doc.DocContent));
    }

    [Fact]
    public async Task DeleteManagement_RemovesItAndItsDocumentsOrReportsNotFound() {
        var (id, admin) = await Insert("delete@management.rms.test");
        var lookup = new ManagementLookupModel { ManagementId = id.ToString() };

        Assert.Equal("Successfully removed", (await _client.DeleteManagementAsync(lookup, admin)).ResponseMessage);

        // The management's documents go with it, and the repeated delete then reports Not found.
        Assert.False(await fixture.Db(db => db.ManagementDocs.AnyAsync(x => x.ManagementId == id)));
        Assert.Equal("Not found", (await _client.DeleteManagementAsync(lookup, admin)).ResponseMessage);
    }
}
