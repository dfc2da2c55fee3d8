/*
 * Exposes gRPC operations that create, read, update and delete user records through an Entity
 * Framework context, with role-based authorization on each call. Every write stages its changes on
 * the shared context and commits them with one SaveChangesAsync, then turns the affected-row count
 * into an Ok or Fail status. Registration doubles as an OTP resend: an email that already exists
 * gets a fresh code mailed instead of a new account. The injected AuthConfig supplies both the
 * caller's role and id for ownership checks and the settings used when creating users.
 */
using Grpc.Core;
using Google.Protobuf.WellKnownTypes;
using RMS.GrpcService.Context;
using RMS.Utility.Models;
using RMS.Utility.Constants;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using RMS.Utility.Helpers;
using RMS.Utility.CustomExceptions;
using RMS.GrpcService.Helper;


namespace RMS.GrpcService.Services;

public class UserService : RpcUser.RpcUserBase
{
    private AppDbContext Db { get; }
    /// <summary>
    /// Read for the caller's UserRole and UserId in UpdateUser, and for id generation and the
    /// organization name in InsertUser.
    /// </summary>
    private AuthConfig Auth { get; }
    public UserService(AppDbContext db, AuthConfig authConfig)
    {
        Auth = authConfig;
        Db = db;
    }

    [Authorize(Roles = $"{UserRolesEnum.SuperAdministrator},{UserRolesEnum.Administrator},{UserRolesEnum.ManagementAdmin},{UserRolesEnum.User}")]
    public override async Task<UserResponse> UpdateUser(UserRequest request, ServerCallContext context)
    {
        // Callers whose role is not the string "User" may update any record; a "User" caller only
        // matches a row whose Id equals their own Auth.UserId, so someone else's UserId gives
        // NotFound.
        User? ifExists = await Db.Users.FirstOrDefaultAsync(x => x.UserId == request.UserId && (Auth.UserRole != "User" || x.Id == Auth.UserId));
        if (ifExists == null) throw new NotFoundException($"User with id {request.UserId} is not found");
        User toUpdate = request.Adapt<User>();
        // SetValues copies the mapped request's values onto the tracked entity, so only changed
        // properties are marked modified.
        Db.Entry(ifExists).CurrentValues.SetValues(toUpdate);
        // The residence is updated only when one with the requested ResidenceId already exists;
        // this path never creates a residence.
        Residence residenceIfExists = await Db.Residences.FindAsync(request.UserResidence?.Adapt<Residence>().ResidenceId);
        if (residenceIfExists != null) Db.Entry(residenceIfExists).CurrentValues.SetValues(request.UserResidence.Adapt<Residence>());
        // With no changed values affectedRows is 0, so an update that matches the stored data
        // reports Fail.
        int affectedRows = await Db.SaveChangesAsync();
        Response response = new()
        {
            Status = affectedRows > 0 ? RpcStatusEnum.Ok : RpcStatusEnum.Fail,
            Message = affectedRows > 0 ? $"User with ID {ifExists.Id} is successfully updated" : $"User with ID {ifExists.Id} is not successfully updated"
        };
        // On success the echoed user is the mapped request, not a reload from the database; on
        // failure an empty UserRequest is returned.
        return new() { Response = response, User = affectedRows > 0 ? toUpdate.Adapt<UserRequest>() : new UserRequest() };
    }

    /// <summary>
    /// AllowAnonymous takes precedence over Authorize, so this endpoint can be called without a
    /// bearer token.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [AllowAnonymous]
    public override async Task<UserResponse> InsertUser(UserRequest request, ServerCallContext context)
    {
        User? ifExists = await Db.Users.FirstOrDefaultAsync(x => x.Email == request.Email);
        // An existing email does not create a second account; a new OTP is issued for that user
        // instead.
        if (ifExists != null)
        {
            OtpTracker toInsert = new()
            {
                UserId = ifExists.UserId,
                Email = ifExists.Email,
                OtpId = ifExists.Id,
                ExpiresAt = DateTime.UtcNow.AddMinutes(5),
                OtpCode = HelperMethods.GenerateOtpCode(),
                SecurityToken = HelperMethods.GenerateSecurityToken()
            };
            // At most one tracker per user is kept: the old one is removed and the new one added,
            // and both are committed by one save.
            OtpTracker? getRecord = await Db.OtpTrackers.FirstOrDefaultAsync(x => x.UserId == ifExists.UserId);
            if (getRecord != null)
            {
                _ = Db.OtpTrackers.Remove(getRecord);
            }
            _ = Db.OtpTrackers.Add(toInsert);
            int saveResult = await Db.SaveChangesAsync();
            // The mail is attempted only if the save wrote rows, and a sent code yields Warning
            // rather than Ok because no account was created.
            bool isSent = saveResult > 0 && await new SendEmail { userMail = ifExists.Email }.Execute("OTP code", $"Your OTP code is {toInsert.OtpCode}");
            return new()
            {
                Response = new()
                {
                    Status = isSent ? RpcStatusEnum.Warning : RpcStatusEnum.Fail,
                    Message = isSent ? $"User with email {request.Email} already exists, please confirm OTP code that is send through mail" : $"User with email {request.Email} already exists, and tried to sent otp code but something happend and we can not send otp code for now, please try again later"
                }
            };
        }
        User user = request.Adapt<User>();
        // A residence is linked only when it already exists; otherwise user.Residence is set to
        // null.
        Residence residenceIfExists = await Db.Residences.FindAsync(request.UserResidence?.Adapt<Residence>().ResidenceId);
        user.Residence = residenceIfExists;
        // The 8-character generated value replaces any UserId the client sent.
        user.UserId = Auth.GeneratedStringWithFixedLength(8);
        // The plain-text password from the request is replaced by the output of
        // HashPasswordWithArgon2id before it is stored.
        user.Password = HelperMethods.HashPasswordWithArgon2id(user.Password);
        user.LockOutEnabled = false;
        user.Organization = Auth.OrganizationOptions.OrganizationName;
        _ = Db.Users.Add(user);
        int affectedRows = await Db.SaveChangesAsync();
        return new()
        {
            Response = new()
            {
                Status = affectedRows > 0 ? RpcStatusEnum.Ok : RpcStatusEnum.Fail,
                Message = affectedRows > 0 ? $"New user with {request.FirstName} is created" : $"User with {request.Email} already exists, your saving to database has failed, please try again"
            }
        };
    }

