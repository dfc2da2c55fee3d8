/*
 * Serves gRPC calls to create, edit, read, list and delete service providers that belong to a
 * residence. Insert and update first resolve the residence by ResId and throw NotFound if it is
 * absent. When the global ROStatus setting is on, they also call ThrowIfOutOfMoney on that
 * residence before any change is made. Insert also rejects a name that GetByName already finds.
 * Reads copy the stored entity onto the SerProviderRequest message field by field, converting
 * ActivationStatus between the enum and an int in each direction.
 */
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using RMS.GrpcService.Context;
using RMS.Utility.Models;
using RMS.Utility.Models.Enums;

namespace RMS.GrpcService.Services;
public partial class ProviderService : RpcSerProvider.RpcSerProviderBase
{
    /// <summary>
    /// Stores the database context used by every call in this service.
    /// </summary>
    public ProviderService(AppDbContext db, AuthConfig authConfig)
    {
        Db = db;
    }

    [Authorize(Roles = nameof(RoleTypes.SuperAdministrator) + "," + nameof(RoleTypes.Administrator) + "," + nameof(RoleTypes.ManagementAdmin))]
    public async override Task<SerProviderResponse> InsertSerProvider(SerProviderRequest request, ServerCallContext context)
    {
        // The residence must exist before anything else is checked; a miss throws NotFound.
        var res = await Residence.GetById(request.ResId, Db) ?? throw new RpcException(new Status(StatusCode.NotFound, GlobalStaticConstants.RESIDENCE_NOT_FOUND));
        // Only when ADSetting.ROStatus is true is the residence's balance checked, using the admin
        // out-of-money message.
        if (ADSetting.ROStatus) res.ThrowIfOutOfMoney(GlobalStaticConstants.ADMIN_OUT_OF_MONEY);
        // Only the name is passed to the lookup, so a provider with the same name under any
        // residence causes AlreadyExists.
        if (await SerProvider.GetByName(request.Name, Db) is not null) throw new RpcException(new Status(StatusCode.AlreadyExists, GlobalStaticConstants.PROVIDER_IS_FOUND));

        // Notes falls back to an empty string when the request carries null; the integer status is
        // cast directly to ActivationStatus.
        SerProvider serProvider = new()
        {
            Name = request.Name,
            Email = request.Email,
            Specialty = request.Specialty,
            Notes = request.Notes ?? "",
            ResId = request.ResId,
            ActivationStatus = (ActivationStatus)request.ActivationStatus,
            ContactNumber = request.ContactNumber,
            ContactNumber2 = request.ContactNumber2,
        };

        //check if there is residence by the id and checking the status it must be active 
        _ = await SerProvider.Insert(serProvider, Db);
        // Reaching this line means the insert call returned; its result is discarded.
        return new() { Message = GlobalStaticConstants.SER_PROVIDER_INSERT_SUCCESS, IsSuccess = true };
    }

    /// <summary>
    /// Unlike insert, this also admits the User role.
    /// </summary>
    [Authorize(Roles = nameof(RoleTypes.SuperAdministrator) + "," + nameof(RoleTypes.Administrator) + "," + nameof(RoleTypes.ManagementAdmin) + "," + nameof(RoleTypes.User))]
    public async override Task<SerProviderResponse> UpdateSerProvider(SerProviderRequest request, ServerCallContext context)
    {
        // Validates the residence named in the request, which is also the residence the provider
        // is assigned to below.
        var residence = await Residence.GetById(request.ResId, Db) ?? throw new RpcException(new Status(StatusCode.NotFound, GlobalStaticConstants.RESIDENCE_NOT_FOUND));
        if (ADSetting.ROStatus == true) residence.ThrowIfOutOfMoney(GlobalStaticConstants.ADMIN_OUT_OF_MONEY);

        // Every field is then overwritten from the request, so a field the client leaves unset
        // becomes its proto3 default, such as an empty string or 0.
        var serProvider = await SerProvider.GetById(request.Id, Db) ?? throw new RpcException(new Status(StatusCode.NotFound, GlobalStaticConstants.SER_PROVIDER_NOT_FOUND));
        serProvider.Name = request.Name;
        serProvider.Email = request.Email;
        serProvider.Specialty = request.Specialty;
        serProvider.Notes = request.Notes;
        serProvider.ActivationStatus = (ActivationStatus)request.ActivationStatus;
        serProvider.ContactNumber = request.ContactNumber;
        serProvider.ContactNumber2 = request.ContactNumber2;

        // Assigning ResId from the request lets an update move the provider to the residence
        // validated above.
        serProvider.ResId = request.ResId;


        //check if there is residence by the id and checking the status it must be active 
        _ = await SerProvider.Update(serProvider, Db);
        return new() { Message = GlobalStaticConstants.SER_PROVIDER_UPDATE_SUCCESS, IsSuccess = true };
    }

