/*
 * Tests the committee gRPC service: storing members with an image file, then updating, reading,
 * listing and deleting them. A member is tied to a residence through the unit number in the
 * request, and the image is written under Images in the current directory. Results come back as a
 * ResponseResult of 1 or 0, or as an empty entry when nothing matches.
 */
using Microsoft.EntityFrameworkCore;
using RMS.Utility.Models;
using RMS.Utility.Models.Enums;

namespace RMS.GrpcService.Tests;

[Collection(nameof(ServiceCollection))]
public class CommiteeServiceTests(ServiceFixture fixture) {
    private readonly RpcCommitee.RpcCommiteeClient _client = new(fixture.Channel);
    /// <summary>
    /// Three known bytes as base64, so a stored image file and a returned image string can be
    /// compared exactly.
    /// </summary>
    private static readonly string Image = Convert.ToBase64String([1, 2, 3]);

    /// <summary>
    /// The residence's UnitNumber is the unit a member request names, and its DBIdentifier is what
    /// the member's code is copied from. The task returns the count SaveChangesAsync wrote, not an
    /// id.
    /// </summary>
    private Task<int> Residence(string unitNumber) => fixture.Db(async db => {
        db.Residences.Add(new Residence { ResidenceId = Guid.NewGuid(), Name = unitNumber, UnitNumber = unitNumber, DBIdentifier = $"code-{unitNumber}" });
        return await db.SaveChangesAsync();
    });

    /// <summary>
    /// The Guid file name keeps each test's image file separate in the shared Images folder.
    /// </summary>
    private static CommiteeRequest Member(string unit, string name) => new() {
        ResidenceName = "Palm", Unit = unit, Name = name, Email = $"{name}@rms.test", Mobile = "0100", Position = "Chair",
        ImageName = $"{Guid.NewGuid()}.png", ImageBase64String = Image,
    };

    /// <summary>
    /// A ResponseResult of 1 means stored. The member id is then found by Name, which is unique to
    /// each test.
    /// </summary>
    private async Task<int> Insert(string unit, string name) {
        await Residence(unit);
        Assert.Equal(1, (await _client.InsertCommiteeAsync(Member(unit, name), await fixture.SignIn($"{name}.writer@rms.test", RoleTypes.User))).ResponseResult);
        return await fixture.Db(db => db.commitees.Where(x => x.Name == name).Select(x => x.Id).SingleAsync());
    }

    [Fact]
    public async Task InsertCommitee_StoresMemberOfTheUnitsResidenceAndImage() {
        var id = await Insert("C-1", "insert");

        var member = await fixture.Db(db => db.commitees.SingleAsync(x => x.Id == id));
        Assert.Equal("code-C-1", member.code);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(Directory.GetCurrentDirectory(), "Images", member.ImageName)));
        Assert.Equal(0, (await _client.InsertCommiteeAsync(Member("no-such-unit", "x"), await fixture.SignIn("x.writer@rms.test", RoleTypes.User))).ResponseResult);
    }

    [Fact]
    public async Task UpdateCommitee_ChangesMemberAndRefusesUnknownId() {
        var id = await Insert("C-2", "update");
        var user = await fixture.SignIn("updater@rms.test", RoleTypes.User);
        var request = Member("C-2", "updated");
        request.ComiteeId = id;

        Assert.Equal(1, (await _client.UpdateCommiteeAsync(request, user)).ResponseResult);
        Assert.Equal("updated", await fixture.Db(db => db.commitees.Where(x => x.Id == id).Select(x => x.Name).SingleAsync()));
        request.ComiteeId = -1;
        Assert.Equal(0, (await _client.UpdateCommiteeAsync(request, user)).ResponseResult);
    }

    [Fact]
    public async Task GetCommiteeById_ReturnsMemberWithImageOrEmptyWhenUnknown() {
        var id = await Insert("C-3", "byid");
        var admin = await fixture.SignIn("byid.admin@rms.test", RoleTypes.SuperAdministrator);

        var response = await _client.GetCommiteeByIdAsync(new CommiteeLookupModel { Id = id }, admin);
        var unknown = await _client.GetCommiteeByIdAsync(new CommiteeLookupModel { Id = -1 }, admin);

        Assert.Equal("byid", response.Name);
        Assert.Equal(Image, response.ImageBase64String);
        Assert.Equal(string.Empty, unknown.Name);
    }

    [Fact]
    public async Task GetAllCommitees_ListsResidenceMembersAndEmptyImageWhenFileIsMissing() {
        var id = await Insert("C-4", "all");
        var user = await fixture.SignIn("all.reader@rms.test", RoleTypes.User);
        var member = await fixture.Db(db => db.commitees.SingleAsync(x => x.Id == id));
        File.Delete(Path.Combine(Directory.GetCurrentDirectory(), "Images", member.ImageName));

        var listed = Assert.Single((await _client.GetAllCommiteesAsync(new ResCommiteeLookupModel { UnitNumber = "C-4" }, user)).Commitees);
        var unknown = Assert.Single((await _client.GetAllCommiteesAsync(new ResCommiteeLookupModel { UnitNumber = "none" }, user)).Commitees);

        Assert.Equal(id, listed.ComiteeId);
        Assert.Equal(string.Empty, listed.ImageBase64String);
        Assert.Equal(0, unknown.ComiteeId);
    }

    [Fact]
    public async Task DeleteCommitee_RemovesRowAndImage() {
        var id = await Insert("C-5", "delete");
        var admin = await fixture.SignIn("delete.admin@rms.test", RoleTypes.Administrator);
        var member = await fixture.Db(db => db.commitees.SingleAsync(x => x.Id == id));

        Assert.Equal(1, (await _client.DeleteCommiteeAsync(new CommiteeLookupModel { Id = id }, admin)).ResponseResult);

        Assert.False(File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "Images", member.ImageName)));
        Assert.Equal(0, (await _client.DeleteCommiteeAsync(new CommiteeLookupModel { Id = id }, admin)).ResponseResult);
    }
}
