/*
 * Handles gRPC calls that record, list and delete panic alerts for a residence, using the
 * AppDbContext given to the constructor. InsertPanic checks the residence exists and stores a
 * panic for the calling user. It then gathers the device ids of users linked to the residence plus
 * the user of its install record, and sends them a background notification naming the residence
 * and the stored panic type. Listing and deleting first confirm their target exists and throw
 * NotFound otherwise.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.Utility;
using RMS.Utility.Models;
using RMS.Utility.Models.Enums;
using RMS.Utility.Models.Panics;

namespace RMS.GrpcService.Services;
public partial class PanicService : RpcPanic.RpcPanicBase
{
    /// <summary>
    /// Keeps the database context and the auth config; InsertPanic takes the panic's UserId from
    /// AuthConfig, so it must describe the current caller.
    /// </summary>
    public PanicService(AppDbContext db, AuthConfig authConfig)
    {
        Db = db;
        AuthConfig = authConfig;
    }

    /// <summary>
    /// Creates a panic, then notifies every reachable device for the residence.
    /// </summary>
    [Authorize(Roles = nameof(RoleTypes.SuperAdministrator) + "," + nameof(RoleTypes.Administrator) + "," + nameof(RoleTypes.ManagementAdmin) + "," + nameof(RoleTypes.User))]
    public async override Task<PanicResponse> InsertPanic(PanicRequest request, ServerCallContext context)
    {
        // The owner comes from the authenticated caller, not the request, and the request's
        // integer is cast straight to PanicTypes.
        Panic panic = new()
        {
            PanicType = (PanicTypes)request.PanicType,
            CreationDate = request.CreationDate.ToDateTime(),
            ResId = request.ResId,
            UserId = AuthConfig.UserId,
        };

        // The residence lookup runs before the insert, so an unknown ResId throws NotFound without
        // writing a row.
        var residence = (await Residence.GetById(request.ResId, Db)) ?? throw new RpcException(new Status(StatusCode.NotFound, GlobalStaticConstants.RESIDENCE_NOT_FOUND));
        // The returned id is used below to read back the stored panic type for the message text.
        int id = await panic.Insert(Db);

        // Takes the user of the first install record for this residence; with no record, installBy
        // is the default value of its type.
        var installBy = await Db.Installs.Where(s => s.ResId == request.ResId).Select(i => i.UserId).FirstOrDefaultAsync();

        List<User> users = await Db.UserResidences.Where(r => r.ResId == request.ResId).Select(i => i.User).ToListAsync();
        // The installer is appended to the linked users; null entries in this list are filtered
        // out before device ids are taken.
        users.Add(await User.GetById(installBy, Db));

        // The using declaration disposes the sender when the method returns.
        using var notification = new SendNotification();
        // The message body is built as "residence name - panic type", with the type read back from
        // the row just inserted.
        notification.SendBackgroundNotification(users.Where(i => i != null).Select(i => i.DeviceId).ToList(), "عنصر الانذار", $@"{residence.Name} - { await Db.Panics.Where(i => i.Id == id).Select(i => i.PanicType).FirstOrDefaultAsync()}");

        return new() { Message = GlobalStaticConstants.PANIC_INSERT_SUCCESS, IsSuccess = true };
    }

    /// <summary>
    /// Loads every panic, keeps those whose ResId matches the residence, and fills each one's user
    /// details by looking up the creating user.
    /// </summary>
    [Authorize(Roles = nameof(RoleTypes.SuperAdministrator) + "," + nameof(RoleTypes.Administrator) + "," + nameof(RoleTypes.ManagementAdmin) + "," + nameof(RoleTypes.SecurityGuard))]
    public override async Task<PanicsList> GetAllPanics(PanicLookupModel request, ServerCallContext context)
    {
        var residence = (await Residence.GetById(request.ResId, Db)) ?? throw new RpcException(new Status(StatusCode.NotFound, GlobalStaticConstants.RESIDENCE_NOT_FOUND));

        PanicsList panicsList = new();
        List<PanicRequest> panics = new();
        var items = await Panic.GetAll(Db);

        // Filtering happens in memory after Panic.GetAll, not in the query.
        foreach (var panic in items)
            if (panic.ResId == residence.Id)
                panics.Add(new()
                {
                    Id = panic.Id,
                    PanicType = (int)panic.PanicType,
                    CreationDate = panic.CreationDate.ToUniversalTime().ToTimestamp(),
                    ResId = panic.ResId,
                    User = new()
                    {
                        UnitCode = (await User.GetById(panic.UserId, Db)).UnitCode,
                        Mobile = (await User.GetById(panic.UserId, Db)).Mobile,
                        Email = (await User.GetById(panic.UserId, Db)).Email,
                        FirstName = (await User.GetById(panic.UserId, Db)).FirstName,
                        MiddleName = (await User.GetById(panic.UserId, Db)).MiddleName,
                        LastName = (await User.GetById(panic.UserId, Db)).LastName
                    }
                });

        panicsList.Items.AddRange(panics);
        return panicsList;
    }

    /// <summary>
    /// The existence check makes a missing id raise NotFound before DeleteById is attempted.
    /// </summary>
    [Authorize(Roles = nameof(RoleTypes.SuperAdministrator) + "," + nameof(RoleTypes.Administrator) + "," + nameof(RoleTypes.ManagementAdmin))]
    public async override Task<PanicResponse> DeletePanic(PanicLookupModel request, ServerCallContext context)
    {
        _ = (await Panic.GetById(request.Id, Db)) ?? throw new RpcException(new Status(StatusCode.NotFound, GlobalStaticConstants.PANIC_NOT_FOUND));
        _ = await Panic.DeleteById(request.Id, Db);
        return new() { Message = GlobalStaticConstants.PANIC_DELETE_SUCCESS, IsSuccess = true };
    }
}
