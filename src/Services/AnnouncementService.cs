/*
 * Stores announcements and notices for a residence, writes their attached documents to a folder
 * under the working directory, and reads them back over gRPC. InsertAnnouncement resolves the
 * residence from the request's domain and saves the announcement and its document rows in one
 * SaveChangesAsync. For notices it then pushes a notification to each listed user and adds a
 * noticeboard row per matching residing unit and user. The other handlers update, list, fetch or
 * delete rows through the same context. When the caller's role is "User", _authConfig's email
 * limits queries and updates to that caller's own announcements.
 */
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.Helper;
using RMS.GrpcService.HelperSettings;
using RMS.GrpcService.Services.AuthHelper;
using RMS.GrpcService.Utility;
using RMS.Utility.Forms;
using RMS.Utility.Helpers;
using RMS.Utility.Models;
using RMS.Utility.Models.Entities;
using Path = System.IO.Path;

namespace RMS.GrpcService.Services;

public partial class AnnouncementService : RpcAnnouncement.RpcAnnouncementBase {

    /// <summary>
    /// Keeps the database context and the caller's auth data for every handler; _authConfig
    /// supplies the role and email used in filters and in the delete call.
    /// </summary>
    public AnnouncementService(AppDbContext db, AuthConfig authConfig) {
        _db = db;
        _authConfig = authConfig;
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public override async Task<AnnouncementResponse> InsertAnnouncement(AnnouncementRequest request, ServerCallContext context) {
        string imageStorePath;
        string imageName;

        // An empty recipient list returns before any database or file work, so no announcement is
        // stored without recipients.
        if (request.Users.Count == 0) {
            return new AnnouncementResponse {
                Response = "No person for notified",
            };
        }

        // Only an active residence whose ResDomain equals request.Domain is accepted. It is read
        // without tracking because only its ResId and AppUrl are used later.
        var ifResidenceExists = await _db.Residences.AsNoTracking().FirstOrDefaultAsync(x => x.ActiveStatus && x.ResDomain == request.Domain);

        if (ifResidenceExists is null) {
            return new AnnouncementResponse {
                Response = "No such residence exists!",
            };
        }

        // A new announcement starts unread and not marked read by the admin, with an empty
        // feedback message; AdminReadTime is filled with the current UTC time even though nothing
        // has been read yet.
        Announcement announcement = new() {
            ResId = ifResidenceExists.ResId,
            Email = request.Email,
            AnnouncementDescription = request.AnnouncementDescription,
            AnnouncementTitle = request.AnnouncementTitle,
            Readstatus = false,
            AnnouncementType = request.AnnouncementType,
            AdminMessage = request.AdminMessage,
            FeedbackMessage = string.Empty,
            MarkReadByAdmin = false,
            AdminReadTime = DateTime.UtcNow,
        };

        // Only the Notice category parses the event date and times. A malformed date or time
        // string throws here, before anything is saved.
        if (request.RequestCategory == Config.Notice) {
            announcement.EventDate = DateOnly.Parse(request.EventDate);
            announcement.StartTime = TimeOnly.Parse(request.StartTime);
            announcement.EndTime = TimeOnly.Parse(request.EndTime);
            announcement.RequestCategory = Config.Notice;
        }
        else {
            // Any category other than Notice is stored as an Announcement, with MinValue
            // placeholders for the date and time fields.
            announcement.EventDate = DateOnly.MinValue;
            announcement.StartTime = TimeOnly.MinValue;
            announcement.EndTime = TimeOnly.MinValue;
            announcement.RequestCategory = Config.Announcement;
        }

        // AddAsync only starts tracking the announcement. The document rows below are tied to it
        // through the Announcement navigation, so the link holds once the single save assigns its
        // key.
        await _db.Announcements.AddAsync(announcement);

        #region Insert Files

        if (request.Documents != null && request.Documents.Any()) {
            foreach (var document in request.Documents) {

                // Documents go into a "Documents" folder under the process's current directory,
                // which is created on first use.
                imageStorePath = "\\Documents";

                string root = $"{Directory.GetCurrentDirectory()}" + imageStorePath;

                if (!Directory.Exists(root))
                    Directory.CreateDirectory(root);

                // Each stored file gets a fresh GUID name plus the extension taken from FileType.
                // For example, a FileType of "scan.pdf" gives ".pdf", while a value with no dot
                // gives no extension.
                imageName = $"{Guid.NewGuid()}{Path.GetExtension(document.FileType)}";

                string filePath = Path.Combine(root, imageName);

                // Save the document to the file system
                await File.WriteAllBytesAsync(filePath, document.Documents.ToArray());

                // Create a new AnnouncementDoc object
                AnnouncementDocs announcementDoc = new() {
                    AnnouncementId = announcement.AnnouncementId,
                    FileName = imageName,
                    UploadDate = DateTime.UtcNow,
                    ActiveStatus = true,
                    FilePath = filePath,
                    Announcement = announcement,
                };

                await _db.AnnouncementDocs.AddAsync(announcementDoc);
            }
        }

        #endregion

        // This one save writes the announcement and all of its document rows together. After it,
        // announcement.AnnouncementId holds the stored key that the noticeboard rows below use.
        await _db.SaveChangesAsync();

        // Notifications are sent one user at a time and each is awaited, each with that user's
        // device token and the residence's AppUrl.
        if (request.RequestCategory == Config.Notice) {
            foreach (var user in request.Users) {

                SendNotification sendNotification = new() {
                    DeviceToken = user.DeviceToken,
                    UserId = user.UserId,
                    UserEmail = user.UserEmail,
                    AnnouncementTitle = announcement.AnnouncementTitle,
                    AnnouncementCategory = Config.Notice,
                    AppUrl = ifResidenceExists.AppUrl,
                };

                await sendNotification.App();
            }
            
            // Selects active, residing units in this residence whose OwnerEmail is one of the
            // request's user emails. The email list is built inside the query so it can be sent as
            // a set of values.
            var unitData = await _db.Units.Where(x => x.ActiveStatus && x.ResId == announcement.ResId && x.ResidingUnit == true && request.Users.Select(u => u.UserEmail).ToList().Contains(x.OwnerEmail)).ToListAsync();

            foreach (var item in unitData) {
                // Every request user whose email matches the unit owner gets a row for that unit.
                // For example, one matching unit and two request entries with the same email
                // produce two rows. The thumb counters start at zero and false.
                foreach (var residents in request.Users.Where(u => u.UserEmail == item.OwnerEmail)) {


                    Noticeboard noticeboard = new() {
                        AnnouncementId = announcement.AnnouncementId,
                        UnitId = item.UnitId,
                        UserId = residents.UserId,
                        ThumbNo = 0,
                        ThumbUp = false,
                    };

                    await _db.Noticeboards.AddAsync(noticeboard);
                }
            }

            // This second save is separate from the first, so the announcement and its documents
            // are already stored before the noticeboard rows are written.
            await _db.SaveChangesAsync();
        }

        return new AnnouncementResponse {
            Response = Config.Success,
        };
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
    public override async Task<AnnouncementResponse> UpdateAnnouncement(AnnouncementRequest request, ServerCallContext context) {
        string imageStorePath;
        string imageName;

        // Callers in any other role can update any active announcement. A "User" caller only finds
        // announcements whose Email equals their authenticated email; otherwise they get the
        // not-found reply.
        var ifExists = await _db.Announcements.FirstOrDefaultAsync(x => x.ActiveStatus && x.AnnouncementId == request.AnnouncementId && (_authConfig.UserRole != "User" || x.Email == _authConfig.Email));

        if (ifExists is null) {
            return new AnnouncementResponse {
                Response = "Notice not found!",
            };
        }

        // These fields are always overwritten from the request, so values the client leaves out
        // arrive as the message defaults (false or empty). AdminReadTime is reset to now on every
        // update.
        ifExists.Readstatus = request.Readstatus;
        ifExists.FeedbackMessage = request.FeedbackMessage;
        ifExists.MarkReadByAdmin = request.MarkReadByAdmin;
        ifExists.AdminReadTime = DateTime.UtcNow;
        ifExists.ApproveStatus = request.ApproveStatus;

        // An empty date or time string keeps the stored value; a non-empty one must parse or the
        // call throws.
        if (!string.IsNullOrEmpty(request.EventDate))
            ifExists.EventDate = DateOnly.Parse(request.EventDate);
        if (!string.IsNullOrEmpty(request.StartTime))
            ifExists.StartTime = TimeOnly.Parse(request.StartTime);
        if (!string.IsNullOrEmpty(request.EndTime))
            ifExists.EndTime = TimeOnly.Parse(request.EndTime);

        #region Insert New Documents

        // New documents are stored the same way as on insert. Here the key is known already, so
        // AnnouncementId is set directly as well as through the navigation.
        if (request.Documents != null && request.Documents.Any()) {
            foreach (var document in request.Documents) {

                imageStorePath = "\\Documents";

                string root = $"{Directory.GetCurrentDirectory()}" + imageStorePath;

                if (!Directory.Exists(root))
                    Directory.CreateDirectory(root);

                imageName = $"{Guid.NewGuid()}{Path.GetExtension(document.FileType)}";

                string filePath = Path.Combine(root, imageName);

                // Save the document to the file system
                await File.WriteAllBytesAsync(filePath, document.Documents.ToArray());

                // Create a new AnnouncementDoc object
                AnnouncementDocs announcementDoc = new() {
                    AnnouncementId = ifExists.AnnouncementId,
                    FileName = imageName,
                    UploadDate = DateTime.UtcNow,
                    ActiveStatus = true,
                    FilePath = filePath,
                    Announcement = ifExists,
                };

                await _db.AnnouncementDocs.AddAsync(announcementDoc);
            }
        }

        #endregion

        #region Delete Documents

        if (request.RemoveDocsId.Count > 0 && request.RemoveDocsId != null) {
            // Only attachments belonging to this announcement are matched, so ids from other
            // announcements in RemoveDocsId are ignored. The rows are removed and the files at
            // their stored paths are deleted before the save below.
            var listDocuments = await _db.AnnouncementDocs.Where(x => request.RemoveDocsId.Contains(x.AttachmentId) && x.AnnouncementId == ifExists.AnnouncementId).ToListAsync();

            if (listDocuments is not null || !listDocuments.Any()) {
                _db.AnnouncementDocs.RemoveRange(listDocuments);
                listDocuments.ForEach(x => File.Delete(x.FilePath));
            }

        }

        #endregion

        // One save commits the field changes, the new document rows and the removals together.
        await _db.SaveChangesAsync();

        return new AnnouncementResponse {
            Response = Config.Success,
        };
    }

    /// <summary>
    /// A missing or inactive id returns an empty message rather than an error, so callers see
    /// AnnouncementId at its default of zero. Generated message setters reject null strings, so the
    /// ! operators do not help with null columns. Dates and times are formatted with ToString in
    /// the server's culture.
    /// </summary>
    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public override async Task<AnnouncementRequest> GetAnnouncementById(AnnouncementLookupModel request, ServerCallContext context) {

        var ifExists = await _db.Announcements.FirstOrDefaultAsync(x => x.ActiveStatus && x.AnnouncementId == request.AnnouncementId);

        if (ifExists is null) {
            return new AnnouncementRequest();
        }

        return new AnnouncementRequest {
            AnnouncementId = ifExists.AnnouncementId,
            AnnouncementDescription = ifExists.AnnouncementDescription!,
            AnnouncementTitle = ifExists.AnnouncementTitle!,
            Email = ifExists.Email,
            Readstatus = ifExists.Readstatus,
            AdminMessage = ifExists.AdminMessage!,
            AnnouncementType = ifExists.AnnouncementType,
            FeedbackMessage = ifExists.FeedbackMessage!,
            AdminReadTime = ifExists.AdminReadTime.ToString(),
            MarkReadByAdmin = ifExists.MarkReadByAdmin,
            RequestCategory = ifExists.RequestCategory,
            ResId = ifExists.ResId,
            EventDate = ifExists.EventDate.ToString(),
            StartTime = ifExists.StartTime.ToString(),
            EndTime = ifExists.EndTime.ToString(),
            ApproveStatus = ifExists.ApproveStatus,
        };
    }


    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
    public override async Task<AnnouncementsList> GetAnnouncementByUserId(AnnouncementRequest request, ServerCallContext context) {

        // A "User" caller always sees only their own announcements, whatever email the request
        // carries. Other roles query by request.Email. Results are filtered by category and
        // ordered by id, highest first. This mapping omits the event date, the times and
        // ApproveStatus.
        var announcements = await _db.Announcements.Where(x => x.ActiveStatus && x.Email == (_authConfig.UserRole == "User" ? _authConfig.Email : request.Email) && x.RequestCategory == request.RequestCategory)
                                                   .OrderByDescending(x => x.AnnouncementId).ToListAsync();

        AnnouncementsList announcementResponses = new();

        foreach (var item in announcements) {
            AnnouncementRequest data = new() {
                AnnouncementId = item.AnnouncementId,
                Email = item.Email,
                Readstatus = item.Readstatus,
                AnnouncementDescription = item.AnnouncementDescription!,
                AnnouncementTitle = item.AnnouncementTitle!,
                AdminMessage = item.AdminMessage!,
                FeedbackMessage = item.FeedbackMessage!,
                AdminReadTime = item.AdminReadTime.ToString(),
                AnnouncementType = item.AnnouncementType,
                MarkReadByAdmin = item.MarkReadByAdmin,
                RequestCategory = item.RequestCategory,
                ResId = item.ResId,
            };

            // Attachments are fetched with a separate query per announcement, including inactive
            // ones, with a null ActiveStatus reported as false. FileType is derived from the
            // stored name; for example, a file name ending in ".pdf" gives ".pdf".
            data.Images.AddRange(_db.AnnouncementDocs.Where(x => x.AnnouncementId == item.AnnouncementId).Select(x => new AnnouncementDocsList {
                AttachmentId = x.AttachmentId,
                FileName = x.FileName,
                FileType = Path.GetExtension(x.FileName),
                AnnouncementId = x.AnnouncementId,
                UploadDate = x.UploadDate.ToString(),
                ActiveStatus = x.ActiveStatus ?? false,
                FilePath = x.FilePath,
            }));

            announcementResponses.Announcements.Add(data);
        }



        return new AnnouncementsList {
            Announcements = { announcementResponses.Announcements },
        };
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
    public override async Task<AnnouncementsList> GetNoticeByUserId(AnnouncementRequest request, ServerCallContext context) {

        // Uses the same caller-or-request email filter as GetAnnouncementByUserId, but this
        // mapping also returns the event date, the start and end times and ApproveStatus.
        var announcements = await _db.Announcements.Where(x => x.ActiveStatus && x.Email == (_authConfig.UserRole == "User" ? _authConfig.Email : request.Email) && x.RequestCategory == request.RequestCategory)
                                                   .OrderByDescending(x => x.AnnouncementId).ToListAsync();

        AnnouncementsList announcementResponses = new();

        foreach (var item in announcements) {
            AnnouncementRequest data = new() {
                AnnouncementId = item.AnnouncementId,
                Email = item.Email,
                Readstatus = item.Readstatus,
                AnnouncementDescription = item.AnnouncementDescription!,
                AnnouncementTitle = item.AnnouncementTitle!,
                AdminMessage = item.AdminMessage!,
                FeedbackMessage = item.FeedbackMessage!,
                AdminReadTime = item.AdminReadTime.ToString(),
                AnnouncementType = item.AnnouncementType,
                MarkReadByAdmin = item.MarkReadByAdmin,
                RequestCategory = item.RequestCategory,
                EventDate = item.EventDate.ToString(),
                StartTime = item.StartTime.ToString(),
                EndTime = item.EndTime.ToString(),
                ResId = item.ResId,
                ApproveStatus = item.ApproveStatus,
            };

            data.Images.AddRange(_db.AnnouncementDocs.Where(x => x.AnnouncementId == item.AnnouncementId)
                                                     .Select(x => new AnnouncementDocsList {
                AttachmentId = x.AttachmentId,
                FileName = x.FileName,
                FileType = Path.GetExtension(x.FileName),
                AnnouncementId = x.AnnouncementId,
                UploadDate = x.UploadDate.ToString(),
                ActiveStatus = x.ActiveStatus ?? false,
                FilePath = x.FilePath,
            }));

            announcementResponses.Announcements.Add(data);
        }



        return new AnnouncementsList {
            Announcements = { announcementResponses.Announcements },
        };
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
    public override async Task<AnnouncementDocsModel> GetAnnouncementDocById(AnnouncementDocLookupModel request, ServerCallContext context) {

        // The attachment is found by its id alone, with no check on its announcement or its active
        // flag. A miss returns an empty model.
        var item = await _db.AnnouncementDocs.FirstOrDefaultAsync(x => x.AttachmentId == request.AttachmentId);

        if (item is null) {
            return new AnnouncementDocsModel();
        }

        return new AnnouncementDocsModel {
            AttachmentId = item.AttachmentId,
            FileName = item.FileName,
            FileType = Path.GetExtension(item.FileName),
            AnnouncementId = item.AnnouncementId,
            UploadDate = item.UploadDate.ToString(),
            ActiveStatus = item.ActiveStatus ?? false,
            FilePath = item.FilePath,
        };
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public override async Task<AnnouncementsList> GetAllAnnouncements(ResAnnouncementLookupModel request, ServerCallContext context) {

        // A null residence, or one with no matching announcements, yields an empty list.
        var residence = await GetResidence(request.Email, request.Domain);

        if (residence is null) {
            return new AnnouncementsList();
        }

        // A blank State is treated exactly like "1" before it is converted to a bool and compared
        // with Readstatus.
        if (string.IsNullOrWhiteSpace(request.State)) {
            request.State = "1";
        }

        bool state = ConvertHelpers.ToBoolean(request.State);



        var announcements = await _db.Announcements.Where(x => x.ActiveStatus && x.ResId == residence.ResId &&
                                                               x.Readstatus == state).OrderByDescending(x => x.AnnouncementId).ToListAsync();


        if (!announcements.Any()) {
            return new AnnouncementsList();
        }

        AnnouncementsList announcementResponses = new();

        foreach (var item in announcements) {
            AnnouncementRequest data = new() {
                AnnouncementId = item.AnnouncementId,
                Email = item.Email,
                Readstatus = item.Readstatus,
                AnnouncementDescription = item.AnnouncementDescription!,
                AnnouncementTitle = item.AnnouncementTitle!,
                AdminMessage = item.AdminMessage!,
                FeedbackMessage = item.FeedbackMessage!,
                AdminReadTime = item.AdminReadTime.ToString(),
                AnnouncementType = item.AnnouncementType,
                MarkReadByAdmin = item.MarkReadByAdmin,
                RequestCategory = item.RequestCategory,
                EventDate = item.EventDate.ToString(),
                StartTime = item.StartTime.ToString(),
                EndTime = item.EndTime.ToString(),
                ResId = item.ResId,
                ApproveStatus = item.ApproveStatus,
            };

            data.Images.AddRange(_db.AnnouncementDocs.Where(x => x.AnnouncementId == item.AnnouncementId)
                                                     .Select(x => new AnnouncementDocsList {
                AttachmentId = x.AttachmentId,
                FileName = x.FileName,
                FileType = Path.GetExtension(x.FileName),
                AnnouncementId = x.AnnouncementId,
                UploadDate = x.UploadDate.ToString(),
                ActiveStatus = x.ActiveStatus ?? false,
                FilePath = x.FilePath,
            }));

            announcementResponses.Announcements.Add(data);
        }


        return new AnnouncementsList {
            Announcements = { announcementResponses.Announcements },
        };
    }

    [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
    public override async Task<AnnouncementResponse> DeleteAnnouncement(AnnouncementLookupModel request, ServerCallContext context) {

        // The existence check uses EF, but the change itself is made by the stored procedure with
        // the id, false and the caller's email. The interpolated values are sent as parameters.
        // This method deletes no files from disk.
        var ifExists = await _db.Announcements.FirstOrDefaultAsync(x => x.ActiveStatus && x.AnnouncementId == request.AnnouncementId);

        if (ifExists is null) {
            return new AnnouncementResponse {
                Response = "Notice not found!",
            };
        }


        await _db.Database.ExecuteSqlInterpolatedAsync($"EXEC UpdateAnnouncementDetails {request.AnnouncementId},{false},{_authConfig.Email}");

        return new AnnouncementResponse {
            Response = Config.Success,
        };
    }
}
