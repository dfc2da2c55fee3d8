/*
 * Stores banners tied to a residence, each with a list of attached documents, and exposes them
 * over gRPC through Entity Framework. Insert and update write the banner row first and its
 * document rows after, because each document needs the banner's ID as its DocBannerID. Reads
 * return one banner with all its documents, one active document, or a page of banners for a
 * residence. Delete first deactivates the banner's documents, then removes them, then removes the
 * banner together with a matching TbAccidentLocalPath row tagged "Dock_Banner".
 */
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using RMS.GrpcService.Context;
using RMS.GrpcService.Protos;
using RMS.GrpcService.Utility;
using Microsoft.EntityFrameworkCore;
using RMS.Utility.Models;
using System;
using System.Linq;
using System.Threading.Tasks;
using static RMS.Utility.AppConstant;

namespace RMS.GrpcService.Services
{
    /// <summary>
    /// gRPC service for banners. Its write handlers report expected failures, such as a missing row
    /// or nothing saved, through the Result and Message fields of DocBannerResponse rather than
    /// through a gRPC error status.
    /// </summary>
    public class DocBannerService : RpcDocBanner.RpcDocBannerBase
    {
        /// <summary>
        /// Shared by all handlers. Each SaveChangesAsync commits everything tracked on it so far,
        /// so the steps of one handler are committed in the order their saves run.
        /// </summary>
        private readonly AppDbContext _db;

        /// <summary>
        /// Doc Banner Service Definition
        /// </summary>
        /// <param name="db">AppDbContext</param>
        /// <param name="authConfig">AuthConfig</param>
        public DocBannerService(AppDbContext db, AuthConfig authConfig)
        {
            _db = db;
        }

        /// <summary>
        /// Insert Doc Banner
        /// </summary>
        /// <param name="request">DocBannerRequest</param>
        /// <param name="context">ServerCallContext</param>
        /// <returns>Task<DocBannerResponse></returns>
        [Authorize(Roles = UserRoleConstant.Multiple_superAdmin_Admin_ManagementAdmin)]
        public override async Task<DocBannerResponse> InsertDocBanner(DocBannerRequest request, ServerCallContext context)
        {
            // FindAsync checks the context's tracked entities before it queries the database. A
            // missing residence stops the insert before anything is added.
            Residence? residence = await _db.TbResidence.FindAsync(request.ResidenceId);
            if (residence == null)
            {
                return new DocBannerResponse
                {
                    Message = MessageConstant.RECORD_NOT_FOUND,
                    Result = ResultConstant.FAIL
                };
            }
            else
            {
                // DateCreated is set in UTC. The ID is not set here; it is read from the tracked
                // entry after the save.
                DocBanner docBanner = new DocBanner
                {
                    Title = request.Title,
                    ResidenceId = request.ResidenceId,
                    DateCreated = DateTime.UtcNow,
                    IsActive = request.IsActive,
                };

                // The returned entry tracks docBanner itself, so once SaveChangesAsync has run,
                // docBannerEntry.Entity.ID holds the key assigned on save.
                var docBannerEntry = await _db.TbDocBanner.AddAsync(docBanner);
                // The banner is saved before its documents so that its ID is known when the
                // document rows are built in the loop below.
                int saved = await _db.SaveChangesAsync();
                // Zero rows saved means the banner was not written. In that case no documents are
                // added and RECORD_FAILED is returned.
                if (saved > 0)
                {
                    // Each document is added and saved on its own, so a failure partway leaves the
                    // banner and the earlier documents saved. An empty Document list yields a
                    // banner with no documents.
                    foreach (var item in request.Document)
                    {
                        DocBannerDocs docBannerDocs = new DocBannerDocs
                        {
                            Path = item.Path,
                            Type = item.Type,
                            Name = item.Name,
                            DocBannerID = docBannerEntry.Entity.ID
                        };
                        await _db.TbDocBannerDocs.AddAsync(docBannerDocs);
                        await _db.SaveChangesAsync();
                    };

                    // SUCCESS is returned without checking the per-document save counts.
                    return new DocBannerResponse
                    {
                        Result = ResultConstant.SUCCESS,
                        Message = MessageConstant.RECORD_SUCCESS
                    };
                }
                else
                {
                    return new DocBannerResponse
                    {
                        Result = ResultConstant.FAIL,
                        Message = MessageConstant.RECORD_FAILED
                    };
                }
            }
        }