    [Authorize(Roles = $"{UserRolesEnum.SuperAdministrator},{UserRolesEnum.Administrator},{UserRolesEnum.ManagementAdmin}")]
    public override async Task<UserRequest> GetUserById(UserLookupModel request, ServerCallContext context)
    {
        // A missing user raises NotFoundException rather than returning an empty message.
        User? ifExists = await Db.Users.FirstOrDefaultAsync(x => x.UserId == request.UserId)
        ?? throw new NotFoundException($"User with ID {request.UserId} is not found");
        return ifExists.Adapt<UserRequest>();
    }

    [Authorize(Roles = $"{UserRolesEnum.SuperAdministrator},{UserRolesEnum.Administrator},{UserRolesEnum.ManagementAdmin}")]
    public override async Task<UsersList> GetAllUsers(Empty request, ServerCallContext context)
    {
        // Loads every user row into memory before mapping; nothing is paged or filtered.
        List<User> getUsers = await Db.Users.ToListAsync();
        List<UserRequest> mappedUsers = [.. getUsers.Select(x => x.Adapt<UserRequest>())];
        return new()
        {
            Users = { mappedUsers }
        };
    }

    [Authorize(Roles = $"{UserRolesEnum.SuperAdministrator},{UserRolesEnum.Administrator},{UserRolesEnum.ManagementAdmin}")]
    public override async Task<UsersList> GetAllResidentUsers(ResidenceUserLookupModel request, ServerCallContext context)
    {
        // Guid.Parse throws FormatException when ResidenceId is not a valid GUID; an unknown but
        // valid id returns an empty list.
        Residence? residence = await Db.Residences.FindAsync(Guid.Parse(request.ResidenceId));
        if (residence == null) return new();
        List<User> getUsers = await Db.Users.Where(x => x.Residence == residence).ToListAsync();
        List<UserRequest> mappedUsers = [.. getUsers.Select(x => x.Adapt<UserRequest>())];
        return new()
        {
            Users = { mappedUsers }
        };
    }

    [Authorize(Roles = $"{UserRolesEnum.SuperAdministrator},{UserRolesEnum.Administrator},{UserRolesEnum.ManagementAdmin}")]
    public override async Task<UserResponse> DeleteUser(UserLookupModel request, ServerCallContext context)
    {
        User ifExists = await Db.Users.FirstOrDefaultAsync(x => x.UserId == request.UserId) ?? throw new NotFoundException($"User with ID {request.UserId} is not found");
        // The user's OTP trackers are removed in the same save as the user, so affectedRows counts
        // them too, e.g. one user plus one tracker gives 2.
        List<OtpTracker> getRecords = await Db.OtpTrackers.Where(x => x.UserId == ifExists.UserId).ToListAsync();
        if (getRecords.Count > 0)
        {
            Db.OtpTrackers.RemoveRange(getRecords);
        }
        _ = Db.Users.Remove(ifExists);
        int affectedRows = await Db.SaveChangesAsync();
        return new()
        {
            Response = new()
            {
                Status = affectedRows > 0 ? RpcStatusEnum.Ok : RpcStatusEnum.Fail,
                Message = affectedRows > 0 ? $"User with ID {ifExists.UserId} is removed from database" : $"User with ID {ifExists.UserId} is not clean from database, please try again"
            },
            User = ifExists.Adapt<UserRequest>()
        };
    }
}
