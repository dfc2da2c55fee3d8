/*
 * Serves the gRPC technician endpoints: approving or cancelling pending technician registrations,
 * reading Technician rows and their TechnicianDocs into protobuf messages, saving technicians
 * through SaveTechnicianAsync and then replacing their documents, and deleting rows. Every method
 * works on the injected AppDbContext. Where a caller in the Technician or User role must be
 * limited to its own account, the methods also use the AuthConfig role and user id. Reads copy
 * each row into a fresh Technician and then into a TechnicianRequest, turning dates into UTC
 * Timestamps and document bytes into base64. Writes go the other way and decode base64 into bytes.
 * On insert and update, the stored documents of an account are replaced as a whole rather than
 * merged.
 */
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using System.Linq;
using System.Globalization;
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.Utility.Utility;
using RMS.GrpcService.Utility;
using RMS.Utility.Models;
using Google.Protobuf.WellKnownTypes;
using static RMS.GrpcService.RpcTechnician;
using RMS.Utility.Statics;
using RMS.Utility.CustomExceptions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace RMS.GrpcService.Services
{
    public partial class TechnicianService : RpcTechnicianBase
    {
        /// <summary>
        /// Both dependencies are kept in fields for every RPC of this class, so the queries and the
        /// SaveChangesAsync calls within one call share a single context and its change tracking.
        /// </summary>
        public TechnicianService(AppDbContext db, AuthConfig authConfig)
        {
            _db = db;
            _authConfig = authConfig;
        }

        /// <summary>
        /// Approves or cancels a technician registration that is still pending. The comma-separated
        /// role list admits a caller in any one of the four roles. Only a Technicians row whose
        /// email matches and whose status equals TaskInfo.Pending is acted on. Anything else
        /// returns the deactivated-or-missing error without touching the database.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,Technician")]
        public override async Task<TechnicianResponse> StatusUpdateTechnician(TechnicianRequest request, ServerCallContext context)
        {
            // Only the request side is lowercased here; the stored Email is compared exactly as
            // saved.
            var ifExists = await _db.Technicians.Where(x => x.Email.Equals(request.Email.ToLower()) && x.Status.Equals(TaskInfo.Pending)).FirstOrDefaultAsync();
            if (ifExists == null)
            {
                return new TechnicianResponse
                {
                    ErrorDetails = "Provided email address is either deactivated or does not exists"
                };
            }

            // The status text is normalized before the branch: trimmed, lowercased, then
            // title-cased with en-US rules. For example, " aPPROVED " becomes "Approved" before it
            // is compared with the TaskInfo constants.
            var trimmed = request.Status.Trim();
            var textInfo = new CultureInfo("en-US", false).TextInfo;
            trimmed = textInfo.ToTitleCase(trimmed.ToLower());
            // The account user behind the pending row is loaded for its email address, which both
            // branches use as the notification recipient.
            var user = await _db.Users.Where(x => x.Id == ifExists.AccountId).FirstOrDefaultAsync();

            // On approval, SaveTechnicianAsync runs with the pending row's AccountId, the account
            // user as requester and the Insert execution type. A mail notification follows, and
            // the response carries only the success text.
            if (trimmed == TaskInfo.Approved)
            {
                var saveResult = await SaveTechnicianAsync(db: _db, request: request, requestedBy: user, executionType: ExecutionType.Insert, returnUserId: ifExists.AccountId);
                SendNotification notification = new()
                {
                    Email = user.Email,
                    Message = "Your Technician's request has been approved. You may now login to your account.",
                    Subject = "Your Technician's request has been approved."
                };
                var sendNotification = notification.MailNotification();
                return new TechnicianResponse
                {
                    SuccessDetails = "Technician's request has been approved. He may now login to his account."
                };
            }
            else if (trimmed == TaskInfo.Cancelled)
            {
                // On cancellation the user is mailed first, then the pending row is removed and
                // the removal is saved.
                SendNotification notification = new()
                {
                    Email = user.Email,
                    Message = "Your Technician's request has been cancelled. You may contact our technical support to learn more.",
                    Subject = "Your Technician's request has been cancelled."
                };
                var sendNotification = notification.MailNotification();

                _db.Technicians.RemoveRange(ifExists);
                await _db.SaveChangesAsync();
                return new TechnicianResponse
                {
                    SuccessDetails = "Technician's request has been cancelled. He may contact our technical support to learn more."
                };
            }

            // A status that matches neither constant leaves the row untouched and returns the
            // "Invalid key." error.
            return new TechnicianResponse
            {
                ErrorDetails = "Invalid key."
            };
        }

        /// <summary>
        /// Lists one account's rows whose status equals TaskInfo.Pending, each with all of that
        /// account's documents. When the configured role is Technician, only rows whose AccountId
        /// equals the configured UserId pass. For every other role the third condition is true, so
        /// only status and AccountId filter. Example: a Technician with UserId 7 asking for
        /// AccountId 9 gets an empty list, not an error.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,Technician")]
        public override async Task<TechniciansList> GetPendingTechnicianById(TechnicianLookupModel request, ServerCallContext context)
        {
            TechniciansList result = new();
            List<TechnicianRequest> details = new();
            var data = await _db.Technicians.Where(x => x.Status == TaskInfo.Pending && x.AccountId == request.AccountId && (_authConfig.UserRole != "Technician" || x.AccountId == _authConfig.UserId)).ToListAsync();

            foreach (var item in data)
            {
                // Each row is first copied field by field into a new Technician, and that copy,
                // not the tracked entity, is mapped onto the protobuf message.
                var ifExists = new Technician
                {
                    TechnicianID = item.TechnicianID,
                    AccountId = item.AccountId,
                    ManagedBy = item.ManagedBy,
                    Status = item.Status,
                    Firstname = item.Firstname,
                    Middlename = item.Middlename,
                    Lastname = item.Lastname,
                    EmployeeID = item.EmployeeID,
                    Gender = item.Gender,
                    DateHired = item.DateHired,
                    Email = item.Email,
                    PhoneNumber = item.PhoneNumber,
                    BirthDate = item.BirthDate,
                    Address = item.Address,
                    Postal = item.Postal,
                    Created = item.Created,
                    LastModified = item.LastModified
                };

                // Timestamp.FromDateTime accepts only DateTime values of UTC kind, so every date
                // goes through ToUniversalTime first. A value of Unspecified kind is treated as
                // local time by that conversion.
                TechnicianRequest tmpRequest = new();
                tmpRequest.TechnicianID = ifExists.TechnicianID;
                tmpRequest.AccountId = ifExists.AccountId;
                tmpRequest.ManagedBy = ifExists.ManagedBy;
                tmpRequest.Status = ifExists.Status;
                tmpRequest.Firstname = ifExists.Firstname;
                tmpRequest.Middlename = ifExists.Middlename;
                tmpRequest.Lastname = ifExists.Lastname;
                tmpRequest.EmployeeID = ifExists.EmployeeID;
                tmpRequest.Gender = ifExists.Gender;
                tmpRequest.DateHired = Timestamp.FromDateTime(ifExists.DateHired.ToUniversalTime());
                tmpRequest.Email = ifExists.Email;
                tmpRequest.PhoneNumber = ifExists.PhoneNumber;
                tmpRequest.BirthDate = Timestamp.FromDateTime(ifExists.BirthDate.ToUniversalTime());
                tmpRequest.Address = ifExists.Address;
                tmpRequest.Postal = ifExists.Postal;
                tmpRequest.Created = Timestamp.FromDateTime(ifExists.Created.ToUniversalTime());
                tmpRequest.LastModified = Timestamp.FromDateTime(ifExists.LastModified.ToUniversalTime());

                // Documents are loaded with a separate query for each technician row, keyed by
                // AccountId, and their bytes are sent as base64 text. An account with no documents
                // gets an empty Documents list.
                var docs = await _db.TechnicianDocs.Where(x => x.AccountId == ifExists.AccountId).ToListAsync();

                foreach(var doc in docs)
                {
                    var documents = new TechnicianDocsModel
                    {
                        AccountId = doc.AccountId,
                        Name = doc.Name,
                        Extension = doc.Extension,
                        Image = Convert.ToBase64String(doc.Image),
                        Created = Timestamp.FromDateTime(doc.Created.ToUniversalTime())
                    };
                    tmpRequest.Documents.Add(documents);
                }

                details.Add(tmpRequest);
            }
            // When no rows match, the reply is an empty TechnicianList rather than an error.
            result.TechnicianList.AddRange(details);

            return result;
        }

        /// <summary>
        /// Same mapping, role restriction and per-row document loading as the pending lookup, but
        /// only rows whose status equals TaskInfo.Approved are returned.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,Technician")]
        public override async Task<TechniciansList> GetActiveTechnicianById(TechnicianLookupModel request, ServerCallContext context)
        {
            TechniciansList result = new();
            List<TechnicianRequest> details = new();
            var data = await _db.Technicians.Where(x => x.Status == TaskInfo.Approved && x.AccountId == request.AccountId && (_authConfig.UserRole != "Technician" || x.AccountId == _authConfig.UserId)).ToListAsync();

            foreach (var item in data)
            {
                var ifExists = new Technician
                {
                    TechnicianID = item.TechnicianID,
                    AccountId = item.AccountId,
                    ManagedBy = item.ManagedBy,
                    Status = item.Status,
                    Firstname = item.Firstname,
                    Middlename = item.Middlename,
                    Lastname = item.Lastname,
                    EmployeeID = item.EmployeeID,
                    Gender = item.Gender,
                    DateHired = item.DateHired,
                    Email = item.Email,
                    PhoneNumber = item.PhoneNumber,
                    BirthDate = item.BirthDate,
                    Address = item.Address,
                    Postal = item.Postal,
                    Created = item.Created,
                    LastModified = item.LastModified
                };

                TechnicianRequest tmpRequest = new();
                tmpRequest.TechnicianID = ifExists.TechnicianID;
                tmpRequest.AccountId = ifExists.AccountId;
                tmpRequest.ManagedBy = ifExists.ManagedBy;
                tmpRequest.Status = ifExists.Status;
                tmpRequest.Firstname = ifExists.Firstname;
                tmpRequest.Middlename = ifExists.Middlename;
                tmpRequest.Lastname = ifExists.Lastname;
                tmpRequest.EmployeeID = ifExists.EmployeeID;
                tmpRequest.Gender = ifExists.Gender;
                tmpRequest.DateHired = Timestamp.FromDateTime(ifExists.DateHired.ToUniversalTime());
                tmpRequest.Email = ifExists.Email;
                tmpRequest.PhoneNumber = ifExists.PhoneNumber;
                tmpRequest.BirthDate = Timestamp.FromDateTime(ifExists.BirthDate.ToUniversalTime());
                tmpRequest.Address = ifExists.Address;
                tmpRequest.Postal = ifExists.Postal;
                tmpRequest.Created = Timestamp.FromDateTime(ifExists.Created.ToUniversalTime());
                tmpRequest.LastModified = Timestamp.FromDateTime(ifExists.LastModified.ToUniversalTime());

                // As in the pending lookup, one document query runs per returned technician row.
                var docs = await _db.TechnicianDocs.Where(x => x.AccountId == ifExists.AccountId).ToListAsync();

                foreach (var doc in docs)
                {
                    var documents = new TechnicianDocsModel
                    {
                        AccountId = doc.AccountId,
                        Name = doc.Name,
                        Extension = doc.Extension,
                        Image = Convert.ToBase64String(doc.Image),
                        Created = Timestamp.FromDateTime(doc.Created.ToUniversalTime())
                    };
                    tmpRequest.Documents.Add(documents);
                }

                details.Add(tmpRequest);
            }

            result.TechnicianList.AddRange(details);

            return result;
        }

        /// <summary>
        /// Returns the account's rows whose status equals TaskInfo.Complete, under the same
        /// Technician-role restriction. Unlike the pending and active lookups it attaches no
        /// documents, so each message's Documents list stays empty.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,Technician")]
        public override async Task<TechniciansList> GetCompleteTechnicianById(TechnicianLookupModel request, ServerCallContext context)
        {
            TechniciansList result = new();
            List<TechnicianRequest> details = new();
            var data = await _db.Technicians.Where(x => x.Status == TaskInfo.Complete && x.AccountId == request.AccountId && (_authConfig.UserRole != "Technician" || x.AccountId == _authConfig.UserId)).ToListAsync();

            foreach (var item in data)
            {
                var ifExists = new Technician
                {
                    TechnicianID = item.TechnicianID,
                    AccountId = item.AccountId,
                    ManagedBy = item.ManagedBy,
                    Status = item.Status,
                    Firstname = item.Firstname,
                    Middlename = item.Middlename,
                    Lastname = item.Lastname,
                    EmployeeID = item.EmployeeID,
                    Gender = item.Gender,
                    DateHired = item.DateHired,
                    Email = item.Email,
                    PhoneNumber = item.PhoneNumber,
                    BirthDate = item.BirthDate,
                    Address = item.Address,
                    Postal = item.Postal,
                    Created = item.Created,
                    LastModified = item.LastModified
                };

                // Only the row fields are mapped here; dates still go through ToUniversalTime
                // because Timestamp requires UTC kind.
                TechnicianRequest tmpRequest = new();
                tmpRequest.TechnicianID = ifExists.TechnicianID;
                tmpRequest.AccountId = ifExists.AccountId;
                tmpRequest.ManagedBy = ifExists.ManagedBy;
                tmpRequest.Status = ifExists.Status;
                tmpRequest.Firstname = ifExists.Firstname;
                tmpRequest.Middlename = ifExists.Middlename;
                tmpRequest.Lastname = ifExists.Lastname;
                tmpRequest.EmployeeID = ifExists.EmployeeID;
                tmpRequest.Gender = ifExists.Gender;
                tmpRequest.DateHired = Timestamp.FromDateTime(ifExists.DateHired.ToUniversalTime());
                tmpRequest.Email = ifExists.Email;
                tmpRequest.PhoneNumber = ifExists.PhoneNumber;
                tmpRequest.BirthDate = Timestamp.FromDateTime(ifExists.BirthDate.ToUniversalTime());
                tmpRequest.Address = ifExists.Address;
                tmpRequest.Postal = ifExists.Postal;
                tmpRequest.Created = Timestamp.FromDateTime(ifExists.Created.ToUniversalTime());
                tmpRequest.LastModified = Timestamp.FromDateTime(ifExists.LastModified.ToUniversalTime());

                details.Add(tmpRequest);
            }

            result.TechnicianList.AddRange(details);

            return result;
        }

        /// <summary>
        /// Saves a technician on behalf of the signed-in staff member, then replaces that
        /// technician's documents with those in the request. The caller is read by authenticating
        /// the cookie scheme on the underlying HttpContext.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<TechnicianResponse> InsertTechnician(TechnicianRequest request, ServerCallContext context)
        {
            var httpContext = context.GetHttpContext();
            var authenticate = await httpContext.AuthenticateAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            // The first claim of the authenticated principal is taken as the user id and compared
            // with Users.Id as text, so the order of claims set at sign-in decides which user is
            // found.
            List<Claim> claims = authenticate.Principal.Claims.ToList();

            var user = await _db.Users.Where(x => x.Id.ToString() == claims[0].Value).FirstOrDefaultAsync();
            // The Managements row tied to this user is used as the requester only when the user's
            // role is "Management".
            var management = await _db.Managements.Where(x => x.AccountId == user.Id).FirstOrDefaultAsync();
            // An existing technician with the same email supplies its AccountId to
            // SaveTechnicianAsync; with no match, the ?? falls back to 0.
            var technician = await _db.Technicians.Where(x => x.Email == request.Email).FirstOrDefaultAsync();
            int foreignKey;
            // The requester passed to SaveTechnicianAsync depends on the Role stored on the user
            // row: the management record for "Management", the user itself for any other role.
            if (user.Role == "Management")
            {
                foreignKey = await SaveTechnicianAsync(db: _db, request: request, requestedBy: management, executionType: ExecutionType.Insert, returnUserId: technician?.AccountId ?? 0);
            }
            else
            {
                foreignKey = await SaveTechnicianAsync(db: _db, request: request, requestedBy: user, executionType: ExecutionType.Insert, returnUserId: technician?.AccountId ?? 0);
            }
            // The integer returned by SaveTechnicianAsync is used as the Technicians key to reload
            // the row, whose AccountId then owns the documents.
            technician = await _db.Technicians.FindAsync(foreignKey);


            // dbCtx refers to the same instance as _db, so the removal below and the later
            // additions go through one context.
            using var dbCtx = _db;
            // All documents of the account are deleted and saved before the new ones are added, so
            // the request's list replaces them completely. An empty list leaves the account with
            // no documents.
            dbCtx.TechnicianDocs.RemoveRange(dbCtx.TechnicianDocs.Where(x => x.AccountId == technician.AccountId));
            await dbCtx.SaveChangesAsync();

            // Each image arrives as base64 and is decoded to bytes. Convert.FromBase64String
            // throws FormatException on malformed text, and at that point the old documents have
            // already been deleted and saved.
            foreach (var document in request.Documents)
            {
                var doc = new TechnicianDocs
                {
                    AccountId = technician.AccountId,
                    Name = document.Name,
                    Extension = document.Extension,
                    Image = Convert.FromBase64String(document.Image),
                    Created = DateTime.UtcNow
                };
                _db.TechnicianDocs.Add(doc);
            }

            await _db.SaveChangesAsync();
            // The response carries only the key returned by SaveTechnicianAsync.
            return new TechnicianResponse
            {
                TechnicianID = foreignKey
            };
        }

        /// <summary>
        /// Updates an existing technician and replaces its documents. The User role is admitted
        /// here. When the configured role is "User", the row's AccountId must equal the signed-in
        /// user's id; otherwise "Invalid account id." is returned before anything is written.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public override async Task<TechnicianResponse> UpdateTechnician(TechnicianRequest request, ServerCallContext context)
        {
            var httpContext = context.GetHttpContext();
            var authenticate = await httpContext.AuthenticateAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            List<Claim> claims = authenticate.Principal.Claims.ToList();

            // Same caller lookup as in InsertTechnician: the first cookie claim is matched against
            // Users.Id as text.
            var user = await _db.Users.Where(x => x.Id.ToString() == claims[0].Value).FirstOrDefaultAsync();
            var management = await _db.Managements.Where(x => x.AccountId == user.Id).FirstOrDefaultAsync();
            var technician = await _db.Technicians.Where(x => x.AccountId == request.AccountId && (_authConfig.UserRole != "User" || x.AccountId == user.Id)).FirstOrDefaultAsync();
            if (technician == null)
            {
                return new TechnicianResponse { ErrorDetails = "Invalid account id." };
            }

            // The account user is the requester here, with the Update execution type and the
            // AccountId of the stored row.
            var foreignKey = await SaveTechnicianAsync(db: _db, request: request, requestedBy: user, executionType: ExecutionType.Update, returnUserId: technician.AccountId);
            // Both branches first delete every document of the account. New ones are decoded and
            // added only when the request carries documents, so sending an empty list clears them.
            // Example: an account with 3 stored documents updated with 2 ends with exactly those
            // 2; updated with 0, it ends with none.
            if (request.Documents.Count > 0)
            {
                var checkAll = await _db.TechnicianDocs.Where(x => x.AccountId == technician.AccountId).ToListAsync();

                foreach (var remove in checkAll)
                {
                    _db.TechnicianDocs.Remove(remove);
                }

                // Deletions are committed by their own SaveChangesAsync before any new document is
                // added.
                await _db.SaveChangesAsync();

                foreach (var document in request.Documents)
                {
                    var data = new TechnicianDocs
                    {
                        AccountId = technician.AccountId,
                        Name = document.Name,
                        Extension = document.Extension,
                        Image = Convert.FromBase64String(document.Image),
                        Created = DateTime.UtcNow
                    };
                    _db.TechnicianDocs.Add(data);
                }

                await _db.SaveChangesAsync();
            }
            else
            {
                var checkAll = await _db.TechnicianDocs.Where(x => x.AccountId == technician.AccountId).ToListAsync();

                foreach (var remove in checkAll)
                {
                    _db.TechnicianDocs.Remove(remove);
                }

                await _db.SaveChangesAsync();
            }

            return new TechnicianResponse
            {
                TechnicianID = foreignKey
            };
        }

        /// <summary>
        /// Returns one document chosen by account id and name, with its bytes as base64; the
        /// Created field of the reply is left unset. When nothing matches, a NotFoundException is
        /// thrown instead of an error message in the response.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<TechnicianDocsModel> ViewTechnicianById(TechnicianLookupModel request, ServerCallContext context)
        {
            // If one account holds several documents with the same name, FirstOrDefaultAsync
            // returns whichever row the database yields first.
            var ifExists = await _db.TechnicianDocs.Where(x => x.AccountId == request.AccountId && x.Name == request.Name).FirstOrDefaultAsync()
                ?? throw new NotFoundException($"Document {request.Name} of account {request.AccountId} is not found");

            return new TechnicianDocsModel
            {
                AccountId = ifExists.AccountId,
                Name = ifExists.Name,
                Extension = ifExists.Extension,
                Image = Convert.ToBase64String(ifExists.Image)
            };
        }

        /// <summary>
        /// Returns the first technician row of the account together with all its documents, and
        /// throws NotFoundException when the account has no row. No own-account filter is applied
        /// beyond the attribute's roles.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<TechnicianRequest> GetTechnicianById(TechnicianLookupModel request, ServerCallContext context)
        {
            var data = await _db.Technicians.Where(x => x.AccountId == request.AccountId).FirstOrDefaultAsync()
                ?? throw new NotFoundException($"Technician of account {request.AccountId} is not found");

            var ifExists = new Technician
            {
                TechnicianID = data.TechnicianID,
                AccountId = data.AccountId,
                ManagedBy = data.ManagedBy,
                Status = data.Status,
                Firstname = data.Firstname,
                Middlename = data.Middlename,
                Lastname = data.Lastname,
                EmployeeID = data.EmployeeID,
                Gender = data.Gender,
                DateHired = data.DateHired,
                Email = data.Email,
                PhoneNumber = data.PhoneNumber,
                BirthDate = data.BirthDate,
                Address = data.Address,
                Postal = data.Postal,
                Created = data.Created,
                LastModified = data.LastModified
            };

            TechnicianRequest tmpRequest = new();
            tmpRequest.TechnicianID = ifExists.TechnicianID;
            tmpRequest.AccountId = ifExists.AccountId;
            tmpRequest.ManagedBy = ifExists.ManagedBy;
            tmpRequest.Status = ifExists.Status;
            tmpRequest.Firstname = ifExists.Firstname;
            tmpRequest.Middlename = ifExists.Middlename;
            tmpRequest.Lastname = ifExists.Lastname;
            tmpRequest.EmployeeID = ifExists.EmployeeID;
            tmpRequest.Gender = ifExists.Gender;
            tmpRequest.DateHired = Timestamp.FromDateTime(ifExists.DateHired.ToUniversalTime());
            tmpRequest.Email = ifExists.Email;
            tmpRequest.PhoneNumber = ifExists.PhoneNumber;
            tmpRequest.BirthDate = Timestamp.FromDateTime(ifExists.BirthDate.ToUniversalTime());
            tmpRequest.Address = ifExists.Address;
            tmpRequest.Postal = ifExists.Postal;
            tmpRequest.Created = Timestamp.FromDateTime(ifExists.Created.ToUniversalTime());
            tmpRequest.LastModified = Timestamp.FromDateTime(ifExists.LastModified.ToUniversalTime());

            // Documents are mapped the same way as in the list calls, with their bytes as base64
            // and their Created date in UTC.
            var docs = await _db.TechnicianDocs.Where(x => x.AccountId == ifExists.AccountId).ToListAsync();

            foreach (var doc in docs)
            {
                var documents = new TechnicianDocsModel
                {
                    AccountId = doc.AccountId,
                    Name = doc.Name,
                    Extension = doc.Extension,
                    Image = Convert.ToBase64String(doc.Image),
                    Created = Timestamp.FromDateTime(doc.Created.ToUniversalTime())
                };
                tmpRequest.Documents.Add(documents);
            }

            return tmpRequest;
        }

        /// <summary>
        /// Returns every technician row with its documents, unfiltered. Each row costs one extra
        /// document query, so N technicians mean N + 1 queries in total.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<TechniciansList> GetAllTechnicians(Empty request, ServerCallContext context)
        {
            TechniciansList result = new();
            List<TechnicianRequest> details = new();
            var data = await _db.Technicians.ToListAsync();

            foreach (var item in data)
            {
                var ifExists = new Technician
                {
                    TechnicianID = item.TechnicianID,
                    AccountId = item.AccountId,
                    ManagedBy = item.ManagedBy,
                    Status = item.Status,
                    Firstname = item.Firstname,
                    Middlename = item.Middlename,
                    Lastname = item.Lastname,
                    EmployeeID = item.EmployeeID,
                    Gender = item.Gender,
                    DateHired = item.DateHired,
                    Email = item.Email,
                    PhoneNumber = item.PhoneNumber,
                    BirthDate = item.BirthDate,
                    Address = item.Address,
                    Postal = item.Postal,
                    Created = item.Created,
                    LastModified = item.LastModified
                };

                TechnicianRequest tmpRequest = new();
                tmpRequest.TechnicianID = ifExists.TechnicianID;
                tmpRequest.AccountId = ifExists.AccountId;
                tmpRequest.ManagedBy = ifExists.ManagedBy;
                tmpRequest.Status = ifExists.Status;
                tmpRequest.Firstname = ifExists.Firstname;
                tmpRequest.Middlename = ifExists.Middlename;
                tmpRequest.Lastname = ifExists.Lastname;
                tmpRequest.EmployeeID = ifExists.EmployeeID;
                tmpRequest.Gender = ifExists.Gender;
                tmpRequest.DateHired = Timestamp.FromDateTime(ifExists.DateHired.ToUniversalTime());
                tmpRequest.Email = ifExists.Email;
                tmpRequest.PhoneNumber = ifExists.PhoneNumber;
                tmpRequest.BirthDate = Timestamp.FromDateTime(ifExists.BirthDate.ToUniversalTime());
                tmpRequest.Address = ifExists.Address;
                tmpRequest.Postal = ifExists.Postal;
                tmpRequest.Created = Timestamp.FromDateTime(ifExists.Created.ToUniversalTime());
                tmpRequest.LastModified = Timestamp.FromDateTime(ifExists.LastModified.ToUniversalTime());

                var docs = await _db.TechnicianDocs.Where(x => x.AccountId == ifExists.AccountId).ToListAsync();

                foreach (var doc in docs)
                {
                    var documents = new TechnicianDocsModel
                    {
                        AccountId = doc.AccountId,
                        Name = doc.Name,
                        Extension = doc.Extension,
                        Image = Convert.ToBase64String(doc.Image),
                        Created = Timestamp.FromDateTime(doc.Created.ToUniversalTime())
                    };
                    tmpRequest.Documents.Add(documents);
                }

                details.Add(tmpRequest);
            }

            result.TechnicianList.AddRange(details);

            return result;
        }

        /// <summary>
        /// Lists the technicians whose ManagedBy equals the request's value, optionally narrowed to
        /// those hired within a day, week or month around CustomDate. The narrowing applies only
        /// when Search equals "Date Hired" exactly; any other Search value returns the plain
        /// ManagedBy list.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<TechniciansList> GetAllTechniciansFilter(TechnicianRequest request, ServerCallContext context)
        {
            TechniciansList result = new();
            List<TechnicianRequest> details = new();
            var data = await _db.Technicians.Where(x => x.ManagedBy == request.ManagedBy).ToListAsync();
            if(request.Search.Equals("Date Hired"))
            {
                // CustomDate is turned into a UTC DateTime. The round trip through a new Timestamp
                // keeps the same instant, and the final ToUniversalTime leaves a UTC value
                // unchanged.
                var timestamp = Timestamp.FromDateTime(request.CustomDate.ToDateTime().ToUniversalTime());
                DateTime DateTimeTmp = timestamp.ToDateTime();
                var dateTimeV = DateTimeTmp.ToUniversalTime();

                DateTime FromDate;
                DateTime ToDate;
                // Both bounds are inclusive, and each ToDate is one tick before the next period
                // starts. Example for Day: any time on a given day gives midnight UTC of that day
                // through 23:59:59.9999999 of the same day.
                if (request.Filter.Equals("Day"))
                {
                    FromDate = dateTimeV.Date;
                    ToDate = FromDate.AddDays(1).AddTicks(-1);
                }
                else if (request.Filter.Equals("Week"))
                {
                    // This week starts on Sunday, because DayOfWeek counts Sunday as 0. A
                    // Wednesday (3) steps back 3 days to Sunday 00:00, and ToDate is the last tick
                    // of the following Saturday.
                    FromDate = dateTimeV.Date.AddDays(-(int)dateTimeV.DayOfWeek);
                    ToDate = FromDate.AddDays(7).AddTicks(-1);
                }
                else if (request.Filter.Equals("Month"))
                {
                    // The month runs from the first day at midnight UTC to the last tick of that
                    // month; AddMonths(1) copes with months of any length.
                    FromDate = new DateTime(dateTimeV.Year, dateTimeV.Month, 1, 0, 0, 0, DateTimeKind.Utc);
                    ToDate = FromDate.AddMonths(1).AddTicks(-1);
                }
                else
                {
                    // Any other Filter value, including an empty one, selects a Monday-start week.
                    // (DayOfWeek + 6) % 7 maps Monday to 0 and Sunday to 6, so a Wednesday steps
                    // back 2 days and a Sunday steps back 6 days to the previous Monday.
                    FromDate = dateTimeV.Date.AddDays(-(((int)dateTimeV.DayOfWeek + 6) % 7));
                    ToDate = FromDate.AddDays(7).AddTicks(-1);
                }

                // The query is rerun with both the ManagedBy and the date bounds, and its result
                // replaces the earlier list.
                data = await _db.Technicians.Where(x => x.ManagedBy == request.ManagedBy&& x.DateHired>=FromDate && x.DateHired <=ToDate).ToListAsync();
            }

            foreach (var item in data)
            {
                var ifExists = new Technician
                {
                    TechnicianID = item.TechnicianID,
                    AccountId = item.AccountId,
                    ManagedBy = item.ManagedBy,
                    Status = item.Status,
                    Firstname = item.Firstname,
                    Middlename = item.Middlename,
                    Lastname = item.Lastname,
                    EmployeeID = item.EmployeeID,
                    Gender = item.Gender,
                    DateHired = item.DateHired,
                    Email = item.Email,
                    PhoneNumber = item.PhoneNumber,
                    BirthDate = item.BirthDate,
                    Address = item.Address,
                    Postal = item.Postal,
                    Created = item.Created,
                    LastModified = item.LastModified
                };

                TechnicianRequest tmpRequest = new();
                tmpRequest.TechnicianID = ifExists.TechnicianID;
                tmpRequest.AccountId = ifExists.AccountId;
                tmpRequest.ManagedBy = ifExists.ManagedBy;
                tmpRequest.Status = ifExists.Status;
                tmpRequest.Firstname = ifExists.Firstname;
                tmpRequest.Middlename = ifExists.Middlename;
                tmpRequest.Lastname = ifExists.Lastname;
                tmpRequest.EmployeeID = ifExists.EmployeeID;
                tmpRequest.Gender = ifExists.Gender;
                tmpRequest.DateHired = Timestamp.FromDateTime(ifExists.DateHired.ToUniversalTime());
                tmpRequest.Email = ifExists.Email;
                tmpRequest.PhoneNumber = ifExists.PhoneNumber;
                tmpRequest.BirthDate = Timestamp.FromDateTime(ifExists.BirthDate.ToUniversalTime());
                tmpRequest.Address = ifExists.Address;
                tmpRequest.Postal = ifExists.Postal;
                tmpRequest.Created = Timestamp.FromDateTime(ifExists.Created.ToUniversalTime());
                tmpRequest.LastModified = Timestamp.FromDateTime(ifExists.LastModified.ToUniversalTime());

                // Documents are attached per row exactly as in the other list calls.
                var docs = await _db.TechnicianDocs.Where(x => x.AccountId == ifExists.AccountId).ToListAsync();

                foreach (var doc in docs)
                {
                    var documents = new TechnicianDocsModel
                    {
                        AccountId = doc.AccountId,
                        Name = doc.Name,
                        Extension = doc.Extension,
                        Image = Convert.ToBase64String(doc.Image),
                        Created = Timestamp.FromDateTime(doc.Created.ToUniversalTime())
                    };
                    tmpRequest.Documents.Add(documents);
                }

                details.Add(tmpRequest);
            }

            result.TechnicianList.AddRange(details);

            return result;
        }

        /// <summary>
        /// Deletes a technician and all documents of its account. The documents are removed and
        /// saved first, so they are gone even when no Technicians row matches and the call ends
        /// with "Invalid account id.".
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<TechnicianResponse> DeleteTechnician(TechnicianLookupModel request, ServerCallContext context)
        {
            var documentIfExists = await _db.TechnicianDocs.Where(x => x.AccountId == request.AccountId).ToListAsync();

            foreach(var doc in documentIfExists)
            {
                _db.TechnicianDocs.Remove(doc);
            }
            await _db.SaveChangesAsync();

            // Only the first row with this AccountId is removed, and a second SaveChangesAsync
            // commits it apart from the document removal.
            var ifExists = await _db.Technicians.Where(x => x.AccountId == request.AccountId).FirstOrDefaultAsync();
            if (ifExists == null)
            {
                return new TechnicianResponse { ErrorDetails = "Invalid account id." };
            }

            _db.Technicians.Remove(ifExists);
            await _db.SaveChangesAsync();

            return new TechnicianResponse
            {
                SuccessDetails = "Technician removed successfully."
            };
        }

        /// <summary>
        /// Removes one document chosen by account id and name; if several share that name, only the
        /// first returned is removed. A missing document yields an error message rather than an
        /// exception.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<TechnicianResponse> DeleteTechnicianDocument(TechnicianLookupModel request, ServerCallContext context)
        {
            var ifExists = await _db.TechnicianDocs.Where(x => x.AccountId == request.AccountId && x.Name == request.Name).FirstOrDefaultAsync();

            if (ifExists == null)
            {
                return new TechnicianResponse
                {
                    ErrorDetails = "Document not found."
                };
            }

            _db.TechnicianDocs.Remove(ifExists);

            await _db.SaveChangesAsync();

            return new TechnicianResponse
            {
                SuccessDetails = "Document removed successfully."
            };
        }

        /// <summary>
        /// Returns, as base64, the image bytes stored on the Technicians row itself. A caller in
        /// the Technician role sees only its own account, and a request for another account gets
        /// the same "Invalid account id." error as a missing one.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,Technician")]
        public override async Task<TechnicianImageResponse> GetTechnicianImageByAccountId(TechnicianImageRequest request, ServerCallContext context)
        {
            var ifExists = await _db.Technicians.Where(x => x.AccountId == request.AccountId && (_authConfig.UserRole != "Technician" || x.AccountId == _authConfig.UserId)).FirstOrDefaultAsync();

            if (ifExists == null)
            {
                return new TechnicianImageResponse
                {
                    ErrorDetails = "Invalid account id."
                };
            }
            else
            {
                return new TechnicianImageResponse
                {
                    Image = Convert.ToBase64String(ifExists.Image)
                };
            }
        }

        /// <summary>
        /// Returns one named document's bytes as base64, with the same own-account restriction for
        /// the Technician role. The error text is "Invalid account id." even when the account
        /// exists but no document has the requested name.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,Technician")]
        public override async Task<TechnicianImageResponse> GetTechnicianDocByAccountId(TechnicianImageRequest request, ServerCallContext context)
        {
            var ifExists = await _db.TechnicianDocs.Where(x => x.AccountId == request.AccountId && x.Name == request.Name && (_authConfig.UserRole != "Technician" || x.AccountId == _authConfig.UserId)).FirstOrDefaultAsync();

            if (ifExists == null)
            {
                return new TechnicianImageResponse
                {
                    ErrorDetails = "Invalid account id."
                };
            }
            else
            {
                return new TechnicianImageResponse
                {
                    Image = Convert.ToBase64String(ifExists.Image)
                };
            }
        }
    }
}
