/*
 * Serves the RpcVisitor gRPC calls that create, update, read, list and soft-delete visitors, all
 * through one AppDbContext. Creating a visitor can also reserve an overnight parking number. The
 * number is drawn at random from the pool of the visitor's unit, or from the pool of the user's
 * building when no unit matches. It is then removed from that pool and recorded in a Parking row
 * linked to the visitor, and DeleteVisitor later puts it back into the same pool. The list calls
 * load the active visitors of one residence, narrow them by the caller's role and by unit,
 * building or residence scope, and then sort and page them in memory. Each call catches its
 * exceptions and returns a failure response or an empty message instead of a gRPC error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Grpc.Core;
using RMS.GrpcService.Context;
using RMS.Utility.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using RMS.GrpcService.Utility;
using static System.Net.WebRequestMethods;
using Microsoft.AspNetCore.Http;
using System.Net;

namespace RMS.GrpcService.Services
{
    public partial class VisitorService : RpcVisitor.RpcVisitorBase
    {
        /// <summary>
        /// Every lookup and save within a call goes through this one context, so entities loaded or
        /// attached earlier in the call are still tracked when later SaveChangesAsync calls run.
        /// </summary>
        private readonly AppDbContext _db;
        /// <summary>
        /// Handed to SendNotification when InsertVisitor sends its visitor notification.
        /// </summary>
        private readonly RMS.Utility.Models.AuthConfig _authConfig;

        /// <summary>
        /// Nothing is checked here, so a null context only fails once a method first uses it,
        /// inside that method's try block, and the call then ends in its failure response.
        /// </summary>
        public VisitorService(AppDbContext db, RMS.Utility.Models.AuthConfig authConfig)
        {
            _db = db;
            _authConfig = authConfig;
        }

        /// <summary>
        /// Any of the five listed roles may call this. Compared with InsertVisitor, this path sends
        /// no notification, writes UserId rather than request.UserId on the Parking row, and
        /// returns no exception detail in its failure message.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,SecurityGuard,User")]
        public override async Task<VisitorResponse> UserInsertVisitor(VisitorRequest request, ServerCallContext context)
        {
            try
            {
                // An unknown ResidenceId ends the call before anything is written.
                var residence = await _db.Residences.FirstOrDefaultAsync(a => a.Id == request.ResidenceId);

                if (residence == null)
                {
                    return new VisitorResponse { IsSuccess = false, Message = "Visitor Couldn't Insert." };
                }

                // For a caller in the User role, the user row must carry UserId and belong to the
                // requested residence; callers in other roles may name any user through
                // request.UserId. Example: a User-role caller whose row has ResidenceId 6 but who
                // asks for ResidenceId 5 gets the failure response.
                var user = await _db.Users.FirstOrDefaultAsync(a => User.IsInRole("User") ? (a.Id == UserId && a.ResidenceId == request.ResidenceId) : a.Id == request.UserId);

                if (user == null)
                {
                    return new VisitorResponse { IsSuccess = false, Message = "Visitor Couldn't Insert." };
                }

                // ToDate keeps default(DateTime), which is DateTime.MinValue, when either checkout
                // part is empty, so a visitor with no planned checkout still gets a value.
                DateTime FromDate = new();
                DateTime ToDate = new();
                // The date and time are joined with a T into one string before parsing; a string
                // that Convert.ToDateTime cannot parse throws, and the catch turns that into the
                // generic failure.
                FromDate = Convert.ToDateTime($"{request.CheckInDate}T{request.CheckInTime}");
                if (!string.IsNullOrEmpty(request.CheckOutDate) && !string.IsNullOrEmpty(request.CheckOutTime))
                {
                    ToDate = Convert.ToDateTime($"{request.CheckOutDate}T{request.CheckOutTime}");
                }
                // InsertVisitorInfo receives the residence and both parsed times; a null result
                // gives the failure response and skips every parking step.
                var visitor = await InsertVisitorInfo(request, residence, FromDate, ToDate);

                if (visitor != null)
                {
                    // A number is reserved only when OverNightParking is 1 and ParkingSlotType is
                    // 1 or 2; any other combination returns the visitor just as it was inserted.
                    if (request.OverNightParking == 1 && (request.ParkingSlotType == 1 || request.ParkingSlotType == 2))
                    {
                        // When a unit matches, the number comes from that unit's own pool; when
                        // none matches, the code falls back to the pool of the user's building.
                        var unit = await _db.Units.FirstOrDefaultAsync(a => a.Id == request.UnitId);

                        if (unit == null)
                        {
                            var parking = new Parking();

                            // Stays 0 until a number is either drawn from the pool or copied from
                            // the request.
                            var parkingNo = 0;

                            // A value of zero or less means no number was asked for, so one is
                            // drawn; a positive number is used as given and leaves every pool
                            // unchanged.
                            if (request.ParkingNo <= 0)
                            {
                                var chkBuilding = await _db.Buildings.FirstOrDefaultAsync(a => a.Id == user.BuildingId);

                                // The candidates are the building's numbers other than
                                // request.ParkingNo; a missing building or an empty candidate set
                                // sends the already inserted visitor to NoParkingNumber, and its
                                // response is returned as it is.
                                if (chkBuilding == null || !chkBuilding.Parking.Any(a => a != request.ParkingNo))
                                {
                                    return await NoParkingNumber(visitor);
                                }

                                // Random.Next(0, n) returns an index from 0 to n - 1 into the
                                // filtered list. Example: Parking [12, 15, 20] with
                                // request.ParkingNo 0 gives three candidates, and index 1 picks
                                // 15.
                                parkingNo = chkBuilding.Parking.Where(a => a != request.ParkingNo).ToList()[new Random().Next(0, chkBuilding.Parking.Where(a => a != request.ParkingNo).Count())];

                                // Taking the number out of the pool keeps a later visitor from
                                // drawing it; in the example the pool becomes [12, 20].
                                chkBuilding.Parking.Remove(parkingNo);
                                chkBuilding.InsertedDate = DateTime.Now.ToUniversalTime();

                                // Attach with Modified marks every property as changed, so the
                                // whole building row, including the shortened array, is written by
                                // this save.
                                _db.Attach(chkBuilding).State = EntityState.Modified;
                                await _db.SaveChangesAsync();

                                // BuildingNo records which pool supplied the number, and
                                // DeleteVisitor looks the building up by it to put the number
                                // back; a number taken from the request leaves BuildingNo at its
                                // default.
                                parking.BuildingNo = chkBuilding.Id;
                            }
                            else
                            {
                                parkingNo = request.ParkingNo;
                            }

                            // The same Parking fields are filled whether the number was drawn or
                            // taken from the request.
                            parking.ParkingNo = parkingNo;
                            parking.UnitId = request.UnitId;
                            parking.VisitorId = visitor.Id;
                            parking.Description = $"Overnight Parking Number For Visitor";
                            parking.Title = $"Overnight Parking Number For Visitor";
                            // This is UserId, where InsertVisitor writes request.UserId.
                            parking.UserId = UserId;
                            parking.ResidenceId = request.ResidenceId;
                            parking.Status = 1;
                            parking.Category = 1;

                            // The Parking row is saved first so that its Id is known before the
                            // visitor is linked to it.
                            _db.Parkings.Add(parking);
                            await _db.SaveChangesAsync();

                            // The link runs both ways, with Parking.VisitorId pointing at the
                            // visitor and Visitor.ParkingId pointing back; the update and delete
                            // calls find the parking through VisitorId.
                            visitor.ParkingId = parking.Id;

                            // This is the third separate SaveChangesAsync in this branch, after
                            // the pool save and the Parking insert.
                            _db.Attach(visitor).State = EntityState.Modified;
                            await _db.SaveChangesAsync();
                        }
                        else
                        {
                            // The unit branch takes the same steps as the building branch, but the
                            // pool is unit.Parkings and BuildingNo is not set; DeleteVisitor finds
                            // the unit again through visitor.UnitId.
                            var parking = new Parking();

                            var parkingNo = 0;

                            if (request.ParkingNo <= 0)
                            {
                                // As in the building branch, request.ParkingNo is excluded from
                                // the candidates, and an empty set hands the visitor to
                                // NoParkingNumber.
                                if (!unit.Parkings.Any(a => a != request.ParkingNo))
                                {
                                    return await NoParkingNumber(visitor);
                                }

                                // Example: unit.Parkings [3, 4] gives Next(0, 2); index 0 draws 3,
                                // and the removal below leaves [4].
                                parkingNo = unit.Parkings.Where(a => a != request.ParkingNo).ToList()[new Random().Next(0, unit.Parkings.Where(a => a != request.ParkingNo).Count())];

                                unit.Parkings.Remove(parkingNo);
                                unit.InsertedDate = DateTime.Now.ToUniversalTime();

                                // The whole unit row, pool included, is written here, before the
                                // Parking row exists.
                                _db.Attach(unit).State = EntityState.Modified;
                                await _db.SaveChangesAsync();
                            }
                            else
                            {
                                parkingNo = request.ParkingNo;
                            }

                            parking.ParkingNo = parkingNo;
                            parking.UnitId = request.UnitId;
                            parking.VisitorId = visitor.Id;
                            parking.Description = $"Overnight Parking Number For Visitor";
                            parking.Title = $"Overnight Parking Number For Visitor";
                            parking.UserId = UserId;
                            parking.ResidenceId = request.ResidenceId;
                            parking.Status = 1;
                            parking.Category = 1;

                            _db.Parkings.Add(parking);
                            // The new row gets its Id in this save, and the visitor link below
                            // uses that Id.
                            await _db.SaveChangesAsync();

                            visitor.ParkingId = parking.Id;

                            _db.Attach(visitor).State = EntityState.Modified;
                            // This save writes the visitor's ParkingId, so the stored visitor and
                            // the serialized reply agree.
                            await _db.SaveChangesAsync();
                        }
                    }

                    // The visitor is serialized with Newtonsoft.Json after the parking link is
                    // set, so VisitorInfo carries the final ParkingId.
                    return new VisitorResponse { IsSuccess = true, Message = "Visitor Inserted Successfully.", VisitorInfo = JsonConvert.SerializeObject(visitor) };
                }
                else
                {
                    return new VisitorResponse { IsSuccess = false, Message = "Visitor Couldn't Insert." };
                }
            }
            catch (Exception ex)
            {
                // Every exception, whether from parsing or from the database, gives the same text
                // as the other failures, so the caller cannot tell the causes apart.
                return new VisitorResponse { IsSuccess = false, Message = "Visitor Couldn't Insert." };
            }
        }

        /// <summary>
        /// Follows the same flow as UserInsertVisitor with three differences: a notification goes
        /// out right after the visitor is inserted, the Parking row records request.UserId, and the
        /// failure message can include the inner exception's text.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,SecurityGuard,User")]
        public override async Task<VisitorResponse> InsertVisitor(VisitorRequest request, ServerCallContext context)
        {
            try
            {
                var residence = await _db.Residences.FirstOrDefaultAsync(a => a.Id == request.ResidenceId);

                if (residence == null)
                {
                    return new VisitorResponse { IsSuccess = false, Message = "Visitor Couldn't Insert." };
                }

                // Uses the same user rule as UserInsertVisitor: a User-role caller is matched by
                // UserId within the requested residence, and any other caller by request.UserId.
                var user = await _db.Users.FirstOrDefaultAsync(a => User.IsInRole("User") ? (a.Id == UserId && a.ResidenceId == request.ResidenceId) : a.Id == request.UserId);

                if (user == null)
                {
                    return new VisitorResponse { IsSuccess = false, Message = "Visitor Couldn't Insert." };
                }

                DateTime FromDate = new();
                DateTime ToDate = new();
                // Parsing works as in UserInsertVisitor, and an empty checkout part leaves ToDate
                // at DateTime.MinValue.
                FromDate = Convert.ToDateTime($"{request.CheckInDate}T{request.CheckInTime}");
                if (!string.IsNullOrEmpty(request.CheckOutDate) && !string.IsNullOrEmpty(request.CheckOutTime)){
                    ToDate = Convert.ToDateTime($"{request.CheckOutDate}T{request.CheckOutTime}");
                }
                var visitor = await InsertVisitorInfo(request, residence, FromDate, ToDate);

                if (visitor != null)
                {                    
                    // The notifier gets the context and the AuthConfig. It runs before any parking
                    // step, so an empty pool does not hold the notification back, while an
                    // exception it throws reaches the catch after the visitor is already inserted.
                    var sendNotification = new SendNotification(_db, _authConfig);
                                        
                    if(user != null && sendNotification != null)
                    {
                        await sendNotification.VisitorNotification(user, residence, visitor);
                    }                    
                    
                    // Uses the same overnight test as UserInsertVisitor and as
                    // GetAllOvernightParkingVisitors.
                    if(request.OverNightParking == 1 && (request.ParkingSlotType == 1 || request.ParkingSlotType == 2))
                    {
                        var unit = await _db.Units.FirstOrDefaultAsync(a => a.Id == request.UnitId);

                        if(unit == null)
                        {
                            var parking = new Parking();

                            var parkingNo = 0;

                            // Zero or less draws from the building pool; a positive value is used
                            // as given, and BuildingNo is left unset.
                            if (request.ParkingNo <= 0)
                            {
                                var chkBuilding = await _db.Buildings.FirstOrDefaultAsync(a => a.Id == user.BuildingId);

                                // A user with no matching building, or a building whose pool has
                                // no candidate, ends in NoParkingNumber.
                                if (chkBuilding == null || !chkBuilding.Parking.Any(a => a != request.ParkingNo))
                                {
                                    return await NoParkingNumber(visitor);
                                }

                                // The filtered list is built twice, once for the index range and
                                // once for the lookup, and both give the same sequence.
                                parkingNo = chkBuilding.Parking.Where(a => a != request.ParkingNo).ToList()[new Random().Next(0, chkBuilding.Parking.Where(a => a != request.ParkingNo).Count())];

                                // The building's pool loses the drawn number before the Parking
                                // row is added.
                                chkBuilding.Parking.Remove(parkingNo);
                                chkBuilding.InsertedDate = DateTime.Now.ToUniversalTime();

                                _db.Attach(chkBuilding).State = EntityState.Modified;
                                await _db.SaveChangesAsync();

                                // DeleteVisitor relies on this Id to return the number to this
                                // building.
                                parking.BuildingNo = chkBuilding.Id;
                            }
                            else
                            {
                                parkingNo = request.ParkingNo;
                            }

                            parking.ParkingNo = parkingNo;
                            parking.UnitId = request.UnitId;
                            parking.VisitorId = visitor.Id;
                            parking.Description = $"Overnight Parking Number For Visitor";
                            parking.Title = $"Overnight Parking Number For Visitor";
                            // The request's user is recorded here, so an administrator creating a
                            // visitor for someone else stores that person's Id.
                            parking.UserId = request.UserId;
                            parking.ResidenceId = request.ResidenceId;
                            parking.Status = 1;
                            parking.Category = 1;

                            _db.Parkings.Add(parking);
                            // The Parking row is saved on its own, so its Id is known for the
                            // visitor link that follows.
                            await _db.SaveChangesAsync();

                            // Visitor.ParkingId now points at the new row, which matches the
                            // VisitorId set above.
                            visitor.ParkingId = parking.Id;

                            _db.Attach(visitor).State = EntityState.Modified;
                            await _db.SaveChangesAsync();
                        }
                        else
                        {
                            var parking = new Parking();

                            var parkingNo = 0;

                            if (request.ParkingNo <= 0)
                            {
                                if (!unit.Parkings.Any(a => a != request.ParkingNo))
                                {
                                    // The unit pool has no number other than request.ParkingNo
                                    // left to draw.
                                    return await NoParkingNumber(visitor);
                                }

                                // Example: unit.Parkings [9] gives Next(0, 1), which always
                                // returns 0, so 9 is drawn.
                                parkingNo = unit.Parkings.Where(a=> a != request.ParkingNo).ToList()[new Random().Next(0, unit.Parkings.Where(a=> a != request.ParkingNo).Count())];

                                // The unit's pool shrinks by the drawn number.
                                unit.Parkings.Remove(parkingNo);
                                unit.InsertedDate = DateTime.Now.ToUniversalTime();

                                _db.Attach(unit).State = EntityState.Modified;
                                await _db.SaveChangesAsync();
                            }
                            else
                            {
                                parkingNo = request.ParkingNo;
                            }

                            parking.ParkingNo = parkingNo;
                            parking.UnitId = request.UnitId;
                            parking.VisitorId = visitor.Id;
                            parking.Description = $"Overnight Parking Number For Visitor";
                            parking.Title = $"Overnight Parking Number For Visitor";
                            // As in the building branch, the Parking row records request.UserId.
                            parking.UserId = request.UserId;
                            parking.ResidenceId = request.ResidenceId;
                            parking.Status = 1;
                            parking.Category = 1;

                            _db.Parkings.Add(parking);
                            await _db.SaveChangesAsync();

                            visitor.ParkingId = parking.Id;

                            _db.Attach(visitor).State = EntityState.Modified;
                            await _db.SaveChangesAsync();
                        }                        
                    }
                     
                    // The reply carries the visitor serialized after its ParkingId was set.
                    return new VisitorResponse { IsSuccess = true, Message = "Visitor Inserted Successfully.", VisitorInfo = JsonConvert.SerializeObject(visitor) };
                }
                else
                {
                    return new VisitorResponse { IsSuccess = false, Message = "Visitor Couldn't Insert." };
                }
            }
            catch(Exception ex)
            {
                // The inner exception's message is appended when one exists; without one, the
                // null-conditional yields null, which interpolates as nothing, so the text ends
                // with a trailing space.
                return new VisitorResponse { IsSuccess = false, Message = $"Visitor Couldn't Insert. {ex.InnerException?.Message}" };
            }
        }

        /// <summary>
        /// Updates the visitor through UpdateVisitorInfo and, when overnight parking is asked for,
        /// rewrites the Parking row that already exists; no number is drawn, returned or removed
        /// from any pool here.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,SecurityGuard,User")]
        public override async Task<VisitorResponse> UpdateVisitor(VisitorRequest request, ServerCallContext context)
        {
            try
            {
               // A caller in the User role reaches only visitors whose UserId equals UserId, while
               // other roles reach any visitor by Id.
               var ifExists = await _db.Visitors.FirstOrDefaultAsync(a=> a.Id == request.Id && (!User.IsInRole("User") || a.UserId == UserId));

                if(ifExists != null)
                {
                    var visitor = await UpdateVisitorInfo(request, ifExists);

                    if(visitor != null)
                    {
                        // Unlike the insert calls, this checks only OverNightParking and ignores
                        // ParkingSlotType.
                        if (request.OverNightParking == 1)
                        {
                            var unit = await _db.Units.FirstOrDefaultAsync(a => a.Id == request.UnitId);

                            // The parking is touched only when request.UnitId names an existing
                            // unit and a Parking row already points at this visitor; otherwise
                            // only the visitor's own fields change.
                            if(unit != null)
                            {
                                var chkParking = await _db.Parkings.FirstOrDefaultAsync(a => a.VisitorId == visitor.Id);

                                if(chkParking != null)
                                {
                                    // The request's number is stored exactly as sent, so a
                                    // ParkingNo of 0 is saved as 0, and no pool gains or loses a
                                    // number.
                                    chkParking.ParkingNo = request.ParkingNo;
                                    chkParking.UnitId = request.UnitId;
                                    chkParking.UserId = request.UserId;
                                    chkParking.ResidenceId = request.ResidenceId;

                                    _db.Parkings.Attach(chkParking).State = EntityState.Modified;
                                    await _db.SaveChangesAsync();

                                    // ParkingId is written with the Id of the same row found
                                    // through VisitorId, which keeps the two links in step.
                                    visitor.ParkingId = chkParking.Id;

                                    _db.Attach(visitor).State = EntityState.Modified;
                                    await _db.SaveChangesAsync();
                                }
                            }                           
                        }

                        return new VisitorResponse { IsSuccess = true, Message = "Visitor Updated Successfully.", VisitorInfo = JsonConvert.SerializeObject(visitor) };
                    }
                    else
                    {
                        return new VisitorResponse { IsSuccess = false, Message = "Visitor Couldn't be updated." };
                    }
                }
                else
                {
                    // Either no visitor has this Id, or the ownership rule for User-role callers
                    // excluded it.
                    return new VisitorResponse { IsSuccess = false, Message = "Visitor Couldn't be updated." };
                }
            }
            catch(Exception ex)
            {
                // The exception's own message is appended, which GuardUpdateVisitor does not do.
                return new VisitorResponse { IsSuccess = false, Message = $"Visitor Couldn't be updated. {ex.Message}" };
            }           
        }

        /// <summary>
        /// Updates the visitor as UpdateVisitor does, under the same ownership rule, but rewrites
        /// the Parking row only on the building side: the overnight slot type must be 1 or 2 and
        /// request.UnitId must match no unit.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,SecurityGuard,User")]
        public override async Task<VisitorResponse> GuardUpdateVisitor(VisitorRequest request, ServerCallContext context)
        {
            try
            {
                var ifExists = await _db.Visitors.FirstOrDefaultAsync(a => (a.Id == request.Id) && (!User.IsInRole("User") || a.UserId == UserId));

                if (ifExists != null)
                {
                    var visitor = await UpdateVisitorInfo(request, ifExists);

                    if(visitor != null)
                    {
                        if (request.OverNightParking == 1 && (request.ParkingSlotType == 1 || request.ParkingSlotType == 2))
                        {
                            var unit = await _db.Units.FirstOrDefaultAsync(a => a.Id == request.UnitId);

                            if(unit == null)
                            {
                                // A Parking row exists only if an insert call created one for this
                                // visitor; otherwise only the visitor fields change.
                                var chkParking = await _db.Parkings.FirstOrDefaultAsync(a => a.VisitorId == visitor.Id);

                                if(chkParking != null)
                                {
                                    // Only the number and the unit change, and the row keeps its
                                    // user, residence and BuildingNo, so DeleteVisitor would give
                                    // the new number back to the building named there.
                                    chkParking.ParkingNo = request.ParkingNo;
                                    chkParking.UnitId = request.UnitId;

                                    _db.Parkings.Attach(chkParking).State = EntityState.Modified;
                                    await _db.SaveChangesAsync();

                                    // The visitor is re-linked to the same row and saved in a
                                    // second, separate step.
                                    visitor.ParkingId = chkParking.Id;

                                    _db.Attach(visitor).State = EntityState.Modified;
                                    await _db.SaveChangesAsync();

                                }
                            }
                        }

                        return new VisitorResponse { IsSuccess = true, Message = "Visitor Updated Successfully.", VisitorInfo = JsonConvert.SerializeObject(visitor) };
                    }
                    else
                    {
                        return new VisitorResponse { IsSuccess = false, Message = "Visitor Couldn't be updated." };
                    }
                }
                else
                {
                    return new VisitorResponse { IsSuccess = false, Message = "Visitor Couldn't be updated." };
                }                
            }
            catch(Exception ex)
            {
                // Any exception gives the plain failure text, with no detail.
                return new VisitorResponse { IsSuccess = false, Message = "Visitor Couldn't be updated." };
            }
        }

        /// <summary>
        /// Returns one visitor converted to a VisitorRequest by GetVisitorRequest.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,SecurityGuard,User")]
        public override async Task<VisitorRequest> GetVisitorById(VisitorLookupModel request, ServerCallContext context)
        {
            try
            {
                // Uses the same ownership rule as the update calls; when nothing matches, null is
                // passed on to GetVisitorRequest.
                var visitor = await _db.Visitors.FirstOrDefaultAsync(a => a.Id == request.VisitorId && (!User.IsInRole("User") || a.UserId == UserId));

                return await GetVisitorRequest(visitor);
            }
            catch(Exception ex)
            {
                // An exception yields an empty VisitorRequest instead of a gRPC error, so the
                // caller sees only default field values.
                return new VisitorRequest();
            }            
        }

        /// <summary>
        /// Lists the active visitors of one residence that match the optional filters in the
        /// request, narrowed by role and paged with the highest Id first.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,SecurityGuard,User")]
        public override async Task<VisitorsList> FilterGetAllVisitors(VisitorRequest request, ServerCallContext context)
        {
            try
            {
                VisitorsList visitorsList = new VisitorsList();
                List<VisitorRequest> visitors = new List<VisitorRequest>();

                var residence = await _db.Residences.FirstOrDefaultAsync(a => a.Id == request.ResidenceId);

                // Each optional filter compares a column with itself when its request value is
                // empty, which removes that filter. PinCode must equal VisitCode exactly, while
                // Search is a substring match on VisitCode, Message, PartyName or Name. Example:
                // an empty InviteType with VisitorType set narrows by VisitorType only.
                // ToListAsync loads every match into memory before the role filter runs.
                var getVisitors = await _db.Visitors.Where(a => a.Status == 1 && a.ResidenceId == request.ResidenceId &&
                (a.InviteType == (string.IsNullOrEmpty(request.InviteType) ? a.InviteType : request.InviteType)) &&
                (a.VisitorType == (string.IsNullOrEmpty(request.VisitorType) ? a.VisitorType : request.VisitorType)) &&                
                (a.VisitCode == (string.IsNullOrEmpty(request.PinCode) ? a.VisitCode : request.PinCode)) &&
                (a.VisitCode.Contains(string.IsNullOrEmpty(request.Search) ? a.VisitCode : request.Search) ||
                a.Message.Contains(string.IsNullOrEmpty(request.Search) ? a.Message : request.Search) ||
                a.PartyName.Contains(string.IsNullOrEmpty(request.Search) ? a.PartyName : request.Search) ||
                a.Name.Contains(string.IsNullOrEmpty(request.Search) ? a.Name : request.Search)) 
                ).ToListAsync();

                // The roles are checked in this order, so a caller who holds both
                // SuperAdministrator and User takes this branch.
                if(User.IsInRole("SuperAdministrator"))
                {
                     // The count is taken before Skip and Take, so it is the total for paging.
                     // Example: 25 matches with Skip 10 and Take 10 return the 11th to 20th rows
                     // and a Count of 25.
                     var visitorsCount = getVisitors.Count();

                     // Sorting and paging happen in memory over the loaded list, with the highest
                     // Id first.
                     foreach (var visitor in getVisitors.OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                     {
                      // Each visitor is converted by GetVisitorRequest, one at a time and in
                      // order.
                      visitors.Add(await GetVisitorRequest(visitor));
                     }

                    visitorsList.Visitor.AddRange(visitors);
                    visitorsList.Count = visitorsCount;

                    return visitorsList;
                }
                else
                {
                    if (User.IsInRole("User"))
                    {
                        // The caller's own row is loaded by UserId and expanded by
                        // ValuesHelper.UserDetails into the unit and the user that this filter
                        // compares against.
                        var getUserInfo = await _db.Users.FirstOrDefaultAsync(a => a.Id == UserId);

                        OwnerTenantIfo info = null;

                        if (getUserInfo != null)
                        {
                            info = await ValuesHelper.UserDetails(getUserInfo.Type, getUserInfo.Id, _db);
                        }

                        // A User-role caller sees Type 1 or 4 visitors of their UnitId, plus Type
                        // 0 visitors whose CreatedAdmin is their own user Id.
                        var visitorsCount = getVisitors.Where(a => ((a.Type == 1 || a.Type == 4) && a.UnitId == info.UnitId) || (a.Type == 0 && a.CreatedAdmin == info.User.Id)).Count();

                        foreach (var visitor in getVisitors.Where(a => ((a.Type == 1 || a.Type == 4) && a.UnitId == info.UnitId) || (a.Type == 0 && a.CreatedAdmin == info.User.Id)).OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                        {
                            visitors.Add(await GetVisitorRequest(visitor));
                        }

                        visitorsList.Visitor.AddRange(visitors);
                        visitorsList.Count = visitorsCount;

                        return visitorsList;
                    }
                    else
                    {
                        // Administrator, ManagementAdmin, SecurityGuard and any other caller who
                        // passes both checks see every filtered visitor of the residence.
                        var visitorsCount = getVisitors.Count();

                        foreach (var visitor in getVisitors.OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                        {
                            visitors.Add(await GetVisitorRequest(visitor));
                        }

                        visitorsList.Visitor.AddRange(visitors);
                        visitorsList.Count = visitorsCount;

                        return visitorsList;
                    }
                } 
            }
            catch(Exception ex)
            {
                // Any exception returns an empty list with Count at its default.
                return new VisitorsList();
            }
        }

        /// <summary>
        /// Lists the active visitors of a residence for a unit, building or residence scope chosen
        /// from the request and the caller's role, paged with the highest Id first.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,SecurityGuard,User")]
        public override async Task<VisitorsList> GetAllVisitors(ResidenceVisitorLookupModel request, ServerCallContext context)
        {
            try
            {
                VisitorsList visitorsList = new VisitorsList();
                List<VisitorRequest> visitors = new List<VisitorRequest>();

                var residence = await _db.Residences.FirstOrDefaultAsync(a => a.Id == request.ResidenceId);

                // Only Status 1 rows are loaded, so visitors soft-deleted by DeleteVisitor never
                // appear; all of them are pulled into memory before the scope filter.
                var getVisitors = await _db.Visitors.Where(a => a.Status == 1 && a.ResidenceId == request.ResidenceId).ToListAsync();

                if (User.IsInRole("SuperAdministrator"))
                {
                    // A SuperAdministrator gets building scope when BuildingId names a building,
                    // and residence scope when BuildingId is 0 or less; UnitId plays no part on
                    // this path.
                    var building = await _db.Buildings.FirstOrDefaultAsync(a => a.Id == request.BuildingId);

                    OwnerTenantIfo info = null;

                    if (building != null)
                    {
                        info = await ValuesHelper.BuildingDetails(building, _db);
                    }
                    else if (request.BuildingId <= 0)
                    {
                        info = await ValuesHelper.ResidenceDetails(residence, _db);
                    }

                    // A visitor is in scope when its UnitId is one of info.Units, or when it is
                    // Type 0 and its CreatedAdmin is among the ids of info.Users. Example: with
                    // info.Units [7, 8], a visitor of unit 8 is kept whatever its Type.
                    var visitorsCount = getVisitors.Where(a => (info.Units.Contains(a.UnitId)) || (a.Type == 0 && info.Users.Select(a => a.Id).ToArray().Contains(a.CreatedAdmin))).Count();

                    foreach (var visitor in getVisitors.Where(a => (info.Units.Contains(a.UnitId)) || (a.Type == 0 && info.Users.Select(a => a.Id).ToArray().Contains(a.CreatedAdmin))).OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                    {
                        visitors.Add(await GetVisitorRequest(visitor));
                    }

                    visitorsList.Visitor.AddRange(visitors);
                    visitorsList.Count = visitorsCount;

                    return visitorsList;
                }
                else
                {
                    // Staff roles get the narrowest scope the request gives: a UnitId above 0 wins
                    // over BuildingId, which wins over the whole residence. Example: UnitId 7 with
                    // BuildingId 3 lists unit 7 only.
                    if (User.IsInRole("Administrator") || User.IsInRole("ManagementAdmin") || User.IsInRole("SecurityGuard"))
                    {
                        OwnerTenantIfo info = null;

                        if (request.UnitId > 0)
                        {
                            var unit = await _db.Units.FirstOrDefaultAsync(a => a.Id == request.UnitId);

                            if (unit != null)
                            {
                                info = await ValuesHelper.UnitDetails(unit, _db);
                            }
                        }
                        else
                        {
                            if (request.BuildingId > 0)
                            {
                                var building = await _db.Buildings.FirstOrDefaultAsync(a => a.Id == request.BuildingId);

                                if (building != null)
                                {
                                    info = await ValuesHelper.BuildingDetails(building, _db);
                                }
                            }
                            else
                            {
                                info = await ValuesHelper.ResidenceDetails(residence, _db);
                            }
                        }

                        // Uses the same scope test as the SuperAdministrator branch, applied to
                        // whichever info was chosen above.
                        var visitorsCount = getVisitors.Where(a => (info.Units.Contains(a.UnitId)) || (a.Type == 0 && info.Users.Select(a => a.Id).ToArray().Contains(a.CreatedAdmin))).Count();

                        foreach (var visitor in getVisitors.Where(a => (info.Units.Contains(a.UnitId)) || (a.Type == 0 && info.Users.Select(a => a.Id).ToArray().Contains(a.CreatedAdmin))).OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                        {
                            visitors.Add(await GetVisitorRequest(visitor));
                        }

                        visitorsList.Visitor.AddRange(visitors);
                        visitorsList.Count = visitorsCount;

                        return visitorsList;
                    }
                    else
                    {
                        // A User-role caller's UnitId and BuildingId are ignored; the scope comes
                        // from their own row through UserDetails.
                        if (User.IsInRole("User"))
                        {
                            var getUserInfo = await _db.Users.FirstOrDefaultAsync(a => a.Id == UserId);

                            OwnerTenantIfo info = null;

                            if (getUserInfo != null)
                            {
                                info = await ValuesHelper.UserDetails(getUserInfo.Type, getUserInfo.Id, _db);
                            }

                            var visitorsCount = getVisitors.Where(a => ((a.Type == 1 || a.Type == 4) && a.UnitId == info.UnitId) || (a.Type == 0 && a.CreatedAdmin == info.User.Id)).Count();

                            foreach (var visitor in getVisitors.Where(a => ((a.Type == 1 || a.Type == 4) && a.UnitId == info.UnitId) || (a.Type == 0 && a.CreatedAdmin == info.User.Id)).OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                            {
                                visitors.Add(await GetVisitorRequest(visitor));
                            }

                            visitorsList.Visitor.AddRange(visitors);
                            visitorsList.Count = visitorsCount;

                            return visitorsList;
                        }
                        else
                        {
                            // A caller in none of the checked roles gets every active visitor of
                            // the residence.
                            var visitorsCount = getVisitors.Count();

                            foreach (var visitor in getVisitors.OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                            {
                                visitors.Add(await GetVisitorRequest(visitor));
                            }

                            visitorsList.Visitor.AddRange(visitors);
                            visitorsList.Count = visitorsCount;

                            return visitorsList;
                        }
                    }                    
                }
            }
            catch (Exception ex)
            {
                return new VisitorsList();
            }
        }

        /// <summary>
        /// Applies the same role and scope rules as GetAllVisitors, limited to visitors with both a
        /// check-in time and a check-out time.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,SecurityGuard,User")]
        public override async Task<VisitorsList> GetAllCheckOutVisitors(ResidenceVisitorLookupModel request, ServerCallContext context)
        {
            try
            {
                VisitorsList visitorsList = new VisitorsList();
                List<VisitorRequest> visitors = new List<VisitorRequest>();

                var residence = await _db.Residences.FirstOrDefaultAsync(a => a.Id == request.ResidenceId);

                // Both times must be non-null and non-empty, and the check is done in the database
                // before the rows are loaded.
                var getVisitors = await _db.Visitors.Where(a => a.Status == 1 && a.ResidenceId == request.ResidenceId && a.CheckOutTime != null && a.CheckInTime != null && a.CheckOutTime != "" && a.CheckInTime != "").ToListAsync();

                if (User.IsInRole("SuperAdministrator"))
                {
                    // The scope selection repeats GetAllVisitors, so a change to one branch needs
                    // the same change in all four list calls that share it.
                    var building = await _db.Buildings.FirstOrDefaultAsync(a => a.Id == request.BuildingId);

                    OwnerTenantIfo info = null;

                    if (building != null)
                    {
                        info = await ValuesHelper.BuildingDetails(building, _db);
                    }
                    else if (request.BuildingId <= 0)
                    {
                        info = await ValuesHelper.ResidenceDetails(residence, _db);
                    }

                    var visitorsCount = getVisitors.Where(a => (info.Units.Contains(a.UnitId)) || (a.Type == 0 && info.Users.Select(a => a.Id).ToArray().Contains(a.CreatedAdmin))).Count();

                    foreach (var visitor in getVisitors.Where(a => (info.Units.Contains(a.UnitId)) || (a.Type == 0 && info.Users.Select(a => a.Id).ToArray().Contains(a.CreatedAdmin))).OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                    {
                        visitors.Add(await GetVisitorRequest(visitor));
                    }

                    visitorsList.Visitor.AddRange(visitors);
                    visitorsList.Count = visitorsCount;

                    return visitorsList;
                }
                else
                {
                    if (User.IsInRole("Administrator") || User.IsInRole("ManagementAdmin") || User.IsInRole("SecurityGuard"))
                    {
                        OwnerTenantIfo info = null;

                        // The unit takes priority over the building, which takes priority over the
                        // residence, as in GetAllVisitors.
                        if (request.UnitId > 0)
                        {
                            var unit = await _db.Units.FirstOrDefaultAsync(a => a.Id == request.UnitId);

                            if (unit != null)
                            {
                                info = await ValuesHelper.UnitDetails(unit, _db);
                            }
                        }
                        else
                        {
                            if (request.BuildingId > 0)
                            {
                                var building = await _db.Buildings.FirstOrDefaultAsync(a => a.Id == request.BuildingId);

                                if (building != null)
                                {
                                    info = await ValuesHelper.BuildingDetails(building, _db);
                                }
                            }
                            else
                            {
                                info = await ValuesHelper.ResidenceDetails(residence, _db);
                            }
                        }

                        var visitorsCount = getVisitors.Where(a => (info.Units.Contains(a.UnitId)) || (a.Type == 0 && info.Users.Select(a => a.Id).ToArray().Contains(a.CreatedAdmin))).Count();

                        foreach (var visitor in getVisitors.Where(a => (info.Units.Contains(a.UnitId)) || (a.Type == 0 && info.Users.Select(a => a.Id).ToArray().Contains(a.CreatedAdmin))).OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                        {
                            visitors.Add(await GetVisitorRequest(visitor));
                        }

                        visitorsList.Visitor.AddRange(visitors);
                        visitorsList.Count = visitorsCount;

                        return visitorsList;
                    }
                    else
                    {
                        // User-role callers see their own unit's Type 1 or 4 visitors and the Type
                        // 0 visitors they created.
                        if (User.IsInRole("User"))
                        {
                            var getUserInfo = await _db.Users.FirstOrDefaultAsync(a => a.Id == UserId);

                            OwnerTenantIfo info = null;

                            if (getUserInfo != null)
                            {
                                info = await ValuesHelper.UserDetails(getUserInfo.Type, getUserInfo.Id, _db);
                            }

                            var visitorsCount = getVisitors.Where(a => ((a.Type == 1 || a.Type == 4) && a.UnitId == info.UnitId) || (a.Type == 0 && a.CreatedAdmin == info.User.Id)).Count();

                            foreach (var visitor in getVisitors.Where(a => ((a.Type == 1 || a.Type == 4) && a.UnitId == info.UnitId) || (a.Type == 0 && a.CreatedAdmin == info.User.Id)).OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                            {
                                visitors.Add(await GetVisitorRequest(visitor));
                            }

                            visitorsList.Visitor.AddRange(visitors);
                            visitorsList.Count = visitorsCount;

                            return visitorsList;
                        }
                        else
                        {
                            // Callers in no checked role get every loaded visitor, paged but not
                            // scoped.
                            var visitorsCount = getVisitors.Count();

                            foreach (var visitor in getVisitors.OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                            {
                                visitors.Add(await GetVisitorRequest(visitor));
                            }

                            visitorsList.Visitor.AddRange(visitors);
                            visitorsList.Count = visitorsCount;

                            return visitorsList;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return new VisitorsList();
            }
        }

        /// <summary>
        /// Applies the same role and scope rules as GetAllVisitors, limited to visitors who have a
        /// check-in time but no check-out time.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,SecurityGuard,User")]
        public override async Task<VisitorsList> GetAllCheckInVisitors(ResidenceVisitorLookupModel request, ServerCallContext context)
        {
            try
            {
                VisitorsList visitorsList = new VisitorsList();
                List<VisitorRequest> visitors = new List<VisitorRequest>();

                var residence = await _db.Residences.FirstOrDefaultAsync(a => a.Id == request.ResidenceId);

                // CheckOutTime must be null here, so a visitor whose CheckOutTime is an empty
                // string matches neither this list nor GetAllCheckOutVisitors.
                var getVisitors = await _db.Visitors.Where(a => a.Status == 1 && a.ResidenceId == request.ResidenceId && a.CheckOutTime == null && a.CheckInTime != null && a.CheckInTime != "").ToListAsync();

                if (User.IsInRole("SuperAdministrator"))
                {
                    var building = await _db.Buildings.FirstOrDefaultAsync(a => a.Id == request.BuildingId);

                    OwnerTenantIfo info = null;

                    // A building that matches gives building scope; BuildingId 0 or less gives
                    // residence scope.
                    if(building != null)
                    {
                        info = await ValuesHelper.BuildingDetails(building, _db);
                    }
                    else if (request.BuildingId <= 0)
                    {
                        info = await ValuesHelper.ResidenceDetails(residence, _db);
                    }

                    var visitorsCount = getVisitors.Where(a => (info.Units.Contains(a.UnitId)) || (a.Type == 0 && info.Users.Select(a => a.Id).ToArray().Contains(a.CreatedAdmin))).Count();

                    foreach (var visitor in getVisitors.Where(a => (info.Units.Contains(a.UnitId)) || (a.Type == 0 && info.Users.Select(a => a.Id).ToArray().Contains(a.CreatedAdmin))).OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                    {
                        visitors.Add(await GetVisitorRequest(visitor));
                    }

                    visitorsList.Visitor.AddRange(visitors);
                    visitorsList.Count = visitorsCount;

                    return visitorsList;
                }
                else
                {
                    if (User.IsInRole("Administrator") || User.IsInRole("ManagementAdmin") || User.IsInRole("SecurityGuard"))
                    {
                        OwnerTenantIfo info = null;

                        // A positive UnitId narrows staff callers to that single unit.
                        if (request.UnitId > 0)
                        {
                            var unit = await _db.Units.FirstOrDefaultAsync(a => a.Id == request.UnitId);

                            if (unit != null)
                            {
                                info = await ValuesHelper.UnitDetails(unit, _db);
                            }
                        }
                        else
                        {
                            if (request.BuildingId > 0)
                            {
                                var building = await _db.Buildings.FirstOrDefaultAsync(a => a.Id == request.BuildingId);

                                if (building != null)
                                {
                                    info = await ValuesHelper.BuildingDetails(building, _db);
                                }
                            }
                            else
                            {
                                info = await ValuesHelper.ResidenceDetails(residence, _db);
                            }
                        }

                        var visitorsCount = getVisitors.Where(a => (info.Units.Contains(a.UnitId)) || (a.Type == 0 && info.Users.Select(a => a.Id).ToArray().Contains(a.CreatedAdmin))).Count();

                        foreach (var visitor in getVisitors.Where(a => (info.Units.Contains(a.UnitId)) || (a.Type == 0 && info.Users.Select(a => a.Id).ToArray().Contains(a.CreatedAdmin))).OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                        {
                            visitors.Add(await GetVisitorRequest(visitor));
                        }

                        visitorsList.Visitor.AddRange(visitors);
                        visitorsList.Count = visitorsCount;

                        return visitorsList;
                    }
                    else
                    {
                        if (User.IsInRole("User"))
                        {
                            var getUserInfo = await _db.Users.FirstOrDefaultAsync(a => a.Id == UserId);

                            OwnerTenantIfo info = null;

                            if (getUserInfo != null)
                            {
                                info = await ValuesHelper.UserDetails(getUserInfo.Type, getUserInfo.Id, _db);
                            }

                            var visitorsCount = getVisitors.Where(a => ((a.Type == 1 || a.Type == 4) && a.UnitId == info.UnitId) || (a.Type == 0 && a.CreatedAdmin == info.User.Id)).Count();

                            foreach (var visitor in getVisitors.Where(a => ((a.Type == 1 || a.Type == 4) && a.UnitId == info.UnitId) || (a.Type == 0 && a.CreatedAdmin == info.User.Id)).OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                            {
                                visitors.Add(await GetVisitorRequest(visitor));
                            }

                            visitorsList.Visitor.AddRange(visitors);
                            visitorsList.Count = visitorsCount;

                            return visitorsList;
                        }
                        else
                        {
                            // The count and the page come from the whole loaded set.
                            var visitorsCount = getVisitors.Count();

                            foreach (var visitor in getVisitors.OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                            {
                                visitors.Add(await GetVisitorRequest(visitor));
                            }

                            visitorsList.Visitor.AddRange(visitors);
                            visitorsList.Count = visitorsCount;

                            return visitorsList;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return new VisitorsList();
            }
        }

        /// <summary>
        /// Applies the same role and scope rules as GetAllVisitors, limited to visitors marked for
        /// overnight parking.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,SecurityGuard,User")]
        public override async Task<VisitorsList> GetAllOvernightParkingVisitors(ResidenceVisitorLookupModel request, ServerCallContext context)
        {
            try
            {
                VisitorsList visitorsList = new VisitorsList();
                List<VisitorRequest> visitors = new List<VisitorRequest>();

                var residence = await _db.Residences.FirstOrDefaultAsync(a => a.Id == request.ResidenceId);

                // This uses the same OverNightParking and ParkingSlotType test that the insert
                // calls use when deciding whether to reserve a number.
                var getVisitors = await _db.Visitors.Where(a => a.Status == 1 && a.ResidenceId == request.ResidenceId && a.OverNightParking == 1 && (a.ParkingSlotType == 1 || a.ParkingSlotType == 2)).ToListAsync();

                if (User.IsInRole("SuperAdministrator"))
                {
                    var building = await _db.Buildings.FirstOrDefaultAsync(a => a.Id == request.BuildingId);

                    OwnerTenantIfo info = null;

                    if (building != null)
                    {
                        info = await ValuesHelper.BuildingDetails(building, _db);
                    }
                    else if (request.BuildingId <= 0)
                    {
                        info = await ValuesHelper.ResidenceDetails(residence, _db);
                    }

                    var visitorsCount = getVisitors.Where(a => (info.Units.Contains(a.UnitId)) || (a.Type == 0 && info.Users.Select(a => a.Id).ToArray().Contains(a.CreatedAdmin))).Count();

                    foreach (var visitor in getVisitors.Where(a => (info.Units.Contains(a.UnitId)) || (a.Type == 0 && info.Users.Select(a => a.Id).ToArray().Contains(a.CreatedAdmin))).OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                    {
                        visitors.Add(await GetVisitorRequest(visitor));
                    }

                    visitorsList.Visitor.AddRange(visitors);
                    visitorsList.Count = visitorsCount;

                    return visitorsList;
                }
                else
                {
                    // Staff callers pick the unit, then building, then residence scope, as in the
                    // other list calls.
                    if (User.IsInRole("Administrator") || User.IsInRole("ManagementAdmin") || User.IsInRole("SecurityGuard"))
                    {
                        OwnerTenantIfo info = null;

                        if (request.UnitId > 0)
                        {
                            var unit = await _db.Units.FirstOrDefaultAsync(a => a.Id == request.UnitId);

                            if (unit != null)
                            {
                                info = await ValuesHelper.UnitDetails(unit, _db);
                            }
                        }
                        else
                        {
                            if (request.BuildingId > 0)
                            {
                                var building = await _db.Buildings.FirstOrDefaultAsync(a => a.Id == request.BuildingId);

                                if (building != null)
                                {
                                    info = await ValuesHelper.BuildingDetails(building, _db);
                                }
                            }
                            else
                            {
                                info = await ValuesHelper.ResidenceDetails(residence, _db);
                            }
                        }

                        var visitorsCount = getVisitors.Where(a => (info.Units.Contains(a.UnitId)) || (a.Type == 0 && info.Users.Select(a => a.Id).ToArray().Contains(a.CreatedAdmin))).Count();

                        foreach (var visitor in getVisitors.Where(a => (info.Units.Contains(a.UnitId)) || (a.Type == 0 && info.Users.Select(a => a.Id).ToArray().Contains(a.CreatedAdmin))).OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                        {
                            visitors.Add(await GetVisitorRequest(visitor));
                        }

                        visitorsList.Visitor.AddRange(visitors);
                        visitorsList.Count = visitorsCount;

                        return visitorsList;
                    }
                    else
                    {
                        if (User.IsInRole("User"))
                        {
                            var getUserInfo = await _db.Users.FirstOrDefaultAsync(a => a.Id == UserId);

                            OwnerTenantIfo info = null;

                            if (getUserInfo != null)
                            {
                                info = await ValuesHelper.UserDetails(getUserInfo.Type, getUserInfo.Id, _db);
                            }

                            var visitorsCount = getVisitors.Where(a => ((a.Type == 1 || a.Type == 4) && a.UnitId == info.UnitId) || (a.Type == 0 && a.CreatedAdmin == info.User.Id)).Count();

                            foreach (var visitor in getVisitors.Where(a => ((a.Type == 1 || a.Type == 4) && a.UnitId == info.UnitId) || (a.Type == 0 && a.CreatedAdmin == info.User.Id)).OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                            {
                                visitors.Add(await GetVisitorRequest(visitor));
                            }

                            visitorsList.Visitor.AddRange(visitors);
                            visitorsList.Count = visitorsCount;

                            return visitorsList;
                        }
                        else
                        {
                            // Callers in no checked role get the overnight visitors of the whole
                            // residence.
                            var visitorsCount = getVisitors.Count();

                            foreach (var visitor in getVisitors.OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                            {
                                visitors.Add(await GetVisitorRequest(visitor));
                            }

                            visitorsList.Visitor.AddRange(visitors);
                            visitorsList.Count = visitorsCount;

                            return visitorsList;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return new VisitorsList();
            }
        }

        /// <summary>
        /// Lists the active visitors tied to UserId in one residence, optionally narrowed by
        /// InviteType, paged with the highest Id first.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,SecurityGuard,User")]
        public override async Task<VisitorsList> GetAllVisitorsByUserId(VisitorRequest request, ServerCallContext context)
        {
            try
            {
                VisitorsList visitorsList = new VisitorsList();
                List<VisitorRequest> visitors = new List<VisitorRequest>();

                var residence = await _db.Residences.FirstOrDefaultAsync(a => a.Id == request.ResidenceId);

                // The base query keeps visitors tied to UserId, through CreatedAdmin for Type 3
                // and through UserId for every other Type. Example: a Type 3 visitor created by
                // UserId is kept even when its UserId is another user's.
                var getVisitors = await _db.Visitors.Where(a => a.Status == 1 && a.ResidenceId == request.ResidenceId && (a.Type == 3 ? a.CreatedAdmin == UserId : a.UserId == UserId)).ToListAsync();

                if(User.IsInRole("SuperAdministrator"))
                {
                    // A SuperAdministrator is narrowed only by InviteType, and that filter is
                    // skipped when InviteType is empty.
                    var visitorsCount = getVisitors.Where(a => a.InviteType == (string.IsNullOrEmpty(request.InviteType) ? a.InviteType : request.InviteType)).Count();

                    foreach (var visitor in getVisitors.Where(a => a.InviteType == (string.IsNullOrEmpty(request.InviteType) ? a.InviteType : request.InviteType)).OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                    {
                        visitors.Add(await GetVisitorRequest(visitor));
                    }

                    visitorsList.Visitor.AddRange(visitors);
                    visitorsList.Count = visitorsCount;

                    return visitorsList;
                }
                else
                {
                    if(User.IsInRole("User"))
                    {
                        var getUserInfo = await _db.Users.FirstOrDefaultAsync(a => a.Id == UserId);

                        OwnerTenantIfo info = null;

                        if (getUserInfo != null)
                        {
                            info = await ValuesHelper.UserDetails(getUserInfo.Type, getUserInfo.Id, _db);
                        }

                        // A Type 1 or 4 visitor must match the caller's unit, the InviteType and
                        // the caller's user Id all at once.
                        var userTypeVisitorCount = getVisitors.Where(a => ((a.Type == 1 || a.Type == 4) && a.UnitId == info.UnitId && a.InviteType == (string.IsNullOrEmpty(request.InviteType) ? a.InviteType : request.InviteType)) && a.UserId == (info.User.Id)).Count();

                        // A Type 0 visitor counts when the caller created it and it matches the
                        // InviteType.
                        var adminTypeVisitorCount = getVisitors.Where(a => a.Type == 0 && a.CreatedAdmin == info.User.Id && a.InviteType == (string.IsNullOrEmpty(request.InviteType) ? a.InviteType : request.InviteType)).Count();

                        // The two sets cannot overlap because they require different Types, so
                        // their sum equals the number of rows in allVisitors below.
                        var visitorsCount = userTypeVisitorCount + adminTypeVisitorCount;

                        // Because && binds tighter than ||, this is the first count's test or the
                        // second's, which are the same two sets that are summed above.
                        var allVisitors = getVisitors.Where(a => ((a.Type == 1 || a.Type == 4) && a.UnitId == info.UnitId && a.InviteType == (string.IsNullOrEmpty(request.InviteType) ? a.InviteType : request.InviteType)) && a.UserId == (info.User.Id) || (a.Type == 0 && a.CreatedAdmin == info.User.Id && a.InviteType == (string.IsNullOrEmpty(request.InviteType) ? a.InviteType : request.InviteType))).ToList();

                        foreach (var visitor in allVisitors.OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                        {
                            visitors.Add(await GetVisitorRequest(visitor));
                        }

                        visitorsList.Visitor.AddRange(visitors);
                        visitorsList.Count = visitorsCount;

                        return visitorsList;
                    }
                    else
                    {
                        // All other roles get every row of the base query, and InviteType is not
                        // applied on this path.
                        var visitorsCount = getVisitors.Count();

                        foreach (var visitor in getVisitors.OrderByDescending(a => a.Id).Skip(Convert.ToInt32(request.Skip)).Take(Convert.ToInt32(request.Take)))
                        {
                            visitors.Add(await GetVisitorRequest(visitor));
                        }

                        visitorsList.Visitor.AddRange(visitors);
                        visitorsList.Count = visitorsCount;

                        return visitorsList;
                    }                    
                }
            }
            catch (Exception ex)
            {
                // Any exception returns an empty list.
                return new VisitorsList();
            }
        }

        /// <summary>
        /// Only SuperAdministrator, Administrator and ManagementAdmin may delete; SecurityGuard and
        /// User are left out, although they may call the other methods. The deletion is soft: the
        /// visitor and its Parking row get Status 0, and the reserved number goes back to the pool
        /// it came from.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<VisitorResponse> DeleteVisitor(VisitorLookupModel request, ServerCallContext context)
        {
            try
            {
               // The visitor is looked up by Id alone, with no ownership or residence condition.
               var visitor = await _db.Visitors.FirstOrDefaultAsync(a=> a.Id == request.VisitorId);

               if(visitor != null)
               {
                    // Holds the row count from the final visitor save, which decides the response.
                    var resultInt = 0;

                    // Whether visitor.UnitId names a unit decides which pool gets the number back,
                    // mirroring the choice the insert calls made.
                    var unit = await _db.Units.FirstOrDefaultAsync(a => a.Id == visitor.UnitId);

                    if (unit == null)
                    {
                        var visitorParking = await _db.Parkings.FirstOrDefaultAsync(a => a.VisitorId == visitor.Id);

                        if (visitorParking != null)
                        {
                            // BuildingNo is set only when the number was drawn from a building
                            // pool; when no building has that Id, the number goes back to no pool.
                            var building = await _db.Buildings.FirstOrDefaultAsync(a => a.Id == visitorParking.BuildingNo);

                            if(building != null)
                            {
                                // Example: a pool of [12, 20] with ParkingNo 15 becomes [12, 20,
                                // 15]; the position makes no difference, because draws are random.
                                building.Parking.Add(visitorParking.ParkingNo);
                                building.InsertedDate = DateTime.Now.ToUniversalTime();

                                _db.Attach(building).State = EntityState.Modified;
                                await _db.SaveChangesAsync();
                            }

                            // The Parking row is kept but retired: with Status 0 and VisitorId 0,
                            // UpdateVisitor and GuardUpdateVisitor no longer find it through this
                            // visitor.
                            visitorParking.Status = 0;
                            visitorParking.VisitorId = 0;

                            _db.Attach(visitorParking).State = EntityState.Modified;
                            await _db.SaveChangesAsync();
                        }

                        // Status 0 removes the visitor from every listing, because all of them
                        // load only Status 1.
                        visitor.Status = 0;

                        _db.Attach(visitor).State = EntityState.Modified;
                        // Only this save's count is kept, and the earlier pool and parking saves
                        // do not count toward the result.
                        resultInt = await _db.SaveChangesAsync();
                    }
                    else
                    {
                        var visitorParking = await _db.Parkings.FirstOrDefaultAsync(a => a.VisitorId == visitor.Id);

                        if(visitorParking != null)
                        {
                            // A visitor ParkingNo of 0 or less matches the insert case in which
                            // the number was drawn from the unit pool; a positive one came from
                            // the request and is not added to the pool.
                            if (visitor.ParkingNo <= 0)
                            {
                                unit.Parkings.Add(visitorParking.ParkingNo);
                            }
                            // The unit row is written even when no number is added back.
                            unit.InsertedDate = DateTime.Now.ToUniversalTime();

                            _db.Attach(unit).State = EntityState.Modified;
                            await _db.SaveChangesAsync();

                            // The Parking row is unlinked from the visitor, as in the building
                            // branch.
                            visitorParking.Status = 0;
                            visitorParking.VisitorId = 0;

                            _db.Attach(visitorParking).State = EntityState.Modified;
                            await _db.SaveChangesAsync();
                        }

                        visitor.Status = 0;

                        _db.Attach(visitor).State = EntityState.Modified;
                        resultInt = await _db.SaveChangesAsync();
                    }                                        

                    // SaveChangesAsync returns the number of rows it wrote; after Attach with
                    // Modified the visitor row counts, and a result of 0 gives the failure
                    // message.
                    if(resultInt > 0)
                    {
                        return new VisitorResponse { IsSuccess = true, Message = "Visitor Deleted Successfully." };
                    }
                    else
                    {
                        return new VisitorResponse { IsSuccess = false, Message = "Visitor Couldn't be Deleted." };
                    }
               }
               else
               {
                    // No visitor has the requested Id.
                    return new VisitorResponse { IsSuccess = false, Message = "Visitor Couldn't be Deleted." };
               }
            }
            catch(Exception ex)
            {
                // Any exception gives the same text as the not-found case.
                return new VisitorResponse { IsSuccess = false, Message = "Visitor Couldn't be Deleted." };
            }
        }
    }
}