    [Authorize(Roles = nameof(RoleTypes.SuperAdministrator) + "," + nameof(RoleTypes.Administrator) + "," + nameof(RoleTypes.ManagementAdmin))]
    public async override Task<SerProviderRequest> GetSerProviderById(SerProviderLookupModel request, ServerCallContext context)
    {
        // A missing provider id throws NotFound.
        var serProvider = await SerProvider.GetById(request.Id, Db) ?? throw new RpcException(new Status(StatusCode.NotFound, GlobalStaticConstants.SER_PROVIDER_NOT_FOUND));

        // Id is included so the client can send this message back unchanged to UpdateSerProvider.
        SerProviderRequest serProviderRes = new()
        {
            Name = serProvider.Name,
            Email = serProvider.Email,
            Specialty = serProvider.Specialty,
            Notes = serProvider.Notes,
            ActivationStatus = (int)serProvider.ActivationStatus,
            ResId = serProvider.ResId,
            ContactNumber = serProvider.ContactNumber,
            ContactNumber2 = serProvider.ContactNumber2,
            Id = serProvider.Id

        };
        return serProviderRes;
    }

    [Authorize(Roles = nameof(RoleTypes.SuperAdministrator) + "," + nameof(RoleTypes.Administrator) + "," + nameof(RoleTypes.ManagementAdmin) + "," + nameof(RoleTypes.User) + "," + nameof(RoleTypes.Technician))]
    public async override Task<SerProvidersList> GetAllSerProviders(ResSerProviderLookupModel request, ServerCallContext context)
    {
        // The residence is only checked for existence; filtering below uses request.ResId.
        var residence = (await Residence.GetById(request.ResId, Db)) ?? throw new RpcException(new Status(StatusCode.NotFound, GlobalStaticConstants.RESIDENCE_NOT_FOUND));

        SerProvidersList serProvidersList = new();
        List<SerProviderRequest> serProviders = new();
        // All providers are loaded, and only those whose ResId matches the request are kept in
        // memory.
        var items = await SerProvider.GetAll(Db);

        foreach (var serProvider in items)
            if (serProvider.ResId == request.ResId)
                serProviders.Add(new()
                {
                    Id = serProvider.Id,
                    Name = serProvider.Name,
                    Specialty = serProvider.Specialty,
                    Email = serProvider.Email,
                    Notes = serProvider.Notes,
                    ActivationStatus = (int)serProvider.ActivationStatus,
                    ContactNumber = serProvider.ContactNumber,
                    ContactNumber2 = serProvider.ContactNumber2,
                    ResId = serProvider.ResId
                });

        // An existing residence with no providers yields an empty Items list, not an error.
        serProvidersList.Items.AddRange(serProviders);
        return serProvidersList;
    }

    [Authorize(Roles = nameof(RoleTypes.SuperAdministrator) + "," + nameof(RoleTypes.Administrator) + "," + nameof(RoleTypes.ManagementAdmin))]
    public async override Task<SerProviderResponse> DeleteSerProvider(SerProviderLookupModel request, ServerCallContext context)
    {
        // The lookup turns a missing id into NotFound before DeleteById runs.
        var serProvider = await SerProvider.GetById(request.Id, Db) ?? throw new RpcException(new Status(StatusCode.NotFound, GlobalStaticConstants.SER_PROVIDER_NOT_FOUND));
        _ = await SerProvider.DeleteById(request.Id, Db);
        return new() { Message = GlobalStaticConstants.SER_PROVIDER_DELETE_SUCCESS, IsSuccess = true };
    }


}
