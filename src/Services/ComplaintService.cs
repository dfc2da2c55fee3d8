/*
 * Handles gRPC calls for complaints and their attached documents: create, update, read, list, list
 * by date range and delete, each restricted by an Authorize role list. Insert and update leave the
 * complaint row itself to request extensions (ComplaintInsertOperation, ComplaintUpdateOperation,
 * ComplaintExists). They then use the injected AppDbContext to write ComplaintDocs rows and a
 * Notification addressed to the ManagementAdmin role. Read paths map Complaint entities, with
 * their User and ComplaintDocs navigations, into ComplaintRequest messages, attaching each
 * document as Base64 read from Images under the working directory. The two list methods also
 * derive Level, LevelNo and UnitNo from how much longer a complaint's unit number is than the
 * residence's. Delete removes document files, document rows and the complaint in one save.
 */
using Grpc.Core;
using RMS.GrpcService;
using RMS.GrpcService.Context;
using RMS.Utility.Models;
using Microsoft.EntityFrameworkCore;
using System.Net.NetworkInformation;
using Microsoft.AspNetCore.Authorization;
using System.Net.WebSockets;
using System.Threading.Tasks;
using RMS.GrpcService.Utility;
using Google.Protobuf;

namespace RMS.GrpcService.Services
{
    /// <summary>
    /// Every RPC body runs in an awaited Task.Run and uses the one AppDbContext given to the
    /// constructor.
    /// </summary>
    public class ComplaintService : RpcComplaint.RpcComplaintBase
    {
        AppDbContext DB;
        AuthConfig authConfig;
        public ComplaintService(AppDbContext db, AuthConfig authConfig)
        {
            this.DB = db;
            this.authConfig = authConfig;
        }
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public async override Task<ComplaintResponse> InsertComplaint(ComplaintRequest request, ServerCallContext context)
        {
            return await Task.Run(async () =>
            {
                 // Only a username that owns a Residence may submit. Any other username skips all
                 // writes and gets ResponseResult -1.
                 var ifExistAccountUser = await DB.Set<Residence>().Where(x => x.UserName == request.Username).FirstOrDefaultAsync();
                 if (ifExistAccountUser != null)
                  {
                    var accountUser = await DB.Set<User>().Where(x => x.AccountUserName == request.Username).FirstOrDefaultAsync();
                    // The row count from ComplaintInsertOperation decides the path. Above zero
                    // goes on to attach documents and notify; zero or less is returned as it is.
                    var countRowState = await request.ComplaintInsertOperation();
                       if (countRowState>0)
                    {

                        // The new complaint's Id is taken as the highest Id among complaints for
                        // this UnitNumber, so this step depends on the inserted row having the
                        // largest Id for that unit.
                        var complaint = await DB.Set<Complaint>().Where(x => x.UnitNumber == request.UnitNumber).OrderByDescending(x => x.Id).FirstOrDefaultAsync();
                        if (request.ComplaintDocs.Count > 0)
                        {
                            foreach (ComplaintDocsModel item in request.ComplaintDocs)
                            {
                            
                                // Path.GetFileName keeps only the last path segment, so a
                                // ModifiedFileName such as uploads/abc.png is stored as abc.png,
                                // the name later looked up under Images.
                                await DB.Set<ComplaintDocs>().AddAsync(new ComplaintDocs
                                {
                                    ComplaintId = complaint.Id,
                                    OriginalFileName = item.OriginalFileName,
                                    FileType = item.DocType,
                                    ModifiedFileName = System.IO.Path.GetFileName(item.ModifiedFileName),
                                    UnitNumber = item.UnitNumber

                                });
                            }

                            // Documents are saved in their own SaveChangesAsync before the
                            // notification is added, so they stay stored even if the notification
                            // step fails.
                            await DB.SaveChangesAsync();
                        }
                        //Get Residence Id to compare residenceId in another model notification model
                        var residence = await DB.Set<Residence>().Where(x => x.UserName == request.Username).FirstOrDefaultAsync();


                        // EmailToId is empty and RoleToken is ManagementAdmin, so the notification
                        // is addressed by role and residence rather than to one person; IfSeen "0"
                        // marks it unread.
                        var sendToResAdmin = new Notification
                        {
                            EmailToId = "",
                            EmailBody = $" A new complaint has been submitted that requires your urgent attention. Please login and see details.",
                            EmailSubject = "New Complain",
                            DBIdentifier = complaint.DBIdentifier,
                            ResidenceId = residence.Id,
                            RoleToken = "ManagementAdmin",
                            IfSeen = "0"
                        };
                        await DB.Set<Notification>().AddAsync(sendToResAdmin);
                        await DB.SaveChangesAsync();

                        // DB is disposed after its last save in this branch, so any database step
                        // added below this line would have no usable context.
                        DB.Dispose();

                        return new ComplaintResponse
                        {
                            ResponseResult = countRowState
                        };
                    }
                    else
                    {
                        return new ComplaintResponse
                        {
                            ResponseResult = countRowState
                        };
                    }
                    
                }
                    // Reached only when no Residence has the given username.
                    return new ComplaintResponse
                    {
                        ResponseResult = -1
                    };              
            });   
        }
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public async override Task<ComplaintResponse> UpdateComplaint(ComplaintRequest request, ServerCallContext context)
        {
            return await Task.Run(async () =>
            {
                // ComplaintExists supplies the stored complaint with its Id, ComplaintDocs and
                // Residence. A null result, or an update count of zero, both end in ResponseResult
                // 0 at the bottom.
                var ifExists = await request.ComplaintExists();
                if (ifExists != null)
                {
                    var countState = await request.ComplaintUpdateOperation();
                    if (countState > 0)
                    {
                        var complaint = await DB.Set<Complaint>().Where(x => x.Id == ifExists.Id).FirstOrDefaultAsync();
                        // Documents are replaced only when the request carries some. Every stored
                        // doc row is removed and the request's docs are added. An empty doc list
                        // leaves the stored docs as they were, and image files on disk are not
                        // touched here.
                        if (request.ComplaintDocs.Count > 0)
                        {
                            foreach(var item in ifExists.ComplaintDocs)
                            {
                                DB.ComplaintDocs.Remove(item);
                            }
                        

                            foreach (ComplaintDocsModel item in request.ComplaintDocs)
                            {

                                await DB.Set<ComplaintDocs>().AddAsync(new ComplaintDocs
                                {
                                    ComplaintId = complaint.Id,
                                    OriginalFileName = item.OriginalFileName,
                                    FileType = item.DocType,
                                    ModifiedFileName = System.IO.Path.GetFileName(item.ModifiedFileName),
                                    UnitNumber = item.UnitNumber
                                });
                            }

                            // Removals and additions are committed together in this one save.
                            await DB.SaveChangesAsync();
                        }

                        // The same role-addressed ManagementAdmin notification as on insert, tied
                        // to the residence of the existing complaint.
                        var sendToResAdmin = new Notification
                        {
                            EmailToId = "",
                            EmailBody = $" Complaint has been updated that requires your urgent attention. Please login an see details.",
                            EmailSubject = "Update Complaint",
                            DBIdentifier = complaint.DBIdentifier,
                            ResidenceId = ifExists.Residence.Id,
                            RoleToken = "ManagementAdmin",
                            IfSeen = "0"
                        };
                        await DB.Set<Notification>().AddAsync(sendToResAdmin);
                        // The user is matched by UnitCode against the request's UnitNumber. When
                        // none matches, the null-conditional below leaves EmailToId null.
                        var selectedUser = await DB.Set<User>().FirstOrDefaultAsync(x => x.UnitCode == request.UnitNumber);

                        var emailModel = new SendNotification(DB)
                        {
                            EmailToId = selectedUser?.AccountUserName,
                            EmailBody = $"Your updated complaint has been successfully recorded! Thank you for bringing this to our attention. Thank you for your message and rest assured that our Residence Management will deal with it immediately.",
                            EmailSubject = "Update Complaint",
                            DBIdentifier = complaint.DBIdentifier,
                            ResidenceId = ifExists.Residence.Id,
                            RoleToken = "User",
                            IfSeen = "0"
                        };
                        // Commits the notification added above.
                        await DB.SaveChangesAsync();
                            return new ComplaintResponse
                            {
                                ResponseResult = countState
                            };
                        
                    }
                    

                }
                // Covers both a missing complaint and an update that changed no rows.
                return new ComplaintResponse
                {
                    ResponseResult = 0
                };
            });
        }
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public async override Task<ComplaintRequest> GetComplaintById(ComplaintLookupModel request, ServerCallContext context)
        {
            return await Task.Run(async () =>
            {
                // A missing Id returns a ComplaintRequest that carries only ResponseResult 0.
                var complaint = await DB.Set<Complaint>().FirstOrDefaultAsync(x => x.Id == request.Id);
                if (complaint == null)
                {
                    return new ComplaintRequest
                    {
                        ResponseResult = 0
                    };
                }
                // SubmittedDate uses the default ToString format here, while the date-filtered
                // list formats it as yyyy-MM-dd. Name, Email and Mobile come from the complaint's
                // User navigation.
                var model = new ComplaintRequest
                {
                    UnitNumber = complaint.UnitNumber,
                    SubmittedDate = complaint.SubmittedDate.ToString(),
                    CreatedDate = complaint.CreatedDate,
                    ModifiedDate = complaint.ModifiedDate,
                    DBIdentifier = complaint.DBIdentifier,
                    ComplaintId = complaint.Id,
                    ResidenceName = complaint.ResidenceName,
                    Username = complaint.Username,
                    Name = complaint.User.Name,
                    Email = complaint.User.Email,
                    Mobile = complaint.User.Mobile,
                    Ward = complaint.Ward,
                    Category = complaint.Category,
                    Type = complaint.Type,
                    Location = complaint.Location,
                    Description = complaint.Description,
                    IsResolved = complaint.IsResolved,
                    ResolvedReason = complaint.ResolvedReason,
                    ResolvedDate = complaint.ResolvedDate,
                    ReOpenedDate = complaint.ReOpenedDate,
                    ReOpenedReason = complaint.ReOpenedReason,
                    IsReOpen = complaint.IsReOpen
                };
                // Each attached document is read from Images under the working directory and added
                // with its Base64 content, with one awaited conversion per document.
                foreach (var item in complaint.ComplaintDocs)
                {
                    var base64 = await System.IO.Path.Combine(System.IO.Directory
                        .GetCurrentDirectory() + "/Images/", item.ModifiedFileName)
                        .ConvertBase64();

                    model.ComplaintDocs.Add(new ComplaintDocsModel
                    {
                        ComplaintDocsId = item.Id,
                        OriginalFileName = item.OriginalFileName,
                        ModifiedFileName = item.ModifiedFileName,
                        DocType = item.FileType,
                        ImageBase64String = base64,
                        UnitNumber = complaint.UnitNumber,
                        ComplaintId = item.ComplaintId
                    });
                }

                return model;
            });
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public async override Task<ComplaintDocsModel> GetComplaintDocById(ComplaintDocLookupModel request, ServerCallContext context)
        {
            return await Task.Run(async () =>
            {
                // Looks the document up by its own Id. The unit number in the reply comes from the
                // parent complaint through the Complaint navigation.
                var item = await DB.Set<ComplaintDocs>().FirstOrDefaultAsync(x => x.Id == request.Id);
                if (item == null)
                {
                    return new ComplaintDocsModel
                    {
                        ResponseResult = 0
                    };
                }

                var base64 = await System.IO.Path.Combine(System.IO.Directory
                    .GetCurrentDirectory() + "/Images/", item.ModifiedFileName)
                    .ConvertBase64();
                var complaintDocsModel = new ComplaintDocsModel
                {
                    ComplaintDocsId = item.Id,

                    OriginalFileName = item.OriginalFileName,
                    ModifiedFileName = item.ModifiedFileName,
                    DocType = item.FileType,
                    ImageBase64String = base64,
                    UnitNumber = item.Complaint.UnitNumber

                };
                return complaintDocsModel;
            });
        }
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public override async Task<ComplaintImageResponse> GetComplaintImageByAccountId(ComplaintImageRequest request, ServerCallContext context)
        {
            return await Task.Run(async () =>
            {
                // Looked up by ComplaintDocId. An unknown Id returns an empty
                // ComplaintImageResponse whose ComplaintDocsModel is unset.
                var ifExists = await DB.Set<ComplaintDocs>().FirstOrDefaultAsync(x => x.Id == request.ComplaintDocId);
                if (ifExists != null)
                {
                    // The Images folder is created if it is absent, before the read is attempted.
                    if (!System.IO.Directory.Exists(System.IO.Directory.GetCurrentDirectory() + "/Images/"))
                    {
                        System.IO.Directory.CreateDirectory(System.IO.Directory.GetCurrentDirectory() + "/Images/");
                    }
                    var base64 = await System.IO.Path.Combine(System.IO.Directory
                        .GetCurrentDirectory() + "/Images/", ifExists.ModifiedFileName)
                        .ConvertBase64();
                    return new ComplaintImageResponse
                    {
                        ComplaintDocsModel = new ComplaintDocsModel
                        {
                            ComplaintDocsId = ifExists.Id,
                            OriginalFileName = ifExists.OriginalFileName,
                            ModifiedFileName = ifExists.ModifiedFileName,
                            DocType = ifExists.FileType,
                            ImageBase64String = base64,
                            UnitNumber = ifExists.Complaint.UnitNumber
                        }
                    };
                }
                return new ComplaintImageResponse();
            });
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public async override Task<ComplaintsList> GetAllComplaints(ResComplaintLookupModel request, ServerCallContext context)
        {
          

            return await Task.Run(async () =>
            {
                // The residence is matched by UnitNumber, and its DBIdentifier then selects every
                // complaint sharing that identifier, newest SubmittedDate first.
                var residence = await DB.Set<Residence>().FirstOrDefaultAsync(x => x.UnitNumber == request.UnitNumber);


                if (residence != null)
                {
                    ComplaintsList result = new ComplaintsList();
                    
                    var list = new List<ComplaintRequest>();
                    var complaints = await DB.Set<Complaint>().Where(x => x.DBIdentifier == residence.DBIdentifier).OrderByDescending(x => x.SubmittedDate).ToListAsync();
                    // An empty match returns an empty list with no marker item, unlike the
                    // unknown-residence branch, which returns one item with ResponseResult 0.
                    if (complaints.Count == 0)
                    {
                        return new ComplaintsList { };
                    }

                    foreach (var complaint in complaints)
                    {
                        var model = new ComplaintRequest
                        {
                            UnitNumber = complaint.UnitNumber,
                            SubmittedDate = complaint.SubmittedDate.ToString(),
                            CreatedDate = complaint.CreatedDate,
                            ModifiedDate = complaint.ModifiedDate,
                            DBIdentifier = complaint.DBIdentifier,
                            ComplaintId = complaint.Id,
                            ResidenceName = complaint.ResidenceName,
                            Username = complaint.Username,
                            Name = complaint.User.Name,
                            Email = complaint.User.Email,
                            Mobile = complaint.User.Mobile,
                            Ward = complaint.Ward,
                            Category = complaint.Category,
                            Type = complaint.Type,
                            Location = complaint.Location,
                            Description = complaint.Description,
                            IsResolved = complaint.IsResolved,
                            ResolvedReason = complaint.ResolvedReason,
                            ResolvedDate = complaint.ResolvedDate,
                            ReOpenedDate = complaint.ReOpenedDate,
                            ReOpenedReason = complaint.ReOpenedReason,
                            IsReOpen = complaint.IsReOpen
                        };
                        foreach (var item in complaint.ComplaintDocs)
                        {
                            var base64 = await System.IO.Path.Combine(System.IO.Directory
                                .GetCurrentDirectory() + "/Images/", item.ModifiedFileName)
                                .ConvertBase64();

                            model.ComplaintDocs.Add(new ComplaintDocsModel
                            {
                                ComplaintDocsId = item.Id,
                                OriginalFileName = item.OriginalFileName,
                                ModifiedFileName = item.ModifiedFileName,
                                DocType = item.FileType,
                                ImageBase64String = base64,
                                UnitNumber = complaint.UnitNumber,
                                ComplaintId = item.ComplaintId
                            });
                        }
                        list.Add(model);
                    }
                    // The residence unit number is treated as a prefix. The extra characters of
                    // each complaint unit number are split into LevelNo and UnitNo according to
                    // the length difference.
                    var unitNumberLength = residence.UnitNumber.Length;
                    
                    foreach (var item in list)
                    {
                        var complaintUnitNumberLength = item.UnitNumber.Length;
                        // Example with residence AB12 (length 4): AB1234 differs by 2 and gives
                        // LevelNo 3; AB12345 differs by 3 and gives LevelNo 3, UnitNo 4; AB123456
                        // differs by 4 and gives LevelNo 3, UnitNo 45. Any other difference
                        // changes nothing. Level, LevelNo and UnitNo sit on the single result, so
                        // each match overwrites the previous one and the last matching complaint
                        // in list order decides the values.
                        switch (complaintUnitNumberLength - unitNumberLength)
                        {
                            case 2:
                                result.Level = "UnitNumber";
                                result.LevelNo = item.UnitNumber.Substring(unitNumberLength, 1);
                                break;
                            case 3:
                                result.Level = "UnitNumber";
                                result.LevelNo = item.UnitNumber.Substring(unitNumberLength, 1);
                                result.UnitNo = item.UnitNumber.Substring(unitNumberLength+1, 1);
                                break;
                            case 4:
                                result.Level = "UnitNumber";
                                result.LevelNo = item.UnitNumber.Substring(unitNumberLength, 1);
                                result.UnitNo = item.UnitNumber.Substring(unitNumberLength+1, 2);
                                break;

                        }
                   

                    }
                    
                    // Complaints keep the newest-first order of the query.
                    result.Complaints.AddRange(list);

                    return result;
                }
                else
                {
                    // An unknown residence returns a one-item list whose item carries only
                    // ResponseResult 0.
                    var list = new List<ComplaintRequest>();

                    {
                        var model = new ComplaintRequest
                        {
                            ResponseResult = 0
                        };
                        list.Add(model);
                    }
                    return new ComplaintsList
                    { Complaints = { list } };
                }
            });
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public async override Task<ComplaintsList> GetFiltterAllComplaints(ComplaintRequest request, ServerCallContext context)
        {
     

            return await Task.Run(async () =>
            {
                // An empty FromDate means no lower bound (DateTime.MinValue). A string that
                // Convert.ToDateTime cannot parse throws before any query runs.
                var FromDate = string.IsNullOrEmpty(request.FromDate) ? DateTime.MinValue : Convert.ToDateTime(request.FromDate);
                // ToDate is stretched to the last tick of its day, so a ToDate naming day 10
                // becomes 23:59:59.9999999 on day 10 and complaints submitted at any hour that day
                // still match. An empty ToDate means no upper bound.
                var ToDate = string.IsNullOrEmpty(request.ToDate) ? DateTime.MaxValue : Convert.ToDateTime(request.ToDate).Date.AddDays(1).AddTicks(-1);
                var residence = await DB.Set<Residence>().FirstOrDefaultAsync(x => x.UnitNumber == request.UnitNumber);
                if (residence != null)
                {

                    ComplaintsList result = new ComplaintsList();
                    var list = new List<ComplaintRequest>();
                    // Uses the same DBIdentifier scope as GetAllComplaints plus an inclusive date
                    // range, but applies no ordering, so rows come back in database order.
                    var complaints = await DB.Set<Complaint>().Where(x => x.DBIdentifier == residence.DBIdentifier && x.SubmittedDate>=FromDate && x.SubmittedDate<=ToDate).ToListAsync();
                    if (complaints.Count == 0)
                    {
                        return new ComplaintsList { };
                    }

                    foreach (var complaint in complaints)
                    {
                        // SubmittedDate is formatted as yyyy-MM-dd here, and FromDate and ToDate
                        // repeat the request's strings unchanged.
                        var model = new ComplaintRequest
                        {
                            UnitNumber = complaint.UnitNumber,
                            SubmittedDate = complaint.SubmittedDate.ToString("yyyy-MM-dd"),
                            CreatedDate = complaint.CreatedDate,
                            ModifiedDate = complaint.ModifiedDate,
                            DBIdentifier = complaint.DBIdentifier,
                            ComplaintId = complaint.Id,
                            ResidenceName = complaint.ResidenceName,
                            Username = complaint.Username,
                            Name = complaint.User.Name,
                            Email = complaint.User.Email,
                            Mobile = complaint.User.Mobile,
                            Ward = complaint.Ward,
                            Category = complaint.Category,
                            Type = complaint.Type,
                            Location = complaint.Location,
                            Description = complaint.Description,
                            FromDate = request.FromDate,
                            ToDate = request.ToDate,
                            IsResolved=complaint.IsResolved,
                            ResolvedReason = complaint.ResolvedReason,
                            ResolvedDate=complaint.ResolvedDate,
                            ReOpenedDate=complaint.ReOpenedDate,
                            ReOpenedReason=complaint.ReOpenedReason,
                            IsReOpen=complaint.IsReOpen
                        };
                        foreach (var item in complaint.ComplaintDocs)
                        {
                            var base64 = await System.IO.Path.Combine(System.IO.Directory
                                .GetCurrentDirectory() + "/Images/", item.ModifiedFileName)
                                .ConvertBase64();

                            model.ComplaintDocs.Add(new ComplaintDocsModel
                            {
                                ComplaintDocsId = item.Id,
                                OriginalFileName = item.OriginalFileName,
                                ModifiedFileName = item.ModifiedFileName,
                                DocType = item.FileType,
                                ImageBase64String = base64,
                                UnitNumber = complaint.UnitNumber,
                                ComplaintId = item.ComplaintId,
                            });
                        }
                        list.Add(model);
                    }
                    // Uses the same prefix-length split as GetAllComplaints, including the rule
                    // that the last matching item overwrites Level, LevelNo and UnitNo.
                    var unitNumberLength = residence.UnitNumber.Length;
                    foreach (var item in list)
                    {
                        var complaintUnitNumberLength = item.UnitNumber.Length;
                        switch (complaintUnitNumberLength - unitNumberLength)
                        {
                            case 2:
                                result.Level = "UnitNumber";
                                result.LevelNo = item.UnitNumber.Substring(unitNumberLength, 1);
                                break;
                            case 3:
                                result.Level = "UnitNumber";
                                result.LevelNo = item.UnitNumber.Substring(unitNumberLength, 1);
                                result.UnitNo = item.UnitNumber.Substring(unitNumberLength + 1, 1);
                                break;
                            case 4:
                                result.Level = "UnitNumber";
                                result.LevelNo = item.UnitNumber.Substring(unitNumberLength, 1);
                                result.UnitNo = item.UnitNumber.Substring(unitNumberLength + 1, 2);
                                break;

                        }


                    }


                    result.Complaints.AddRange(list);

                    return result;



                }
                else
                {
                    // An unknown residence returns a one-item list whose item carries only
                    // ResponseResult 0.
                    var list = new List<ComplaintRequest>();

                    {
                        var model = new ComplaintRequest
                        {
                            ResponseResult = 0
                        };
                        list.Add(model);
                    }
                    return new ComplaintsList
                    { Complaints = { list } };
                }
            });




        }
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public async override Task<ComplaintResponse> DeleteComplaint(ComplaintLookupModel request, ServerCallContext context)
        {
            return await Task.Run(async () =>
            {
                var ifExists = await DB.Set<Complaint>().FirstOrDefaultAsync(x => x.Id == request.Id);
                if (ifExists == null)
                {
                    return new ComplaintResponse
                    {
                        ResponseResult = 0
                    };
                }


                // Every document of the complaint is collected so its image file and row are
                // removed too. A missing file is skipped by the Exists check.
                var complaintsDocs = await DB.Set<ComplaintDocs>().Where(x => x.ComplaintId == request.Id).ToListAsync();
                if (complaintsDocs.Count > 0)
                {
                    foreach (var item in complaintsDocs)
                    {
                        var ifDelete = System.IO.Path.Combine(System.IO.Directory
                            .GetCurrentDirectory() + "/Images/", item.ModifiedFileName);

                        if (System.IO.File.Exists(ifDelete))
                        {
                            System.IO.File.Delete(ifDelete);
                        }

                        DB.ComplaintDocs.Remove(item);
                    }
                }
                // The document and complaint removals commit in a single save, and any positive
                // affected-row count counts as success.
                DB.Remove(ifExists);
                bool isSave = await DB.SaveChangesAsync() > 0;
                return new ComplaintResponse
                {

                    ResponseResult = isSave ? 1 : 0
                };
            });
        }
    }
}
