/*
 * Gathers the users and unit ids that belong to one user, unit, building or residence and returns
 * them in an OwnerTenantIfo. A user's unit is matched by his email, a unit's users by its owner
 * email, and a building's or residence's users by the id stored on the user rows. Only the user
 * and unit queries fill UnitId and User; the building and residence results leave them at 0 and
 * null.
 */
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.Utility.Models;

namespace RMS.GrpcService.Utility;

// The units and the users (owners and tenants) of a user, a unit, a building or a residence.
public class OwnerTenantIfo {
    public int UnitId { get; set; }
    public User? User { get; set; }
    public List<int> Units { get; set; } = [];
    public List<User> Users { get; set; } = [];
}

// A unit's users are those whose email the unit names as its owner's.
public static class ValuesHelper {
    /// <summary>
    /// FirstAsync throws when no user has this id. Sorting descending on ResidingUnit puts a
    /// residing unit (true) ahead of the others, so that one is picked when he owns several. With
    /// no unit, FirstOrDefaultAsync gives 0, and Units becomes a one-item list holding that 0.
    /// </summary>
    public static async Task<OwnerTenantIfo> UserDetails(int type, int userId, AppDbContext db) {
        var user = await db.Users.FirstAsync(x => x.Id == userId);
        var unitId = await db.Units.Where(x => x.OwnerEmail == user.Email).OrderByDescending(x => x.ResidingUnit).Select(x => x.Id).FirstOrDefaultAsync();
        return new OwnerTenantIfo { User = user, UnitId = unitId, Units = [unitId], Users = [user] };
    }

    public static async Task<OwnerTenantIfo> UnitDetails(Unit unit, AppDbContext db) =>
        new() { UnitId = unit.Id, Units = [unit.Id], Users = await db.Users.Where(x => x.Email == unit.OwnerEmail).ToListAsync() };

    /// <summary>
    /// Units and users are queried separately: users come from the BuildingId on the user rows, not
    /// from owner emails.
    /// </summary>
    public static async Task<OwnerTenantIfo> BuildingDetails(Building building, AppDbContext db) => new() {
        Units = await db.Units.Where(x => x.BuildingId == building.Id).Select(x => x.Id).ToListAsync(),
        Users = await db.Users.Where(x => x.BuildingId == building.Id).ToListAsync(),
    };

    /// <summary>
    /// Same as BuildingDetails, with ResId on units and ResidenceId on users.
    /// </summary>
    public static async Task<OwnerTenantIfo> ResidenceDetails(Residence residence, AppDbContext db) => new() {
        Units = await db.Units.Where(x => x.ResId == residence.Id).Select(x => x.Id).ToListAsync(),
        Users = await db.Users.Where(x => x.ResidenceId == residence.Id).ToListAsync(),
    };
}
