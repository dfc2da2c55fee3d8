using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.Utility.Models;

namespace RMS.GrpcService.Services;

public partial class AnnouncementService {
    private readonly AppDbContext _db;
    private readonly AuthConfig _authConfig;

    // The active residence of the domain that the caller (email) works in.
    private Task<Residence?> GetResidence(string email, string domain) {
        return _db.Residences.AsNoTracking().FirstOrDefaultAsync(x => x.ActiveStatus && x.ResDomain == domain);
    }
}
