using System.Globalization;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.Utility.Helpers;
using RMS.Utility.Models;
using RMS.Utility.Models.Enums;
using RMS.Utility.Statics;
using RMS.Utility.Utility;

namespace RMS.GrpcService.Services;

public partial class TechnicianService {
    private readonly AppDbContext _db;
    private readonly AuthConfig _authConfig;

    // Insert: a new technician gets an account (found by email or created) and a row managed by the requester (a User or a Management),
    // pending unless the request names a status; a known one (AccountId returnUserId) takes the request's status.
    // Update: the row of returnUserId takes the request's details. Returns the TechnicianID.
    private static async Task<int> SaveTechnicianAsync(AppDbContext db, TechnicianRequest request, object? requestedBy, ExecutionType executionType, int returnUserId) {
        var technician = await db.Technicians.FirstOrDefaultAsync(x => x.AccountId == returnUserId);
        if (technician == null) {
            var account = await db.Users.FirstOrDefaultAsync(x => x.Email == request.Email);
            if (account == null) {
                account = new User { Email = request.Email, UserName = request.Email.Split('@')[0], ContactNo = request.PhoneNumber, RoleId = (int)RoleTypes.Technician,
                    FirstName = request.Firstname, MiddleName = request.Middlename, LastName = request.Lastname,
                    Password = HelperMethods.HashPasswordWithArgon2id(HelperMethods.GenerateSecurityToken()) };
                db.Users.Add(account);
                await db.SaveChangesAsync();
            }
            technician = new Technician {
                AccountId = account.Id, Status = TaskInfo.Pending, Created = DateTime.UtcNow,
                ManagedBy = requestedBy switch { Management m => m.ManagementId.ToString(), User u => u.Id.ToString(), _ => request.ManagedBy },
            };
            db.Technicians.Add(technician);
        }
        if (executionType == ExecutionType.Update || technician.TechnicianID == 0) {
            technician.Firstname = request.Firstname;
            technician.Middlename = request.Middlename;
            technician.Lastname = request.Lastname;
            technician.EmployeeID = request.EmployeeID;
            technician.Gender = request.Gender;
            technician.DateHired = request.DateHired?.ToDateTime() ?? default;
            technician.Email = request.Email;
            technician.PhoneNumber = request.PhoneNumber;
            technician.BirthDate = request.BirthDate?.ToDateTime() ?? default;
            technician.Address = request.Address;
            technician.Postal = request.Postal;
            technician.Image = Convert.FromBase64String(request.Image);
        }
        if (!string.IsNullOrWhiteSpace(request.Status))
            technician.Status = new CultureInfo("en-US", false).TextInfo.ToTitleCase(request.Status.Trim().ToLower());
        technician.LastModified = DateTime.UtcNow;
        await db.SaveChangesAsync();
        return technician.TechnicianID;
    }
}
