/*
 * Handles gRPC calls for residences and their linked buildings, documents, facilities, management
 * record and parking. Insert applies the global ADSetting limits: residence count, building and
 * unit counts, and the money check. It then builds the residence with all child collections from
 * the request and passes it to Residence.Insert. Update rewrites the scalar fields and replaces
 * each child collection with the request's contents. GetResidenceById rebuilds the same request
 * message from separate queries. The parking calls read either unit–parking links or parking rows
 * for one residence.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.Utility.Models;
using RMS.Utility.Models.Enums;

namespace RMS.GrpcService.Services;

public partial class ResidenceService : RpcResidence.RpcResidenceBase
{
    /// <summary>
    /// Stores the database context used by every call.
    /// </summary>
    public ResidenceService(AppDbContext db, AuthConfig authConfig)
    {
        Db = db;
    }

    [Authorize(Roles = nameof(RoleTypes.SuperAdministrator) + "," + nameof(RoleTypes.Administrator) + "," + nameof(RoleTypes.ManagementAdmin) + "," + nameof(RoleTypes.User))]
    public async override Task<ResidenceResponse> InsertResidence(ResidenceRequest request, ServerCallContext context)
    {
        // Residence names must be unique; an existing match throws AlreadyExists before any limit
        // is checked.
        var ifExists = await Residence.GetByName(request.Name, Db);
        if (ifExists != null) throw new RpcException(new Status(StatusCode.AlreadyExists, GlobalStaticConstants.RESIDENCE_IS_FOUND));

        // A ResCount of 0 means no cap; otherwise the new total must fit. For example, with
        // ResCount 5 and 4 rows, 5 >= 5 passes, but with 5 rows, 5 >= 6 fails and
        // RESIDENCE_MAX_COUNT is thrown.
        if (ADSetting.ResCount == 0
        || ADSetting.ResCount >= await Db.Residences.CountAsync() + 1)
        {
            if (ADSetting.ADStatus == true)
            {
                // When ADStatus is on, a zero BuildingCount or UnitCount rejects the insert with
                // ResourceExhausted.
                if (ADSetting.BuildingCount == 0 || ADSetting.UnitCount == 0)
                    throw new RpcException(new Status(StatusCode.ResourceExhausted, GlobalStaticConstants.ADMIN_INSUFFICENT_DATA));
            }

            if (ADSetting.ROStatus == true)
            {
                // No residence instance exists yet, so the check is invoked through the Residence
                // type rather than an object.
                Residence.ThrowIfOutOfMoney(GlobalStaticConstants.ADMIN_OUT_OF_MONEY);
            }
        }
        else
            throw new RpcException(new Status(StatusCode.ResourceExhausted, GlobalStaticConstants.RESIDENCE_MAX_COUNT));

        Residence residence = new()
        {
            Name = request.Name,
            Country = request.Country,
            City = request.City,
            Street = request.Street,
            State = request.State,
            Zipcode = request.Zipcode,
            CustomId = request.CustomId,
            ContactNumber = request.ContactNumber,
            ContactNumber2 = request.ContactNumber2,
            Email = request.Email,
            AdmDeliveryPermission = request.AdmDeliveryPermission
        };
        // Building links carry only the building id; the Building rows themselves are not created
        // here.
        foreach (var item in request.Buildings)
        {
            residence.Buildings.Add(new ResBuilding { BuildingId = item.BuildingId });
        }

        // A fresh Management record is built for every new residence from the nested request
        // message.
        residence.Management = new()
        {
            Name = request.Management.Name,
            CustomId = request.Management.CustomId,
            Country = request.Management.Country,
            City = request.Management.City,
            Street = request.Management.Street,
            State = request.Management.State,
            Zipcode = request.Management.Zipcode,
            ContactNumber = request.Management.ContactNumber,
            Email = request.Management.Email,
            SystemStartDate = request.Management.SystemStartDate.ToDateTime(),
            SystemEndDate = request.Management.SystemEndDate.ToDateTime(),
            TaxLevel = request.Management.TaxLevel,
            TaxNumber = request.Management.TaxNumber,
        };

        // Management documents hang off the new Management object, while the residence's own
        // documents are added separately below.
        foreach (var item in request.Management.Documents)
        {
            residence.Management.Documents.Add(new()
            {
                Name = item.Name,
                FileId = item.FileId,
            });
        }

        foreach (var item in request.Documents)
        {
            residence.Documents.Add(new()
            {
                Name = item.Name,
                FileId = item.FileId
            });
        }

        foreach (var item in request.Facilities)
        {
            residence.Facilities.Add(new()
            {
                FacilityId = item.FacilityId,
            });
        }
        // The whole object graph built above goes to Residence.Insert in a single call.
        _ = await Residence.Insert(residence, Db);


        return new() { Message = GlobalStaticConstants.RESIDENCE_INSERT_SUCCESS, IsSuccess = true };
    }

    [Authorize(Roles = nameof(RoleTypes.SuperAdministrator) + "," + nameof(RoleTypes.Administrator) + "," + nameof(RoleTypes.ManagementAdmin) + "," + nameof(RoleTypes.User))]
    public async override Task<ResidenceResponse> UpdateResidence(ResidenceRequest request, ServerCallContext context)
    {
        // The residence must exist, and under ROStatus its balance is checked before any field is
        // touched.
        var residence = await Residence.GetById(request.Id, Db) ?? throw new RpcException(new Status(StatusCode.NotFound, GlobalStaticConstants.RESIDENCE_NOT_FOUND));
        if (ADSetting.ROStatus == true) residence.ThrowIfOutOfMoney(GlobalStaticConstants.ADMIN_OUT_OF_MONEY);

        residence.Name = request.Name;
        residence.Country = request.Country;
        residence.CustomId = request.CustomId;
        residence.City = request.City;
        residence.Street = request.Street;
        residence.State = request.State;
        residence.Zipcode = request.Zipcode;
        residence.ContactNumber = request.ContactNumber;
        residence.ContactNumber2 = request.ContactNumber2;
        residence.Email = request.Email;
        residence.AdmDeliveryPermission = request.AdmDeliveryPermission;

        // Clear-then-add replaces the building links with exactly the request's list; an empty
        // list leaves the residence with none.
        residence.Buildings.Clear();
        foreach (var item in request.Buildings)
        {
            residence.Buildings.Add(new ResBuilding { BuildingId = item.BuildingId });
        }
        // The management record is looked up by the id carried in the request, and a miss throws
        // NotFound.
        var resManagement = await Management.GetById(request.Management.Id, Db) ?? throw new RpcException(new Status(StatusCode.NotFound, GlobalStaticConstants.MANAGEMENT_IS_NOT_FOUND));

        resManagement.Name = request.Management.Name;
        resManagement.CustomId = request.Management.CustomId;
        resManagement.Country = request.Management.Country;
        resManagement.City = request.Management.City;
        resManagement.Street = request.Management.Street;
        resManagement.State = request.Management.State;
        resManagement.Zipcode = request.Management.Zipcode;
        resManagement.ContactNumber = request.Management.ContactNumber;
        resManagement.Email = request.Management.Email;
        resManagement.SystemStartDate = request.Management.SystemStartDate.ToDateTime();
        resManagement.SystemEndDate = request.Management.SystemEndDate.ToDateTime();
        resManagement.TaxLevel = request.Management.TaxLevel;
        resManagement.TaxNumber = request.Management.TaxNumber;
        // Existing documents for that management id are marked for removal on the context before
        // the request's documents are added back.
        Db.Documents.RemoveRange(await Db.Documents.Where(i => i.ManagementId == request.Management.Id).ToListAsync());
        //update all all documents of management
        foreach (var item in request.Management.Documents)
        {
            // ManagementId is set explicitly so each new document points at the management record
            // being edited.
            resManagement.Documents.Add(new()
            {
                Name = item.Name,
                FileId = item.FileId,
                ManagementId = resManagement.Id
            });
        }

        // Residence documents and facilities follow the same replace-all rule as buildings.
        residence.Documents.Clear();
        foreach (var item in request.Documents)
        {
            residence.Documents.Add(new() { Name = item.Name, FileId = item.FileId });
        }

        residence.Facilities.Clear();
        foreach (var item in request.Facilities)
        {
            residence.Facilities.Add(new()
            {
                FacilityId = item.FacilityId,
            });
        }
        // Runs after every change above has been applied to the tracked entities and staged on Db.
        _ = await Residence.Update(residence, Db);

        return new() { Message = GlobalStaticConstants.RESIDENCE_UPDATE_SUCCESS, IsSuccess = true };
    }

    /// <summary>
    /// Assembles the full residence view from separate queries for documents, buildings,
    /// management, management documents and facilities.
    /// </summary>
    [Authorize(Roles = nameof(RoleTypes.SuperAdministrator) + "," + nameof(RoleTypes.Administrator) + "," + nameof(RoleTypes.ManagementAdmin) + "," + nameof(RoleTypes.SecurityGuard) + "," + nameof(RoleTypes.User))]
    public override async Task<ResidenceRequest> GetResidenceById(ResidenceLookupModel request, ServerCallContext context)
    {
        var residence = await Residence.GetById(request.Id, Db) ?? throw new RpcException(new Status(StatusCode.NotFound, GlobalStaticConstants.RESIDENCE_NOT_FOUND));

        ResidenceRequest resRequest = new()
        {
            Name = residence.Name,
            Country = residence.Country,
            City = residence.City,
            Street = residence.Street,
            State = residence.State,
            Zipcode = residence.Zipcode,
            ContactNumber = residence.ContactNumber,
            ContactNumber2 = residence.ContactNumber2,
            Email = residence.Email,
            AdmDeliveryPermission = residence.AdmDeliveryPermission,
            CustomId = residence.CustomId,
            Id = residence.Id

        };

        //documents + fileId
        var documents = await Db.ResidenceDocs.Where(i => i.ResId == residence.Id).ToListAsync();

        foreach (var item in documents)
        {
            resRequest.Documents.Add(new ResidenceDocModel
            {
                Id = item.Id,
                Name = item.Name,
                FileId = item.FileId,
                ResId = item.ResId
            });
        }
        //Buildings 
        var buildingsAll = await Db.Buildings.ToListAsync();
        // Buildings are reached through the link rows' Building navigation; a link whose building
        // comes back null is skipped below.
        var buildings = await Db.ResBuildings.Where(i => i.ResId == residence.Id).Select(i => i.Building).ToListAsync();
        foreach (var item in buildings)
        {
            if (item == null) continue;
            // The name comes from the full building list loaded above; First throws if that list
            // has no building with this id.
            resRequest.Buildings.Add(new ResBuilding
            {
                BuildingId = item.Id,
                Building = new Building
                {
                    Name = buildingsAll.First(b => b.Id == item.Id).Name,
                    Id = item.Id
                }
            });
        }

        //Management 
        var resManagement = await Db.Managements.Where(i => i.Id == residence.ManagementId).FirstOrDefaultAsync() ?? throw new RpcException(new Status(StatusCode.NotFound, GlobalStaticConstants.MANAGEMENT_IS_NOT_FOUND));


        // Dates are converted with ToUniversalTime because ToTimestamp accepts only UTC DateTime
        // values.
        resRequest.Management = new ManagementRequest
        {
            Name = resManagement.Name,
            CustomId = resManagement.CustomId,
            Country = resManagement.Country,
            City = resManagement.City,
            Street = resManagement.Street,
            State = resManagement.State,
            Zipcode = resManagement.Zipcode,
            ContactNumber = resManagement.ContactNumber,
            Email = resManagement.Email,
            SystemStartDate = resManagement.SystemStartDate.ToUniversalTime().ToTimestamp(),
            SystemEndDate = resManagement.SystemEndDate.ToUniversalTime().ToTimestamp(),
            TaxLevel = resManagement.TaxLevel,
            TaxNumber = resManagement.TaxNumber,
            Id = resManagement.Id
        };

        //management documents
        var resManagementDocs = await Db.Documents.Where(i => i.ManagementId == residence.ManagementId).ToListAsync();
        foreach (var item in resManagementDocs)
        {
            resRequest.Management.Documents.Add(new ManagementDocModel
            {
                Id = item.Id,
                Name = item.Name,
                FileId = item.FileId,
                ManagementId = item.ManagementId
            });
        }

        //Facilities
        var facilitiesAll = await Db.Facilities.ToListAsync();
        // Facility links are matched by name against the full facility list; First throws if a
        // linked FacilityId is missing from it.
        var facilities = await Db.ResidenceFacilityLinks.Where(i => i.ResId == residence.Id).ToListAsync();
        foreach (var item in facilities)
        {
            resRequest.Facilities.Add(new ResFacility
            {
                FacilityId = item.FacilityId,
                ResId = item.ResId,
                Facility = new Facility
                {
                    Name = facilitiesAll.First(f => f.Id == item.FacilityId).Name,
                    Id = item.FacilityId
                }
            });
        }
        return resRequest;
    }

    /// <summary>
    /// Open to unauthenticated callers, unlike every other call in this service.
    /// </summary>
    [AllowAnonymous]
    public async override Task<ResidencesList> GetAllResidences(Empty request, ServerCallContext context)
    {
        ResidencesList resList = new();
        List<ResidenceRequest> res = new();
        var result = await Residence.GetAll(Db);
        foreach (var residence in result)
        {
            // Each residence's building ids come from a separate synchronous query on ResBuildings
            // run inside the loop, so the query count grows with the residence count.
            res.Add(new ResidenceRequest()
            {
                Id = residence.Id,
                Name = residence.Name,
                Country = residence.Country,
                City = residence.City,
                Street = residence.Street,
                State = residence.State,
                Zipcode = residence.Zipcode,
                ContactNumber = residence.ContactNumber,
                ContactNumber2 = residence.ContactNumber2,
                Email = residence.Email,
                AdmDeliveryPermission = residence.AdmDeliveryPermission,
                CustomId = residence.CustomId,
                Buildings = { Db.ResBuildings.Where(i => i.ResId == residence.Id).Select(i => new ResBuilding() { BuildingId = i.BuildingId }).ToList() }
            });
        }

        resList.Items.Clear();
        resList.Items.AddRange(res);
        return resList;
    }

    /// <summary>
    /// Maps one ResidenceDoc onto a ResidenceDocModel; a failed lookup throws NotFound with the
    /// residence-not-found message.
    /// </summary>
    [Authorize(Roles = nameof(RoleTypes.SuperAdministrator) + "," + nameof(RoleTypes.Administrator) + "," + nameof(RoleTypes.ManagementAdmin) + "," + nameof(RoleTypes.SecurityGuard) + "," + nameof(RoleTypes.User))]
    public async override Task<ResidenceDocModel> GetResidenceDocById(ResidenceDocLookUpModel request, ServerCallContext context)
    {
        var resDoc = await ResidenceDoc.GetById(request.ResId, Db) ?? throw new RpcException(new Status(StatusCode.NotFound, GlobalStaticConstants.RESIDENCE_NOT_FOUND));
        ResidenceDocModel resDocModel = new()
        {
            Id = resDoc.Id,
            Name = resDoc.Name,
            FileId = resDoc.FileId,
            ResId = resDoc.ResId
        };
        return resDocModel;
    }

    [Authorize(Roles = nameof(RoleTypes.SuperAdministrator) + "," + nameof(RoleTypes.Administrator) + "," + nameof(RoleTypes.ManagementAdmin))]
    public async override Task<ResidenceResponse> DeleteResidence(ResidenceLookupModel request, ServerCallContext context)
    {
        // The existence check gives NotFound before DeleteById is called.
        _ = (await Residence.GetById(request.Id, Db)) ?? throw new RpcException(new Status(StatusCode.NotFound, GlobalStaticConstants.RESIDENCE_NOT_FOUND));
        _ = await Residence.DeleteById(request.Id, Db);
        return new() { Message = GlobalStaticConstants.RESIDENCE_DELETE_SUCCESS, IsSuccess = true };
    }

    [Authorize(Roles = nameof(RoleTypes.SuperAdministrator) + "," + nameof(RoleTypes.Administrator) + "," + nameof(RoleTypes.ManagementAdmin) + "," + nameof(RoleTypes.SecurityGuard) + "," + nameof(RoleTypes.User))]
    public override async Task<ResidencesParkingList> GetResidenceAvailableParkingListById(ResidenceLookupModel request, ServerCallContext context)
    {
        _ = await Residence.GetById(request.Id, Db) ?? throw new RpcException(new Status(StatusCode.NotFound, GlobalStaticConstants.RESIDENCE_NOT_FOUND));
        ResidencesParkingList parkingList = new();
        List<ResidenceParkingResponse> parkings = new();
        // Include loads Unit and Parking so both navigations can be read after the query. Only
        // links whose unit belongs to this residence and is Deactive are kept.
        var unitParkings = await Db.UnitParking.Include(c => c.Unit).Include(c => c.Parking).Where(c => c.Unit.ResId == request.Id && c.Unit.ActivationState == ActivationStatus.Deactive).ToListAsync();
        foreach (var item in unitParkings)
        {
            // The Id returned is the unit's id, paired with that unit's parking number.
            parkings.Add(new ResidenceParkingResponse()
            {
                Id = item.Unit.Id,
                ParkingNumber = item.Parking.ParkingNumber
            });
        }
        parkingList.Items.AddRange(parkings);
        return parkingList;
    }

    [Authorize(Roles = nameof(RoleTypes.SuperAdministrator) + "," + nameof(RoleTypes.Administrator) + "," + nameof(RoleTypes.ManagementAdmin) + "," + nameof(RoleTypes.SecurityGuard) + "," + nameof(RoleTypes.User))]
    public override async Task<ResidencesParkingList> GetResidenceAvailableParkingListForuserById(ResidenceLookupModel request, ServerCallContext context)
    {
        _ = await Residence.GetById(request.Id, Db) ?? throw new RpcException(new Status(StatusCode.NotFound, GlobalStaticConstants.RESIDENCE_NOT_FOUND));
        ResidencesParkingList parkingList = new();

        // Selects parkings of this residence whose IsFree is false; the projection runs in the
        // query, and Id here is the parking's own id.
        var parkings = await Db.Parkings.Where(c => c.IsFree == false && c.ResId == request.Id).Select(c => new ResidenceParkingResponse() { ParkingNumber = c.ParkingNumber, Id = c.Id }).ToListAsync();
        parkingList.Items.AddRange(parkings);
        return parkingList;
    }

    [Authorize(Roles = nameof(RoleTypes.SuperAdministrator) + "," + nameof(RoleTypes.Administrator) + "," + nameof(RoleTypes.ManagementAdmin) + "," + nameof(RoleTypes.SecurityGuard) + "," + nameof(RoleTypes.User))]
    public override async Task<ResidencesParkingList> GetResidenceAllParkingListById(ResidenceLookupModel request, ServerCallContext context)
    {
        _ = await Residence.GetById(request.Id, Db) ?? throw new RpcException(new Status(StatusCode.NotFound, GlobalStaticConstants.RESIDENCE_NOT_FOUND));
        ResidencesParkingList parkingList = new();
        List<ResidenceParkingResponse> parkings = new();
        // Same as the Deactive-filtered call but without the activation filter, so every unit's
        // parking link in the residence is returned.
        var unitParkings = await Db.UnitParking.Include(c => c.Unit).Include(c => c.Parking).Where(c => c.Unit.ResId == request.Id).ToListAsync();
        foreach (var item in unitParkings)
        {
            parkings.Add(new ResidenceParkingResponse()
            {
                Id = item.Unit.Id,
                ParkingNumber = item.Parking.ParkingNumber
            });
        }
        parkingList.Items.AddRange(parkings);
        return parkingList;
    }
}
