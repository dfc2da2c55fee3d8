/*
 * Inserts and updates committee members from a CommiteeRequest. Each call runs on its own
 * AppDbContext, built from Config.Settings rather than taken from the request. Fill looks up the
 * residence by unit number, copies the fields and writes any image file. When no residence has the
 * unit, both operations return 0 without saving.
 */
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService;
using RMS.GrpcService.Context;
using RMS.GrpcService.HelperSettings;

namespace RMS.Utility.Models.Commitee;

// Writes committee members and their images (<cwd>/Images/<ImageName>); 1 when saved, 0 otherwise.
public static class CommiteeOperations {
    private static string ImagePath(string imageName) => Path.Combine(Directory.GetCurrentDirectory() + "/Images/", imageName);

    /// <summary>
    /// Built with new, so it is not the request's tracked context; OnConfiguring still adds the
    /// EXEC rewriter.
    /// </summary>
    private static AppDbContext NewContext() =>
        new(new DbContextOptionsBuilder<AppDbContext>().UseNpgsql(Config.Settings.GetConnectionString("DefaultConnection")).Options);

    public static async Task<int> CommiteeInsertOperation(this CommiteeRequest request) {
        await using var db = NewContext();
        var member = new CommiteeMember();
        if (!await Fill(member, request, db))
            return 0;
        db.commitees.Add(member);
        // 1 only when exactly one row is written.
        return await db.SaveChangesAsync() == 1 ? 1 : 0;
    }

    public static async Task<int> CommiteeUpdateOperation(this CommiteeRequest request) {
        await using var db = NewContext();
        var member = await db.commitees.FirstOrDefaultAsync(x => x.Id == request.ComiteeId);
        if (member == null || !await Fill(member, request, db))
            return 0;
        // Returns 1 even when nothing changed and SaveChanges writes no rows.
        await db.SaveChangesAsync();
        return 1;
    }

    // The member's residence is the one that holds the unit number.
    private static async Task<bool> Fill(CommiteeMember member, CommiteeRequest request, AppDbContext db) {
        // When several residences share the unit number, the first one found is used.
        var residence = await db.Residences.FirstOrDefaultAsync(x => x.UnitNumber == request.Unit);
        if (residence == null)
            return false;
        member.code = residence.DBIdentifier;
        member.ResidenceName = request.ResidenceName;
        member.Unit = request.Unit;
        member.Name = request.Name;
        member.Email = request.Email;
        member.Mobile = request.Mobile;
        member.Position = request.Position;
        // The image is written to disk before the row is saved. ImageName is taken from the
        // request either way.
        if (!string.IsNullOrEmpty(request.ImageBase64String)) {
            Directory.CreateDirectory(Directory.GetCurrentDirectory() + "/Images/");
            await File.WriteAllBytesAsync(ImagePath(request.ImageName), Convert.FromBase64String(request.ImageBase64String));
        }
        member.ImageName = request.ImageName;
        return true;
    }
}
