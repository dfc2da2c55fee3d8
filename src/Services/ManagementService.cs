/*
 * Manages management contacts and their attached documents over gRPC, storing both through
 * AppDbContext. A management record owns zero or more ManagementDoc rows linked by ManagementId.
 * The write calls keep that link by saving the parent before its documents and deleting the
 * documents before the parent. Updates replace the whole document set rather than merging it. Each
 * document is saved in its own SaveChangesAsync call, so a failure part way leaves earlier rows
 * stored while the catch returns only the exception text in ResponseMessage.
 */
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.Utility.Models;
using static RMS.GrpcService.RpcManagement;

namespace RMS.GrpcService.Services
{
  public class ManagementService : RpcManagementBase
  {
    private readonly AppDbContext _db;
    private readonly AuthConfig _config;
    public ManagementService(AppDbContext db, AuthConfig authConfig)
    {
      _db = db;
      _config = authConfig;
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
    public override async Task<ManagementResponse> InsertManagement(ManagementRequest request, ServerCallContext context)
    {
      try
      {
        // Email address is the uniqueness key here, and an existing match returns "not added"
        // without touching the database.
        Management ifExists = await _db.Managements.FirstOrDefaultAsync(e => e.EmailAddress == request.EmailAddress);
        if (ifExists is null)
        {
          // A CreatedBy that is not a Guid throws inside this initializer, before anything is
          // added or saved.
          Management management = new()
          {
            FirstName = request.FirstName,
            LastName = request.LastName,
            EmailAddress = request.EmailAddress,
            DateCreated = DateTime.Now,
            MobileNumber = request.MobileNumber,
            CreatedBy = Guid.Parse(request.CreatedBy)
          };
          _ = _db.Managements.Add(management);
          // Saving the parent first puts the management row in the database, with its ManagementId
          // set on the tracked entity, before any document row that refers to it is added.
          _ = await _db.SaveChangesAsync();
          // An empty ManagementDoc list still succeeds and leaves the record with no documents.
          foreach (ManagementDocModel doc in request.ManagementDoc)
          {
            ManagementDoc manageDoc = new()
            {
              ManageDocContent = doc.DocContent,
              ManageDocName = doc.DocName,
              ManageDocType = doc.DocType,
              ManagementId = management.ManagementId
            };
            _db.ManagementDocs.Add(manageDoc);
            _ = await _db.SaveChangesAsync();
          }
          return new ManagementResponse
          {
            ResponseMessage = $"Successfully added {request.FirstName} {request.LastName}"
          };
        }
        return new ManagementResponse
        {
          ResponseMessage = $"{request.FirstName} {request.LastName} not added"
        };
      }
      catch (Exception e)
      {
        return new ManagementResponse
        {
          ResponseMessage = e.Message
        };
      }
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
    public override async Task<ManagementResponse> UpdateManagement(ManagementRequest request, ServerCallContext context)
    {
      try
      {
        // The record is found by ManageId. CreatedBy is not changed on update, but DateCreated is
        // reset to the current time.
        Management ifExists = await _db.Managements.FirstOrDefaultAsync(e => e.ManagementId == Guid.Parse(request.ManageId));
        if (ifExists is not null)
        {
          ifExists.FirstName = request.FirstName;
          ifExists.LastName = request.LastName;
          ifExists.DateCreated = DateTime.Now;
          ifExists.EmailAddress = request.EmailAddress;
          ifExists.MobileNumber = request.MobileNumber;
          _ = await _db.SaveChangesAsync();
          // Existing documents are deleted and saved before the request's documents are inserted,
          // so the stored set ends up matching exactly what the request carries, and sending no
          // documents clears them all. If an insert fails after this point, the old documents are
          // already gone.
          List<ManagementDoc> oldDocs = await _db.ManagementDocs.Where(e => e.ManagementId == ifExists.ManagementId).ToListAsync();
          if (oldDocs.Count > 0)
          {
            _db.ManagementDocs.RemoveRange(oldDocs);
            _ = await _db.SaveChangesAsync();
          }
          foreach (ManagementDocModel manageDoc in request.ManagementDoc)
          {
            ManagementDoc doc = new()
            {
              ManageDocContent = manageDoc.DocContent,
              ManageDocName = manageDoc.DocName,
              ManageDocType = manageDoc.DocType,
              ManagementId = ifExists.ManagementId
            };
            _ = _db.ManagementDocs.Add(doc);
            _ = await _db.SaveChangesAsync();
          }
          return new ManagementResponse
          {
            ResponseMessage = $"Successfully update {request.FirstName} {request.LastName}"
          };
        }
        return new ManagementResponse
        {
          ResponseMessage = $"{request.FirstName} {request.LastName} not found"
        };
      }
      catch (Exception e)
      {
        return new ManagementResponse
        {
          ResponseMessage = e.Message
        };
      }
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public override async Task<ManagementRequest> GetManagementById(ManagementLookupModel request, ServerCallContext context)    {
      ManagementRequest lookupManagementModel = new ManagementRequest();
      Management ifExists = await _db.Managements.FirstOrDefaultAsync(e => e.ManagementId == Guid.Parse(request.ManagementId));
      if (ifExists is not null)
      {
        // DateCreated uses the "F" pattern (full date with long time) here, while
        // GetAllManagements uses "D" (long date only), and both follow the server culture.
        // Documents are not included in either reply.
        lookupManagementModel = new()
        {
          ManageId = ifExists.ManagementId.ToString().ToUpper(),
          FirstName = ifExists.FirstName,
          LastName = ifExists.LastName,
          EmailAddress = ifExists.EmailAddress,
          MobileNumber = ifExists.MobileNumber,
          DateCreated = $"{ifExists.DateCreated:F}"
        };
      }
      return lookupManagementModel;
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public override async Task<ManagementsList> GetAllManagements(Empty request, ServerCallContext context)
    {
      ManagementsList managementsList = new ManagementsList();
      List<ManagementRequest> lookUps = new List<ManagementRequest>();
      // Only records with a non-empty FirstName are listed, and an empty result still returns an
      // empty list.
      List<Management> ifExist = await _db.Managements.Where(e => !string.IsNullOrEmpty(e.FirstName)).ToListAsync();
      if (ifExist.Any())
      {
        foreach (var item in ifExist)
        {
          lookUps.Add(new ManagementRequest()
          {
            ManageId = item.ManagementId.ToString().ToUpper(),
            FirstName = item.FirstName,
            LastName = item.LastName,
            EmailAddress = item.EmailAddress,
            MobileNumber = item.MobileNumber,
            DateCreated = $"{ item.DateCreated:D}"
          });
        }
        managementsList.ManagementsList_.Add(lookUps);
      }
      return managementsList;
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public override async Task<ManagementDocModel> GetManagementDocById(ManagementDocLookUpModel request, ServerCallContext context)
    {
      // A malformed DocId throws out of the call, while an unknown one returns an empty
      // ManagementDocModel.
      ManagementDoc ifExists = await _db.ManagementDocs.FirstOrDefaultAsync(e => e.ManageDocId == Guid.Parse(request.DocId));
      ManagementDocModel docModel = new();
      if (ifExists is not null)
      {
        // The null-forgiving operator only silences the compiler. Generated protobuf setters
        // reject null, so a document whose stored content is null would throw here.
        docModel = new()
        {
          DocId = ifExists.ManageDocId.ToString().ToUpper(),
          DocName = ifExists.ManageDocName,
          DocType = ifExists.ManageDocType,
          DocContent = ifExists.ManageDocContent!
        };
      }
      return docModel;
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public override async Task<ManagementResponse> DeleteManagement(ManagementLookupModel request, ServerCallContext context)    {
      try
      {
        Management ifExists = await _db.Managements.FirstOrDefaultAsync(e => e.ManagementId == Guid.Parse(request.ManagementId));
        if (ifExists is null)
        {
          return new ManagementResponse
          {
            ResponseMessage = "Not found"
          };
        }
        // Documents are removed and saved before the parent, so no document row is left pointing
        // at a deleted management record. If the parent delete then fails, the documents are
        // already gone.
        List<ManagementDoc> ifExistmanageDoc = await _db.ManagementDocs.Where(e => e.ManagementId == ifExists.ManagementId).ToListAsync();
        if (ifExistmanageDoc.Count > 0)
        {
          _db.ManagementDocs.RemoveRange(ifExistmanageDoc);
          _ = await _db.SaveChangesAsync();
        }
        _ = _db.Managements.Remove(ifExists);
        int result = await _db.SaveChangesAsync();
        if (result > -1)
        {
          return new ManagementResponse
          {
            ResponseMessage = "Successfully removed"
          };
        }
        else
        {
          return new ManagementResponse
          {
            ResponseMessage = "No item removed"
          };
        }
      }
      catch (Exception e)
      {
        return new ManagementResponse
        {
          ResponseMessage = e.Message
        };
      }
    }
  }
}
