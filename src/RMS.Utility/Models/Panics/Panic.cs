using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.Utility.Models.Enums;

namespace RMS.Utility.Models.Panics;

public class Panic {
    public int Id { get; set; }
    public PanicTypes PanicType { get; set; }
    public DateTime CreationDate { get; set; }
    public int ResId { get; set; }
    public int UserId { get; set; }

    // Saves this alarm and returns its new id.
    public async Task<int> Insert(AppDbContext db) {
        db.Panics.Add(this);
        await db.SaveChangesAsync();
        return Id;
    }

    public static Task<List<Panic>> GetAll(AppDbContext db) => db.Panics.ToListAsync();

    public static Task<Panic?> GetById(int id, AppDbContext db) => db.Panics.FirstOrDefaultAsync(x => x.Id == id);

    public static Task<int> DeleteById(int id, AppDbContext db) => db.Panics.Where(x => x.Id == id).ExecuteDeleteAsync();
}