        /// <summary>
        /// Update Doc Banner
        /// </summary>
        /// <param name="request">DocBannerRequest</param>
        /// <param name="context">ServerCallContext</param>
        /// <returns>Task<DocBannerResponse></returns>
        [Authorize(Roles = UserRoleConstant.Multiple_superAdmin_Admin_ManagementAdmin_User)]
        public override async Task<DocBannerResponse> UpdateDocBanner(DocBannerRequest request, ServerCallContext context)
        {
            // Only the banner ID is matched. A missing banner returns RECORD_NOT_FOUND and nothing
            // is changed.
            var ifExists = await _db.TbDocBanner.FirstOrDefaultAsync(x => x.ID == request.Id);
            if (ifExists == null)
            {
                return new DocBannerResponse
                {
                    Message = MessageConstant.RECORD_NOT_FOUND,
                    Result = ResultConstant.FAIL
                };
            }

            // Title, IsActive and ResidenceId are overwritten from the request. Unlike insert, the
            // new ResidenceId is not looked up in TbResidence here.
            ifExists.Title = request.Title;
            ifExists.IsActive = request.IsActive;
            ifExists.ResidenceId = request.ResidenceId;
            // DateTime.UtcNow always differs from the stored value, so the save below normally
            // reports at least one row even when the other fields are unchanged.
            ifExists.DateTimeModified = DateTime.UtcNow;

            var saved = await _db.SaveChangesAsync();
            if (saved > 0)
            {
                // Loaded once so that each request document is matched only against this banner's
                // own documents.
                var existingDocs = await _db.TbDocBannerDocs.Where(x => x.DocBannerID == ifExists.ID).ToListAsync();

                foreach (var item in request.Document)
                {
                    // A document counts as existing only when its Id is nonzero and belongs to
                    // this banner. Id 0, or the Id of another banner's document, falls to the else
                    // branch and adds a new row. Example: with existing docs 5 and 6, request docs
                    // with Id 5 and Id 0 update doc 5, add one new doc and leave doc 6 as it was.
                    var existingDoc = item.Id != 0 ? existingDocs.FirstOrDefault(x => x.ID == item.Id) : null;
                    if (existingDoc != null)
                    {
                        // existingDoc is tracked from the query above, so setting its properties
                        // is enough for the next SaveChangesAsync to write them.
                        existingDoc.DateTimeModified = DateTime.UtcNow;
                        existingDoc.Path = item.Path;
                        existingDoc.Type = item.Type;
                        existingDoc.Name = item.Name;
                    }
                    else
                    {
                        DocBannerDocs docBannerDocs = new DocBannerDocs
                        {
                            DateTimeModified = DateTime.UtcNow,
                            DocBannerID = ifExists.ID,
                            Path = item.Path,
                            Type = item.Type,
                            Name = item.Name,
                        };

                        await _db.TbDocBannerDocs.AddAsync(docBannerDocs);
                    }
                    // Saves after every request document, whether it was updated or added.
                    await _db.SaveChangesAsync();
                }

                return new DocBannerResponse
                {
                    Result = ResultConstant.SUCCESS,
                    Message = MessageConstant.RECORD_UPDATED
                };
            }
            else
            {
                // Reached when the banner row itself was not saved. The documents are then not
                // touched.
                return new DocBannerResponse
                {
                    Result = ResultConstant.FAIL,
                    Message = MessageConstant.RECORD_UPDATE_FAILED
                };
            }
        }

        /// <summary>
        /// Get Doc Banner By Id
        /// </summary>
        /// <param name="request">DocBannerLookupModel</param>
        /// <param name="context">ServerCallContext</param>
        /// <returns>Task<DocBannerRequest></returns>
        [Authorize(Roles = UserRoleConstant.Multiple_superAdmin_Admin_ManagementAdmin)]
        public override async Task<DocBannerRequest> GetDocBannerById(DocBannerLookupModel request, ServerCallContext context)
        {
            // A missing banner returns an empty DocBannerRequest with Id 0 and no documents rather
            // than an error.
            var ifExists = await _db.TbDocBanner.FindAsync(request.Id);
            if (ifExists == null)
                return new DocBannerRequest();

            // All documents of the banner are returned whatever their IsActive flag. The
            // projection runs inside the database query.
            var docBannerDocuments = await _db.TbDocBannerDocs.Where(x => x.DocBannerID == ifExists.ID).Select(item => new DocBannerDocsModel
            {
                Id = item.ID,
                Path = item.Path,
                Name = item.Name,
                Type = item.Type,

            }).ToListAsync();

            // Document is a repeated field, so the collection initializer adds every element of
            // docBannerDocuments to it.
            return new DocBannerRequest
            {
                Id = ifExists.ID,
                Title = ifExists.Title,
                ResidenceId = ifExists.ResidenceId,
                IsActive = ifExists.IsActive,
                Document = { docBannerDocuments },
            };
        }

        /// <summary>
        /// Get Doc Banner Document By Id
        /// </summary>
        /// <param name="request">DocBannerDocLookupModel</param>
        /// <param name="context">ServerCallContext</param>
        /// <returns>Task<DocBannerDocsModel></returns>
        [Authorize(Roles = UserRoleConstant.Multiple_superAdmin_Admin_ManagementAdmin_User_Technician_SecurityGuard)]
        public override async Task<DocBannerDocsModel> GetDocBannerDocById(DocBannerDocLookupModel request, ServerCallContext context)
        {
            // Only a document with IsActive true is returned. An inactive or missing one gives an
            // empty DocBannerDocsModel with Id 0.
            var docBannerDoc = await _db.TbDocBannerDocs.FirstOrDefaultAsync(x => x.ID == request.Id && x.IsActive == true);
            if (docBannerDoc == null)
                return new DocBannerDocsModel();

            return new DocBannerDocsModel
            {
                Id = docBannerDoc.ID,
                Path = docBannerDoc.Path,
                Name = docBannerDoc.Name,
                Type = docBannerDoc.Type,

            };
        }

