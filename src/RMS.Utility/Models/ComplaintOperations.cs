using Microsoft.EntityFrameworkCore;
using RMS.GrpcService;
using RMS.GrpcService.Context;

namespace RMS.Utility.Models;

// Writes complaints through the request's own AppDbContext, so that the service's context sees and tracks them.
public static class ComplaintOperations {
    private static AppDbContext Db => new HttpContextAccessor().HttpContext!.RequestServices.GetRequiredService<AppDbContext>();

    // The complaint of a unit of the residence account named by Username; the saved-row count (0 when no user has the unit).
    public static async Task<int> ComplaintInsertOperation(this ComplaintRequest request) {
        var db = Db;
        var residence = await db.Residences.FirstAsync(x => x.UserName == request.Username);
        var user = await db.Users.FirstOrDefaultAsync(x => x.UnitCode == request.UnitNumber);
        if (user == null) return 0;
        var complaint = new Complaint {
            Residence = residence,
            DBIdentifier = residence.DBIdentifier,
            ResidenceName = residence.Name,
            User = user,
            Username = request.Username,
            UnitNumber = request.UnitNumber,
            SubmittedDate = Convert.ToDateTime(request.SubmittedDate),
            CreatedDate = DateTime.UtcNow.ToString(),
        };
        Fill(complaint, request);
        db.Complaints.Add(complaint);
        await SaveFiles(request);
        return await db.SaveChangesAsync();
    }

    public static Task<Complaint?> ComplaintExists(this ComplaintRequest request) =>
        Db.Complaints.FirstOrDefaultAsync(x => x.Id == request.ComplaintId);

    public static async Task<int> ComplaintUpdateOperation(this ComplaintRequest request) {
        var db = Db;
        var complaint = await db.Complaints.FirstAsync(x => x.Id == request.ComplaintId);
        Fill(complaint, request);
        complaint.ModifiedDate = DateTime.UtcNow.ToString();
        // A resolved complaint counts as resolved within 60 days of its submission or after them.
        var days = complaint.IsResolved && DateTime.TryParse(complaint.ResolvedDate, out var resolved) ? (resolved - complaint.SubmittedDate).TotalDays : (double?)null;
        complaint.ResoveCountNotOver60 = days <= 60;
        complaint.ResoveCountOver60 = days > 60;
        await SaveFiles(request);
        return await db.SaveChangesAsync();
    }

    private static void Fill(Complaint complaint, ComplaintRequest request) {
        complaint.Ward = request.Ward;
        complaint.Category = request.Category;
        complaint.Type = request.Type;
        complaint.Location = request.Location;
        complaint.Description = request.Description;
        complaint.IsResolved = request.IsResolved;
        complaint.ResolvedReason = request.ResolvedReason;
        complaint.ResolvedDate = request.ResolvedDate;
        complaint.IsReOpen = request.IsReOpen;
        complaint.ReOpenedReason = request.ReOpenedReason;
        complaint.ReOpenedDate = request.ReOpenedDate;
    }

    // Uploaded files go to <cwd>/Images/<ModifiedFileName>, where the service reads them.
    private static async Task SaveFiles(ComplaintRequest request) {
        Directory.CreateDirectory(Directory.GetCurrentDirectory() + "/Images/");
        foreach (var doc in request.ComplaintDocs.Where(x => !string.IsNullOrEmpty(x.ImageBase64String)))
            await File.WriteAllBytesAsync(Path.Combine(Directory.GetCurrentDirectory() + "/Images/", Path.GetFileName(doc.ModifiedFileName)), Convert.FromBase64String(doc.ImageBase64String));
    }

    // The file's content as base64; empty when there is no such file.
    public static async Task<string> ConvertBase64(this string filePath) =>
        File.Exists(filePath) ? Convert.ToBase64String(await File.ReadAllBytesAsync(filePath)) : string.Empty;
}
