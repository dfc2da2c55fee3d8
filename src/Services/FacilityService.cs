/*
 * Serves create, read, update and delete calls for facility records over gRPC. Each call reads or
 * writes the injected AppDbContext directly and maps between the Facility entity and the
 * FacilityRequest message. Write calls wrap their work in try/catch and report the outcome,
 * including any exception text, only through ResponseMessage, so callers must inspect that string
 * rather than a status code. Read calls have no catch: a malformed id string makes Guid.Parse
 * throw out of the call, while an unknown id yields an empty message.
 */
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.Utility.Models;
using static RMS.GrpcService.RpcFacility;

namespace RMS.GrpcService.Services
{
  public class FacilityService : RpcFacilityBase
  {
    private readonly AppDbContext _db;
    private readonly AuthConfig _config;
    public FacilityService(AppDbContext db, AuthConfig authConfig)
    {
      _db = db;
      _config = authConfig;
    }

    /// <summary>
    /// The comma-separated role list admits a caller holding any one of these roles, so only the
    /// three administrator roles may insert, while UpdateFacility below also admits User.
    /// </summary>
    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public override async Task<FacilityResponse> InsertFacility(FacilityRequest request, ServerCallContext context)
    {
      try
      {
        // Duplicates are detected only by exact FacilityName equality, and a matching name skips
        // the insert and returns "already exists" instead.
        Facility ifExists = await _db.Facilities.FirstOrDefaultAsync(e => e.FacilityName == request.FacilityName);
        if (ifExists is null)
        {
          // The new row takes its creation time from the server's local clock. A CreatedBy that is
          // not a valid Guid throws before anything is added and ends in the catch with the parse
          // message.
          Facility facility = new()
          {
            FacilityName = request.FacilityName,
            FacilityDescription = request.FacilityDescription,
            DateCreated = DateTime.Now,
            CreatedBy = Guid.Parse(request.CreatedBy)
          };
          _db.Facilities.Add(facility);
          await _db.SaveChangesAsync();
          return new FacilityResponse
          {
            ResponseMessage = $"Successfully added {request.FacilityName}"
          };
        }
        return new FacilityResponse
        {
          ResponseMessage = $"{request.FacilityName} already exists"
        };
      }
      catch (Exception e)
      {
        // Any failure, from parsing or saving, becomes an ordinary reply whose message is the
        // exception text.
        return new FacilityResponse
        {
          ResponseMessage = e.Message
        };
      }
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
    public override async Task<FacilityResponse> UpdateFacility(FacilityRequest request, ServerCallContext context)
    {
      try
      {
        // Guid.Parse runs on the request id, so an empty or malformed FacilityId throws and is
        // reported through the catch rather than as "Facility Not Found".
        Facility existing = await _db.Facilities.FirstOrDefaultAsync(e => e.FacilityId == Guid.Parse(request.FacilityId));
        if (existing is not null)
        {
          existing.FacilityName = request.FacilityName;
          existing.FacilityDescription = request.FacilityDescription;
          // Update overwrites CreatedBy and resets DateCreated to now, so after an edit these
          // fields describe the latest editor and edit time, not the original creation.
          existing.CreatedBy = Guid.Parse(request.CreatedBy);
          existing.DateCreated = DateTime.Now;
          await _db.SaveChangesAsync();
          // Success is reported with the word "Found" followed by the saved name.
          return new FacilityResponse
          {
            ResponseMessage = $"Found {existing.FacilityName}"
          };
        }
        return new FacilityResponse
        {
          ResponseMessage = $"Facility Not Found"
        };
      }
      catch (Exception e)
      {
        return new FacilityResponse
        {
          ResponseMessage = e.Message
        };
      }
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public override async Task<FacilityRequest> GetFacilityById(FacilityLookupModel request, ServerCallContext context)    {
      // Starting from an empty message means an unknown id returns default field values rather
      // than null.
      FacilityRequest facility = new();
      Facility ifExists = await _db.Facilities.FirstOrDefaultAsync(e => e.FacilityId == Guid.Parse(request.FacilityId));
      if (ifExists is not null)
      {
        // DateAdded uses DateTime.ToString with the server's current culture, and CreatedBy is
        // always sent back as an empty string.
        facility = new FacilityRequest()
        {
          FacilityId = ifExists.FacilityId.ToString(),
          FacilityName = ifExists.FacilityName,
          FacilityDescription = ifExists.FacilityDescription,
          DateAdded = ifExists.DateCreated.ToString(),
          CreatedBy = ""
        };
      }
      return facility;
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
    public override async Task<FacilitiesList> GetAllFacilitiesByResidenceById(ResidenceFacilityLookupModel request, ServerCallContext context)    {
      FacilitiesList lists = new();
      List<FacilityRequest> facilities = new();
      // The {0} placeholder is filled by FromSqlRaw from the parsed Guid argument, so EF Core
      // sends it as a database parameter instead of splicing text into the SQL. Because the WHERE
      // clause filters on a ResidenceFacility column, facilities with no link row drop out,
      // leaving only those linked to the given residence.
      string query = @"
                        SELECT Facility.* FROM Facility
                        LEFT JOIN ResidenceFacility ON Facility.FacilityId = ResidenceFacility.FacilityId
                        WHERE ResidenceFacility.ResidenceId = {0}";
      // Rows are materialised as the ResidenceFacility entity type, so the Facility.* columns have
      // to line up with that type's mapped properties.
      List<RMS.Utility.Models.ResidenceFacility> ifExist = await _db.ResidenceFacilities.FromSqlRaw(query, Guid.Parse(request.ResidenceId)).ToListAsync();
      if (ifExist.Any())
      {
        foreach (RMS.Utility.Models.ResidenceFacility item in ifExist)
        {
          // Ids here are upper-cased, unlike GetAllFacilities, which returns the Guid's default
          // lowercase text.
          facilities.Add(new FacilityRequest()
          {
            FacilityId = item.FacilityId.ToString().ToUpper(),
            FacilityName = item.FacilityName,
            FacilityDescription = item.FacilityDescription
          });
        }
        // Adding a collection appends every item to the repeated protobuf field; with no matches
        // the list is returned empty, not null.
        lists.FacilitiesList_.Add(facilities);
      }
      return lists;
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public override async Task<FacilitiesList> GetAllFacilities(Empty request, ServerCallContext context)
    {
      FacilitiesList lists = new();
      List<FacilityRequest> facilities = new();
      // Facilities with a null or empty name are left out of the listing.
      List<Facility> ifExist = await _db.Facilities.Where(e => !string.IsNullOrEmpty(e.FacilityName)).ToListAsync();
      if (ifExist.Any())
      {
        foreach (Facility item in ifExist)
        {
          facilities.Add(new FacilityRequest()
          {
            FacilityId = item.FacilityId.ToString(),
            FacilityName = item.FacilityName,
            FacilityDescription = item.FacilityDescription
          });
        }
        lists.FacilitiesList_.Add(facilities);
      }
      return lists;
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public override async Task<FacilityResponse> DeleteFacility(FacilityLookupModel request, ServerCallContext context)    {
      try
      {
        // A malformed FacilityId throws in Guid.Parse and comes back as the exception message.
        Facility ifExists = await _db.Facilities.FirstOrDefaultAsync(e => e.FacilityId == Guid.Parse(request.FacilityId));
        if (ifExists is null)
        {
          return new FacilityResponse
          {
            ResponseMessage = "Not found"
          };
        }
        _db.Facilities.Remove(ifExists);
        int result = await _db.SaveChangesAsync();
        if (result > -1)
        {
          return new FacilityResponse
          {
            ResponseMessage = "Successfully removed"
          };
        }
        else
        {
          return new FacilityResponse
          {
            ResponseMessage = "No item removed"
          };
        }
      }
      catch (Exception e)
      {
        return new FacilityResponse
        {
          ResponseMessage = e.Message
        };
      }
    }
  }
}
