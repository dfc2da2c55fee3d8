/*
 * Exercises the inquiry gRPC service end to end over the shared fixture's channel. Each test calls
 * Insert with its own name. Insert seeds a residence straight into the database, signs in a super
 * administrator, adds one inquiry through the service and reads back its generated id by that
 * name. The test then drives the RPC it covers with those values and checks response messages,
 * stored rows or returned fields.
 */
using Microsoft.EntityFrameworkCore;
using RMS.Utility.Models;
using RMS.Utility.Models.Enums;

namespace RMS.GrpcService.Tests;

[Collection(nameof(ServiceCollection))]
public class InquiryServiceTests(ServiceFixture fixture) {
    private readonly RpcInquiry.RpcInquiryClient _client = new(fixture.Channel);
    /// <summary>
    /// A fresh GUID made once per class and never stored, so lookups with it stand for an id the
    /// service cannot find.
    /// </summary>
    private static readonly string Unknown = Guid.NewGuid().ToString();

    private async Task<(string Residence, string Inquiry, Grpc.Core.Metadata Admin)> Insert(string name) {
        var residence = Guid.NewGuid();
        // The residence is written directly rather than through a service, so the inquiry has a
        // property to point at.
        await fixture.Db(db => {
            db.Residences.Add(new Residence { ResidenceId = residence, Name = name });
            return db.SaveChangesAsync();
        });
        // The admin's email is built from name, so each test signs in with a different address.
        var admin = await fixture.SignIn($"{name}@inquiry.rms.test", RoleTypes.SuperAdministrator);
        var request = new InquiryRequest { PropertyBeingInquiredFor = residence.ToString(), Name = name, Email = "ask@rms.test", Phone = "0100", Message = "Free flat?" };
        Assert.Equal($"Successfully added {residence}", (await _client.InsertInquiryAsync(request, admin)).ResponseMessage);
        // SingleAsync relies on name being unique across the tests sharing this database; reusing
        // a name in another test would make it throw.
        var id = await fixture.Db(db => db.Inquirys.Where(x => x.Name == name).Select(x => x.InquiryId).SingleAsync());
        return (residence.ToString(), id.ToString(), admin);
    }

    [Fact]
    public async Task InsertInquiry_StoresUnreadInquiryOrAsksForProperty() {
        var (_, id, admin) = await Insert("insert");

        Assert.False(await fixture.Db(db => db.Inquirys.Where(x => x.InquiryId == Guid.Parse(id)).Select(x => x.Read).SingleAsync()));
        // A request with no property is answered with a message rather than an RPC error.
        Assert.Equal("No property information was given", (await _client.InsertInquiryAsync(new InquiryRequest(), admin)).ResponseMessage);
    }

    [Fact]
    public async Task UpdateInquiry_ChangesInquiryAndReportsUnknownId() {
        var (residence, id, admin) = await Insert("update");
        var request = new InquiryRequest { InquiryId = id, PropertyBeingInquiredFor = residence, Name = "renamed", Email = "e", Phone = "p", Message = "m", IsRead = true };

        Assert.Equal($"Successfully updated {residence}", (await _client.UpdateInquiryAsync(request, admin)).ResponseMessage);
        // Reading the inquiry back shows that the IsRead flag sent in the update was stored.
        Assert.True((await _client.GetInquiryByIdAsync(new InquiryLookupModel { InquiryId = id }, admin)).IsRead);
        request.InquiryId = Unknown;
        Assert.Equal("Inquiry not found", (await _client.UpdateInquiryAsync(request, admin)).ResponseMessage);
    }

    [Fact]
    public async Task GetInquiryById_ReturnsUpperCaseIdsOrEmpty() {
        var (residence, id, admin) = await Insert("byid");

        var response = await _client.GetInquiryByIdAsync(new InquiryLookupModel { InquiryId = id }, admin);

        // Guid.ToString yields lowercase digits while the service answers with uppercase ones,
        // hence the ToUpper calls.
        Assert.Equal(id.ToUpper(), response.InquiryId);
        Assert.Equal(residence.ToUpper(), response.PropertyBeingInquiredFor);
        // An unknown id yields an empty reply rather than an error, so its InquiryId is the empty
        // string.
        Assert.Equal(string.Empty, (await _client.GetInquiryByIdAsync(new InquiryLookupModel { InquiryId = Unknown }, admin)).InquiryId);
    }

    [Fact]
    public async Task GetAllInquirys_ListsTheResidencesInquiries() {
        var (residence, id, admin) = await Insert("all");

        // The residence is new, so exactly one inquiry is expected, and an id that matches no
        // residence gives an empty list.
        Assert.Equal(id.ToUpper(), Assert.Single((await _client.GetAllInquirysAsync(new ResInquiryLookupModel { ResidenceId = residence }, admin)).InquirysList_).InquiryId);
        Assert.Empty((await _client.GetAllInquirysAsync(new ResInquiryLookupModel { ResidenceId = Unknown }, admin)).InquirysList_);
    }

    [Fact]
    public async Task DeleteInquiry_RemovesItAndReportsUnknownOrBlankId() {
        var (_, id, admin) = await Insert("delete");

        Assert.Equal("Successfully removed", (await _client.DeleteInquiryAsync(new InquiryLookupModel { InquiryId = id }, admin)).ResponseMessage);
        // Deleting the same id again reports it as not found, and a lookup with no id at all gets
        // its own message.
        Assert.Equal("Inquiry not found", (await _client.DeleteInquiryAsync(new InquiryLookupModel { InquiryId = id }, admin)).ResponseMessage);
        Assert.Equal("No information was given for deletion", (await _client.DeleteInquiryAsync(new InquiryLookupModel(), admin)).ResponseMessage);
    }
}