        /// <summary>
        /// Get All Doc Banner
        /// </summary>
        /// <param name="request">ResDocBannerLookupModel</param>
        /// <param name="context">ServerCallContext</param>
        /// <returns>Task<DocBannersList></returns>
        [Authorize(Roles = UserRoleConstant.Multiple_superAdmin_Admin_ManagementAdmin_User_Technician_SecurityGuard)]
        public override async Task<DocBannersList> GetAllDocBanners(ResDocBannerLookupModel request, ServerCallContext context)
        {
            // A missing residence yields an empty list with TotalCount 0.
            var residence = await _db.TbResidence.Where(x => x.ID == request.ResidenceId).SingleOrDefaultAsync();
            DocBannersList docBannersList = new DocBannersList();
            if (residence != null)
            {
                // All banners of the residence are loaded, then projected and paged in memory. No
                // ordering is applied, so page contents follow the order in which the rows come
                // back.
                var getAllBanner = await _db.TbDocBanner.Where(x => x.ResidenceId == request.ResidenceId).ToListAsync();
                // getDoc is a deferred projection, so it is enumerated once by Skip/Take and again
                // by Count below.
                var getDoc = getAllBanner.Select(item => new DocBannerRequest
                {
                    Id = item.ID,
                    ResidenceId = item.ResidenceId,
                    Title = item.Title,
                    IsActive = item.IsActive,

                });
               

                // CurrentPageIndex is 1-based, so page 1 skips 0 rows. Example: with 23 banners,
                // PageSize 10 and page 3, this gives Skip 20 and Take 10, which returns 3 banners.
                var result = getDoc.Skip((request.CurrentPageIndex - 1) * request.PageSize).Take(request.PageSize).ToList();
                // TotalCount holds the number of pages, found by ceiling division: (23 + 10 − 1) /
                // 10 = 3. PageSize is the divisor here, so it must be nonzero.
                docBannersList.TotalCount = (getDoc.Count() + request.PageSize - 1) / request.PageSize;
                docBannersList.DocBannersList_.Add(result);

            }
            return docBannersList;
            
        }

        /// <summary>
        /// Delete Doc Banner
        /// </summary>
        /// <param name="request">DocBannerLookupModel</param>
        /// <param name="context">ServerCallContext</param>
        /// <returns>Task<DocBannerResponse></returns>
        [Authorize(Roles = UserRoleConstant.Multiple_superAdmin_Admin_ManagementAdmin)]
        public override async Task<DocBannerResponse> DeleteDocBanner(DocBannerLookupModel request, ServerCallContext context)
        {
            // A missing banner returns RECORD_NOT_FOUND before any document is touched.
            var ifExists = await _db.TbDocBanner.FirstOrDefaultAsync(x => x.ID == request.Id);
            if (ifExists == null)
            {
                return new DocBannerResponse
                {
                    Message = MessageConstant.RECORD_NOT_FOUND,
                    Result = ResultConstant.FAIL
                };
            }

            // The banner's documents are handled in two passes: first each is marked inactive and
            // saved, then they are reloaded and deleted.
            var ifrefer = await _db.TbDocBannerDocs.Where(x => x.DocBannerID == ifExists.ID).ToListAsync();

            if (ifrefer.Count > 0)
            {
                // Each IsActive change is saved on its own.
                foreach (var itemBanner in ifrefer)
                {
                    itemBanner.IsActive = false;
                    await _db.SaveChangesAsync();
                }

                // The reload returns the same tracked instances. Each one is removed and saved one
                // at a time.
                var docBannerDelete = await _db.TbDocBannerDocs.Where(x => x.DocBannerID == ifExists.ID).ToListAsync();

                foreach (var doc in docBannerDelete)
                {
                    _db.TbDocBannerDocs.Remove(doc);
                    await _db.SaveChangesAsync();
                }
            }

            // The removal is only staged here. It is committed together with the
            // TbAccidentLocalPath removal by the single save below.
            _db.TbDocBanner.Remove(ifExists);

            // The related path row is found by the table tag "Dock_Banner" and the banner ID. Only
            // the first match is removed.
            var ifAccidentDelete = await _db.TbAccidentLocalPath.Where(x => x.TableFor == "Dock_Banner" && x.UniqueId == request.Id).FirstOrDefaultAsync();
            if (ifAccidentDelete != null)
            {
                _db.TbAccidentLocalPath.Remove(ifAccidentDelete);
            }
            // This count covers only the banner and the path row; the document saves above are not
            // part of it.
            var saved = await _db.SaveChangesAsync();
            if (saved > 0)
            {
                return new DocBannerResponse
                {
                    Result = ResultConstant.SUCCESS,
                    Message = MessageConstant.RECORD_DELETED
                };
            }
            else
            {
                return new DocBannerResponse
                {
                    Result = ResultConstant.FAIL,
                    Message = MessageConstant.RECORD_NOT_DELETED
                };
            }
        }
    }
}
