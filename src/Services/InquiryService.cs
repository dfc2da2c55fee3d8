/*
 * Handles gRPC calls that record, edit, look up, list and delete inquiries about residences. It
 * stores them through AppDbContext and maps between the Inquiry entity and the InquiryRequest
 * message, whose PropertyBeingInquiredFor field carries the residence id as a string. Insert,
 * update and delete catch every exception and return its text in ResponseMessage, while the
 * lookups have no catch. Listing first confirms the residence exists and then returns every
 * inquiry pointing at it, with ids upper-cased the same way as in the single lookup.
 */
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.Utility.Models;
using RMS.Utility.Models.Inquiry;
using static RMS.GrpcService.RpcInquiry;

namespace RMS.GrpcService.Services
{
  public class InquiryService : RpcInquiryBase
  {
    private readonly AppDbContext _db;
    private readonly AuthConfig _config;
    public InquiryService(AppDbContext db, AuthConfig authConfig)
    {
      _db = db;
      _config = authConfig;
    }

    /// <summary>
    /// Any of the listed roles, including User, may submit or edit an inquiry, while the single
    /// lookup and delete are limited to the administrator roles.
    /// </summary>
    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
    public override async Task<InquiryResponse> InsertInquiry(InquiryRequest request, ServerCallContext context)
    {
      try
      {
        // A residence id of two characters or fewer skips the insert and falls through to "No
        // property information was given". A longer value that is not a Guid throws in Guid.Parse
        // and is reported through the catch.
        if (request.PropertyBeingInquiredFor.Length > 2)
        {
          // ClientId is fixed at 1 and Read starts false for each new inquiry, and DateCreated
          // comes from the server's local clock.
          Inquiry inquiry = new()
          {
            ResidenceId = Guid.Parse(request.PropertyBeingInquiredFor),
            Name = request.Name,
            ClientId = 1,
            Email = request.Email,
            PhoneNumber = request.Phone,
            DateCreated = DateTime.Now,
            Read = false,
            Message = request.Message
          };
          _db.Inquirys.Add(inquiry);
          int result = await _db.SaveChangesAsync();
          if (result > -1)
          {
            return new InquiryResponse
            {
              ResponseMessage = $"Successfully added {request.PropertyBeingInquiredFor}"
            };
          }
        }
        return new InquiryResponse
        {
          ResponseMessage = "No property information was given"
        };
      }
      catch (Exception e)
      {
        return new InquiryResponse
        {
          ResponseMessage = e.Message
        };
      }
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
    public override async Task<InquiryResponse> UpdateInquiry(InquiryRequest request, ServerCallContext context)
    {
      try
      {
        // The inquiry is found by InquiryId, and a malformed id is reported through the catch as
        // the parse error.
        Inquiry inquiry = await _db.Inquirys.FirstOrDefaultAsync(e => e.InquiryId == Guid.Parse(request.InquiryId));
        if (inquiry is not null)
        {
          // Every editable field, including the read flag, is replaced from the request, so a
          // caller that only wants to mark an inquiry read must resend the other fields too.
          // DateCreated is left untouched.
          inquiry.ResidenceId = Guid.Parse(request.PropertyBeingInquiredFor);
          inquiry.Name = request.Name;
          inquiry.Email = request.Email;
          inquiry.PhoneNumber = request.Phone;
          inquiry.Message = request.Message;
          inquiry.Read = request.IsRead;
          int result = await _db.SaveChangesAsync();
          if (result > -1)
          {
            return new InquiryResponse
            {
              ResponseMessage = $"Successfully updated {request.PropertyBeingInquiredFor}"
            };
          }
        }
        return new InquiryResponse
        {
          ResponseMessage = "Inquiry not found"
        };
      }
      catch (Exception e)
      {
        return new InquiryResponse
        {
          ResponseMessage = e.Message
        };
      }
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public override async Task<InquiryRequest> GetInquiryById(InquiryLookupModel request, ServerCallContext context)    {
      InquiryRequest inquiryRequest = new InquiryRequest();
      // An unknown id returns an empty InquiryRequest, while a malformed one throws out of the
      // call because nothing here catches it.
      Inquiry ifExists = await _db.Inquirys.FirstOrDefaultAsync(e => e.InquiryId == Guid.Parse(request.InquiryId));
      if (ifExists is not null)
      {
        inquiryRequest = new()
        {
          InquiryId = ifExists.InquiryId.ToString().ToUpper(),
          PropertyBeingInquiredFor = ifExists.ResidenceId.ToString().ToUpper(),
          Phone = ifExists.PhoneNumber,
          Email = ifExists.Email,
          IsRead = ifExists.Read,
          Name = ifExists.Name,
          Message = ifExists.Message
        };
      }
      return inquiryRequest;
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
    public override async Task<InquirysList> GetAllInquirys(ResInquiryLookupModel request, ServerCallContext context)    {
      InquirysList lists = new InquirysList();
      List<InquiryRequest> lookUps = new List<InquiryRequest>();
      // A null, empty or whitespace ResidenceId, or one naming no stored residence, returns an
      // empty list.
      if (!string.IsNullOrEmpty(request.ResidenceId) && !string.IsNullOrWhiteSpace(request.ResidenceId))
      {
        // FindAsync looks the residence up by primary key, checking entities already tracked by
        // the context before querying the database.
        RMS.Utility.Models.Residence residence = await _db.Residences.FindAsync(Guid.Parse(request.ResidenceId));
        if (residence is not null)
        {
          List<RMS.Utility.Models.Inquiry.Inquiry> ifExist = await _db.Inquirys.Where(e => e.ResidenceId == residence.ResidenceId).ToListAsync();
          foreach (var item in ifExist)
          {
            lookUps.Add(new InquiryRequest()
            {
              InquiryId = item.InquiryId.ToString().ToUpper(),
              PropertyBeingInquiredFor = item.ResidenceId.ToString().ToUpper(),
              Phone = item.PhoneNumber,
              Email = item.Email,
              Name = item.Name,
              IsRead = item.Read,
              Message = item.Message
            });
          }
          // All found inquiries are appended at once, so a residence with no inquiries still
          // yields an empty list.
          lists.InquirysList_.Add(lookUps);
        }
      }
      return lists;
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public override async Task<InquiryResponse> DeleteInquiry(InquiryLookupModel request, ServerCallContext context)    {
      try
      {
        // Blank ids are answered with "No information was given for deletion" before any parsing
        // is attempted.
        if (!string.IsNullOrEmpty(request.InquiryId) && !string.IsNullOrWhiteSpace(request.InquiryId))
        {
          // A non-blank id that is not a Guid throws here and is returned as the exception
          // message.
          RMS.Utility.Models.Inquiry.Inquiry ifExists = await _db.Inquirys.FirstOrDefaultAsync(e => e.InquiryId == Guid.Parse(request.InquiryId));
          if (ifExists is null)
          {
            return new InquiryResponse
            {
              ResponseMessage = "Inquiry not found"
            };
          }
          _db.Inquirys.Remove(ifExists);
          int result = await _db.SaveChangesAsync();
          if (result > -1)
          {
            return new InquiryResponse
            {
              ResponseMessage = "Successfully removed"
            };
          }
          else
          {
            return new InquiryResponse
            {
              ResponseMessage = "No item removed"
            };
          }
        }
        return new InquiryResponse
        {
          ResponseMessage = "No information was given for deletion"
        };
      }
      catch (Exception e)
      {
        return new InquiryResponse
        {
          ResponseMessage = e.Message
        };
      }
    }
  }
}
