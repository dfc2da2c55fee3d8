/*
 * Exercises the technician gRPC service end to end. Each test inserts technicians through
 * InsertTechnicianAsync as a freshly signed-in administrator, then checks the outcome through
 * further RPCs and by reading tables directly. The name passed to Request becomes the technician's
 * email, first name and only document name, so each test uses distinct names to keep clear of rows
 * that other tests leave in the shared database. Insert joins two identifiers: the insert RPC
 * answers with a TechnicianID, but most lookups take the account id, which Insert reads back from
 * the Technicians table.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using RMS.Utility.Models;
using RMS.Utility.Models.Enums;

namespace RMS.GrpcService.Tests;

[Collection(nameof(ServiceCollection))]
public class TechnicianServiceTests(ServiceFixture fixture) {
    private readonly RpcTechnician.RpcTechnicianClient _client = new(fixture.Channel);
    /// <summary>
    /// One small fixed payload serves as both photo and document, so what reads return can be
    /// compared with it exactly.
    /// </summary>
    private static readonly string Photo = Convert.ToBase64String([1, 2, 3]);

    private static TechnicianRequest Request(string name, string status = "", DateTime? hired = null) => new() {
        Email = $"{name}@technician.rms.test", Firstname = name, Lastname = "Tech", Status = status, Image = Photo,
        DateHired = (hired ?? DateTime.UtcNow).ToTimestamp(), BirthDate = new DateTime(1990, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToTimestamp(),
        Documents = { new TechnicianDocsModel { Name = $"{name}-id", Extension = ".pdf", Image = Photo } },
    };

    // A technician inserted by a new administrator; returns his account id and the administrator's headers.
    private async Task<(int AccountId, Metadata Admin)> Insert(TechnicianRequest request) {
        // The admin's email embeds the first name, so Insert calls with different names never try
        // to create the same admin account twice.
        var admin = await fixture.SignIn($"admin-{request.Firstname}@technician.rms.test", RoleTypes.Administrator);
        var id = (await _client.InsertTechnicianAsync(request, admin)).TechnicianID;
        // SingleAsync fails the test unless exactly one technician row has the returned id.
        return (await fixture.Db(db => db.Technicians.Where(x => x.TechnicianID == id).Select(x => x.AccountId).SingleAsync()), admin);
    }

    [Fact]
    public async Task InsertTechnician_CreatesPendingTechnicianWithAccountAndDocuments() {
        var (accountId, admin) = await Insert(Request("insert"));

        var account = await fixture.Db(db => db.Users.SingleAsync(x => x.Id == accountId));
        // The account created for the technician gets his email and the Technician role.
        Assert.Equal(("insert@technician.rms.test", (int)RoleTypes.Technician), (account.Email, account.RoleId));
        var pending = await _client.GetPendingTechnicianByIdAsync(new() { AccountId = accountId }, admin);
        var listed = Assert.Single(pending.TechnicianList);
        Assert.Equal(["insert-id"], listed.Documents.Select(x => x.Name));
        var auth = new RpcAuthentication.RpcAuthenticationClient(fixture.Channel);
        // Before any password is set, the empty password is refused in the response body, not
        // through an RPC error; after ResetPassword the new password yields a token.
        Assert.Equal("invalid credentials", (await auth.AppWorkerAuthenticateAsync(new AuthenticationRequest { Email = account.Email, Password = "" })).Response);
        await auth.ResetPasswordAsync(new ResetPasswordRequest { Email = account.Email, NewPassword = "fresh" });
        Assert.NotEmpty((await auth.AppWorkerAuthenticateAsync(new AuthenticationRequest { Email = account.Email, Password = "fresh", CurrentDate = "2026-12-24T10:00:00" })).AccessJwt);
    }

    [Fact]
    public async Task InsertTechnician_ByAManagementAdminIsManagedByHisManagement() {
        var admin = await fixture.SignIn("manager@technician.rms.test", RoleTypes.ManagementAdmin);
        // A Management row for the signed-in admin's account is what the insert links the
        // technician to.
        var management = await fixture.Db(async db => {
            var account = await db.Users.SingleAsync(x => x.Email == "manager@technician.rms.test");
            var added = db.Managements.Add(new Management { AccountId = account.Id }).Entity;
            await db.SaveChangesAsync();
            return added;
        });

        var id = (await _client.InsertTechnicianAsync(Request("managed"), admin)).TechnicianID;

        // For a ManagementAdmin, ManagedBy holds the ManagementId as a string, not the admin's
        // user id.
        Assert.Equal(management.ManagementId.ToString(), await fixture.Db(db => db.Technicians.Where(x => x.TechnicianID == id).Select(x => x.ManagedBy).SingleAsync()));
    }

    [Fact]
    public async Task StatusUpdateTechnician_ApprovalMailsAndActivatesCancellationMailsAndRemoves() {
        var (approvedId, admin) = await Insert(Request("approve"));
        var (cancelledId, _) = await Insert(Request("cancel"));

        // The status comes in padded and upper case here and in lower case below, so the service
        // is expected to match it ignoring case and surrounding spaces.
        var approved = await _client.StatusUpdateTechnicianAsync(new TechnicianRequest { Email = "approve@technician.rms.test", Status = " APPROVED " }, admin);
        var cancelled = await _client.StatusUpdateTechnicianAsync(new TechnicianRequest { Email = "cancel@technician.rms.test", Status = "cancelled" }, admin);

        Assert.StartsWith("Technician's request has been approved", approved.SuccessDetails);
        Assert.StartsWith("Technician's request has been cancelled", cancelled.SuccessDetails);
        // Each mail must name the technician's address and the outcome.
        await fixture.Smtp.WaitFor(m => m.Contains("approve@technician.rms.test") && m.Contains("has been approved"));
        await fixture.Smtp.WaitFor(m => m.Contains("cancel@technician.rms.test") && m.Contains("has been cancelled"));
        Assert.Equal(approvedId, Assert.Single((await _client.GetActiveTechnicianByIdAsync(new() { AccountId = approvedId }, admin)).TechnicianList).AccountId);
        // Cancelling removes the technician row instead of keeping it with a new status.
        Assert.False(await fixture.Db(db => db.Technicians.AnyAsync(x => x.AccountId == cancelledId)));
        // With the cancelled technician gone, a further status update on his email is answered
        // through ErrorDetails.
        var unknown = await _client.StatusUpdateTechnicianAsync(new TechnicianRequest { Email = "cancel@technician.rms.test", Status = "approved" }, admin);
        Assert.Equal("Provided email address is either deactivated or does not exists", unknown.ErrorDetails);
    }

    [Fact]
    public async Task GetCompleteTechnicianById_ListsCompletedTechnicians() {
        // A status given at insert decides the list the technician appears in; here "complete"
        // puts him in the complete list.
        var (accountId, admin) = await Insert(Request("complete", "complete"));

        Assert.Equal(accountId, Assert.Single((await _client.GetCompleteTechnicianByIdAsync(new() { AccountId = accountId }, admin)).TechnicianList).AccountId);
    }

    [Fact]
    public async Task UpdateTechnician_ChangesDetailsAndReplacesDocuments() {
        var (accountId, admin) = await Insert(Request("update"));
        // A fresh request with the same name keeps email and document name; AccountId picks the
        // technician to change.
        var request = Request("update");
        request.AccountId = accountId;
        request.Lastname = "Changed";
        request.Documents[0].Name = "update-licence";

        await _client.UpdateTechnicianAsync(request, admin);

        var technician = await _client.GetTechnicianByIdAsync(new TechnicianLookupModel { AccountId = accountId }, admin);
        Assert.Equal("Changed", technician.Lastname);
        // Exactly one document, the renamed one, remains, so the update replaces the documents
        // rather than adding to them.
        Assert.Equal(["update-licence"], technician.Documents.Select(x => x.Name));
    }

    [Fact]
    public async Task ViewTechnicianById_ReturnsTheNamedDocument() {
        var (accountId, admin) = await Insert(Request("view"));

        // The document is looked up by account id and document name together.
        var doc = await _client.ViewTechnicianByIdAsync(new TechnicianLookupModel { AccountId = accountId, Name = "view-id" }, admin);

        Assert.Equal((".pdf", Photo), (doc.Extension, doc.Image));
    }

    [Fact]
    public async Task GetAllTechnicians_ListsEveryStatus() {
        var (pendingId, admin) = await Insert(Request("all-pending"));
        // The capitalised "Complete" here differs from "complete" used elsewhere; both inserts
        // must still show up in the full list.
        var (completeId, _) = await Insert(Request("all-complete", "Complete"));

        var ids = (await _client.GetAllTechniciansAsync(new Empty(), admin)).TechnicianList.Select(x => x.AccountId);

        Assert.Contains(pendingId, ids);
        Assert.Contains(completeId, ids);
    }

    [Fact]
    public async Task GetAllTechniciansFilter_ByMonthLeavesOutTechnicianHiredInAnotherMonth() {
        var admin = await fixture.SignIn("admin-filter@technician.rms.test", RoleTypes.Administrator);
        var march = new DateTime(2026, 3, 10, 0, 0, 0, DateTimeKind.Utc);
        await _client.InsertTechnicianAsync(Request("march", hired: march), admin);
        await _client.InsertTechnicianAsync(Request("april", hired: march.AddMonths(1)), admin);
        // Here ManagedBy is the administrator's user id as a string, unlike the ManagementId used
        // for a ManagementAdmin.
        var managedBy = (await fixture.Db(db => db.Users.SingleAsync(x => x.Email == "admin-filter@technician.rms.test"))).Id.ToString();

        var all = await _client.GetAllTechniciansFilterAsync(new TechnicianRequest { ManagedBy = managedBy }, admin);
        // CustomDate lies five days into the first hire's month, so the Month filter on Date Hired
        // keeps "march" and drops "april", hired one month later; without filter fields both are
        // listed.
        var month = await _client.GetAllTechniciansFilterAsync(new TechnicianRequest { ManagedBy = managedBy, Search = "Date Hired", Filter = "Month", CustomDate = march.AddDays(5).ToTimestamp() }, admin);

        Assert.Equal(2, all.TechnicianList.Count);
        Assert.Equal(["march"], month.TechnicianList.Select(x => x.Firstname));
    }

    [Fact]
    public async Task DeleteTechnician_RemovesTechnicianAndDocuments() {
        var (accountId, admin) = await Insert(Request("delete"));

        // Deleting the technician also deletes his documents.
        Assert.Equal("Technician removed successfully.", (await _client.DeleteTechnicianAsync(new TechnicianLookupModel { AccountId = accountId }, admin)).SuccessDetails);

        Assert.False(await fixture.Db(db => db.Technicians.AnyAsync(x => x.AccountId == accountId)));
        Assert.False(await fixture.Db(db => db.TechnicianDocs.AnyAsync(x => x.AccountId == accountId)));
    }

    [Fact]
    public async Task DeleteTechnicianDocument_RemovesDocumentOnce() {
        var (accountId, admin) = await Insert(Request("delete-doc"));
        var lookup = new TechnicianLookupModel { AccountId = accountId, Name = "delete-doc-id" };

        Assert.Equal("Document removed successfully.", (await _client.DeleteTechnicianDocumentAsync(lookup, admin)).SuccessDetails);
        // A second delete of the same document finds nothing and answers through ErrorDetails.
        Assert.Equal("Document not found.", (await _client.DeleteTechnicianDocumentAsync(lookup, admin)).ErrorDetails);
    }

    [Fact]
    public async Task GetTechnicianImageAndDoc_ReturnStoredBytesAndRefuseUnknownAccount() {
        var (accountId, admin) = await Insert(Request("image"));

        Assert.Equal(Photo, (await _client.GetTechnicianImageByAccountIdAsync(new TechnicianImageRequest { AccountId = accountId }, admin)).Image);
        Assert.Equal(Photo, (await _client.GetTechnicianDocByAccountIdAsync(new TechnicianImageRequest { AccountId = accountId, Name = "image-id" }, admin)).Image);
        // An unknown account (-1) and an unknown document name on a valid account both get the
        // same "Invalid account id." answer.
        Assert.Equal("Invalid account id.", (await _client.GetTechnicianImageByAccountIdAsync(new TechnicianImageRequest { AccountId = -1 }, admin)).ErrorDetails);
        Assert.Equal("Invalid account id.", (await _client.GetTechnicianDocByAccountIdAsync(new TechnicianImageRequest { AccountId = accountId, Name = "x" }, admin)).ErrorDetails);
    }
}
