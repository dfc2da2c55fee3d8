/*
 * Serves gRPC calls that create, update, read and delete committee members, each restricted by an
 * Authorize role list. Insert and update hand the request to its own CommiteeInsertOperation and
 * CommiteeUpdateOperation extensions and wrap the returned value. Reads and delete go through the
 * injected AppDbContext. Reads attach each member's image, located by ImageName in an Images
 * folder under the working directory, as a Base64 string, and delete removes that file along with
 * the row. ResponseResult 0 marks a missing record throughout.
 */
using Grpc.Core;
using RMS.GrpcService;
using RMS.GrpcService.Context;
using RMS.Utility.Models.Commitee;
using RMS.Utility;
using Microsoft.EntityFrameworkCore;
using RMS.Utility.Models;
using System.Net.NetworkInformation;
using Microsoft.AspNetCore.Authorization;

namespace RMS.GrpcService.Services
{
    /// <summary>
    /// Receives its AppDbContext and AuthConfig through the constructor, and every method body runs
    /// inside an awaited Task.Run.
    /// </summary>
    public class CommiteeService : RpcCommitee.RpcCommiteeBase
    {
        /// <summary>
        /// Used by the lookup, list and delete methods; insert and update here do not touch it
        /// directly.
        /// </summary>
        AppDbContext DB;
        AuthConfig authConfig;
        public CommiteeService(AppDbContext db, AuthConfig authConfig)
        {
            this.DB = db;
            this.authConfig = authConfig;
        }
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public async override Task<CommiteeResponse> InsertCommitee(CommiteeRequest request, ServerCallContext context)
        {
            // The awaited Task.Run moves the work onto a thread-pool thread, and whatever
            // CommiteeInsertOperation returns becomes ResponseResult unchanged.
            return await Task.Run(async () =>
            {
               
                return new CommiteeResponse
                {
                    ResponseResult = await request.CommiteeInsertOperation()
                };
            });
        }
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public async override Task<CommiteeResponse> UpdateCommitee(CommiteeRequest request, ServerCallContext context)
        {
            return await Task.Run(async () =>
            {
                    return new CommiteeResponse
                    {
                        ResponseResult = await request.CommiteeUpdateOperation()
                    };
            });
        }
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public async override Task<CommiteeRequest> GetCommiteeById(CommiteeLookupModel request, ServerCallContext context)
        {
            return await Task.Run(async () =>
            {
                // A missing Id yields a CommiteeRequest whose only set field is ResponseResult 0,
                // so callers must check that field before reading the rest.
                var commitee = await DB.commitees.FirstOrDefaultAsync(x => x.Id == request.Id);
                if (commitee == null)
                {
                    return new CommiteeRequest
                    {
                        ResponseResult = 0
                    };
                }
                // Maps the entity field by field. The image path is ImageName combined with Images
                // under the current working directory, and the awaited ConvertBase64 result fills
                // ImageBase64String.
                var model = new CommiteeRequest
                {

                    ComiteeId = commitee.Id,
                    ResidenceName = commitee.ResidenceName,
                    Unit = commitee.Unit,
                    Name = commitee.Name,
                    Email = commitee.Email,
                    Mobile = commitee.Mobile,
                    Position = commitee.Position,
                    ImageName = commitee.ImageName,
                    ImageBase64String = await System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory() + "/Images/", commitee.ImageName).ConvertBase64(),

                };
                return model;
            });
        }
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public async override Task<CommiteesList> GetAllCommitees(ResCommiteeLookupModel request, ServerCallContext context)
        {
            return await Task.Run(async () =>
            {
                // The residence is found by UnitNumber, and its DBIdentifier then selects every
                // committee whose code matches it. All members sharing that identifier are
                // returned, not only those of one unit.
                var residence = await DB.Residences.FirstOrDefaultAsync(x => x.UnitNumber == request.UnitNumber);
                if (residence != null)
                {

                    CommiteesList result = new CommiteesList();
                    var list = new List<CommiteeRequest>();
                    var commitees = await DB.commitees.Where(x => x.code == residence.DBIdentifier).ToListAsync();
                    // No matching committees returns an empty list, unlike the unknown-residence
                    // branch below, which returns a marker item.
                    if (commitees.Count == 0)
                    {
                        result.Commitees.AddRange(list);
                        return result;
                    }

                    // Images are converted one member at a time, with one awaited conversion per
                    // member.
                    foreach (var commitee in commitees)
                    {
                        var model = new CommiteeRequest
                        {

                            ComiteeId = commitee.Id,
                            ResidenceName = commitee.ResidenceName,
                            Unit = commitee.Unit,
                            Name = commitee.Name,
                            Email = commitee.Email,
                            Mobile = commitee.Mobile,
                            Position = commitee.Position,
                            ImageName = commitee.ImageName,
                            ImageBase64String = await System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory() + "/Images/", commitee.ImageName).ConvertBase64(),

                        };
                        list.Add(model);
                    }
                    result.Commitees.AddRange(list);
                    return result;

                }
                else
                {
                    // An unknown UnitNumber returns a one-element list whose only item carries
                    // ResponseResult 0 as a not-found marker.
                    var list = new List<CommiteeRequest>();

                    {
                        var model = new CommiteeRequest
                        {
                            ResponseResult = 0
                        };
                        list.Add(model);
                    }
                    return new CommiteesList
                    { Commitees = { list } };
                }
            });
        }
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public async override Task<CommiteeResponse> DeleteCommitee(CommiteeLookupModel request, ServerCallContext context)
        {
            return await Task.Run(async () =>
            {
                var ifExists = await DB.commitees.FirstOrDefaultAsync(x => x.Id == request.Id);
                if (ifExists == null)
                {
                    return new CommiteeResponse
                    {
                        ResponseResult = 0
                    };
                }
                // The image file is handled before the row. The Exists check means a missing file
                // is skipped instead of raising an exception.
                var ifDelete = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory() + "/Images/", ifExists.ImageName);

                if (System.IO.File.Exists(ifDelete))
                {
                    System.IO.File.Delete(ifDelete);
                }

                DB.commitees.Remove(ifExists);
                // Success is reported only when the save changes exactly one row; any other count
                // gives ResponseResult 0.
                bool isSave = await DB.SaveChangesAsync() == 1;
                return new CommiteeResponse
                {
                    ResponseResult = isSave ? 1 : 0
                };
            });
        }
    }
}
