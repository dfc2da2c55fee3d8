using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.Utility.Models;
using RMS.Utility.Models.Entities;

namespace RMS.GrpcService.Services;

public partial class AuthenticationService {
    private readonly AppDbContext _db;
    private readonly AuthConfig _authConfig;

    private Task<User?> GetUserByEmail(string email) {
        return _db.Users.Include(x => x.Residence).FirstOrDefaultAsync(x => x.Email == email);
    }
}
