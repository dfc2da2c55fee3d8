/*
 * Handles facility bookings for a residence over gRPC: create, full update, status-only update,
 * single and paged reads, a schedule-filtered search and delete, all through one AppDbContext.
 * Create and full update run the same chain of lookups and field checks before writing, stopping
 * at the first failure with a Result/Message pair. Callers whose role is "User" are limited
 * through _authConfig to bookings with their own UserId. On status updates they may not approve a
 * booking or raise its payment status. A successful create sends a notification carrying the
 * residence ID and the new booking's ID through SendNotification.
 */
using Grpc.Core;
using Google.Protobuf.WellKnownTypes;
using Microsoft.AspNetCore.Authorization;
using RMS.GrpcService.Context;
using RMS.GrpcService.Protos;
using RMS.GrpcService.Utility;
using Microsoft.EntityFrameworkCore;
using RMS.Utility.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static RMS.Utility.AppConstant;

namespace RMS.GrpcService.Services
{
    /// <summary>
    /// gRPC service for bookings. Its write handlers report expected failures through the Result
    /// and Message fields of FacilityBookingResponse.
    /// </summary>
    public class FacilityBookingService : RpcFacilityBooking.RpcFacilityBookingBase
    {
        /// <summary>
        /// Context used by every query and save in this service.
        /// </summary>
        private readonly AppDbContext _db;
        /// <summary>
        /// Supplies UserRole and UserId. The handlers compare these with a booking's or user's ID
        /// so that callers with role "User" reach only their own data.
        /// </summary>
        private readonly AuthConfig _authConfig;

        /// <summary>
        /// Facility Booking Service Definition
        /// </summary>
        /// <param name="db">AppDbContext</param>
        /// <param name="authConfig">AuthConfig</param>
        public FacilityBookingService(AppDbContext db, AuthConfig authConfig)
        {
            _db = db;
            _authConfig = authConfig;
        }


        /// <summary>
        /// Insert Facility Booking
        /// </summary>
        /// <param name="request">FacilityBookingRequest</param>
        /// <param name="context">ServerCallContext</param>
        /// <returns>Task<FacilityBookingResponse></returns>
        [Authorize(Roles = UserRoleConstant.Multiple_superAdmin_Admin_ManagementAdmin_User)]
        public override async Task<FacilityBookingResponse> InsertFacilityBooking(FacilityBookingRequest request, ServerCallContext context)
        {
            // Checks run in a fixed order and return at the first failure: user, residence,
            // facility, active equipment facility, slot, then the request fields.
            var user = await _db.TbUser.FindAsync(request.UserId);
            if(user == null)
            {
                return new FacilityBookingResponse
                {
                    Message = MessageConstant.USER_NOT_FOUND,
                    Result = ResultConstant.FAIL
                };
            }
            var residence = await _db.TbResidence.FindAsync(request.ResidenceId);
            if(residence == null)
            {
                return new FacilityBookingResponse
                {
                    Message = MessageConstant.RECORD_NOT_FOUND,
                    Result = ResultConstant.FAIL
                };
            }
            var facility = await _db.TbFacility.FindAsync(request.FacilityId);

            if (facility == null)
            {
                return new FacilityBookingResponse
                {
                    Message = MessageConstant.FACILITY_NOT_FOUND,
                    Result = ResultConstant.FAIL
                };
            }
            // request.Admin carries the admin-entered fields. The equipment facility it names must
            // exist with IsActive true.
            var eq = await _db.TbEquipmentFacility.Where(x => x.Id == request.Admin.EquipmentfacilityId && x.IsActive == true).SingleOrDefaultAsync();
            if(eq == null)
            {
                return new FacilityBookingResponse
                {
                    Message = MessageConstant.EQ_NOT_FOUND,
                    Result = ResultConstant.FAIL
                };
            }

            // The slot only has to exist. Nothing here ties it to the facility or the date.
            var slot = await _db.TbSlot.FindAsync(request.SlotId);
            if (slot == null)
            {
                return new FacilityBookingResponse
                {
                    Message = MessageConstant.SLOT_NOT_FOUND,
                    Result = ResultConstant.FAIL
                };
            }
            // Zero is accepted; only a negative facility amount is rejected.
            if(request.Admin.Adminfacilityamount < 0)
            {
                return new FacilityBookingResponse
                {
                    Message = MessageConstant.MESSAGE_TOTAL_AMOUNT,
                    Result = ResultConstant.FAIL
                };
            }
            // Adminpayment arrives as an int and must equal one of the PaymentTypeEnum values
            // Free, Cash or Online before it is cast to the enum below.
            if(request.Admin.Adminpayment != (int)PaymentTypeEnum.Free && request.Admin.Adminpayment != (int)PaymentTypeEnum.Cash && request.Admin.Adminpayment != (int)PaymentTypeEnum.Online)
            {
                return new FacilityBookingResponse
                {
                    Message = MessageConstant.MESSAGE_TYPE_PAYMENT,
                    Result = ResultConstant.FAIL
                };
            }
            // Only the exact empty string is rejected, so text made only of spaces passes these
            // four checks.
            if(request.Admin.Adminpurpose == "")
            {
                return new FacilityBookingResponse
                {
                    Message = MessageConstant.MESSAGE_PURPOSE,
                    Result = ResultConstant.FAIL
                };
            }
            if(request.Admin.BookingPersonName == "")
            {
                return new FacilityBookingResponse
                {
                    Message = MessageConstant.MESSAGE_PERSONNAME,
                    Result = ResultConstant.FAIL
                };
            }
            if (request.Admin.BookingPersonPhone == "")
            {
                return new FacilityBookingResponse
                {
                    Message = MessageConstant.MESSAGE_PERSONPHONE,
                    Result = ResultConstant.FAIL
                };
            }
            if (request.Admin.BookingPersonEmail == "")
            {
                return new FacilityBookingResponse
                {
                    Message = MessageConstant.MESSAGE_PERSONEMAIL,
                    Result = ResultConstant.FAIL
                };
            }
            // New bookings always start with PaymentStatus and BookingStatus Pending, whatever the
            // request holds. Price and Adminfacilityamount both take the admin amount.
            // TotalHourBooked is copied from the facility's BookingHour, not from the request.
            FacilityBooking facilityBooking = new FacilityBooking
            {
                UserId = request.UserId,
                ResidenceId = request.ResidenceId,
                FacilityId = request.FacilityId,
                SlotId = request.SlotId,
                Price = request.Admin.Adminfacilityamount,
                DateBooking = request.DateBooking.ToDateTime(),
                
                PaymentStatus = (int)PaymentStatusEnum.Pending,
                BookingStatus = (int)BookingStatusEnum.Pending,
                EquipmentfacilityId = request.Admin.EquipmentfacilityId,
                TotalHourBooked = facility.BookingHour,
                Adminfacilityamount = request.Admin.Adminfacilityamount,

                Adminequipmentamount = request.Admin.Adminequipmentamount,
                Adminpayment = (PaymentTypeEnum)request.Admin.Adminpayment,
                Adminpurpose = request.Admin.Adminpurpose,
                BookingPersonName = request.Admin.BookingPersonName,
                BookingPersonPhone = request.Admin.BookingPersonPhone,
                BookingPersonEmail = request.Admin.BookingPersonEmail,
            };
            // The entry tracks the new booking, so its Id can be used for the notification after
            // the save below.
            var facilityBookingEntry = await _db.TbFacilityBooking.AddAsync(facilityBooking);
            var saved = await _db.SaveChangesAsync();

            // The notification is built only when the booking row was saved.
            if(saved > 0)
            {
                // SendNotification is given this same context.
                SendNotification handler = new SendNotification(_db);
                // ToUser is null and ResidenceID is set. UniqueId ties the notification to the
                // booking just saved, and RelatedTo marks it as facility-related. The date in
                // Content uses the short date pattern "d" of the current culture.
                Notification notification = new Notification
                {
                    Title = "New facility booked",
                    NotificationDateTime = DateTime.UtcNow,
                    Content = $"{user.FirstName} has just booked a new facility {facility.Name} on {request.DateBooking.ToDateTime().Date:d} for {facility.BookingHour} hour(s).",
                    IsActive = true,
                    ToUser = null,
                    ResidenceID = request.ResidenceId,
                    RelatedTo = (int)NotificationTypeEnum.Facility,
                    UniqueId = facilityBookingEntry.Entity.Id
                };
                // Awaited before the response, so the call returns only after
                // SendNotificationToAll completes. An exception there reaches the caller even
                // though the booking is already saved.
                await handler.SendNotificationToAll(notification);
                return new FacilityBookingResponse
                {
                    Result = ResultConstant.SUCCESS,
                    Message = MessageConstant.RECORD_SUCCESS
                };
            }
            else
            {
                // Zero rows saved; no notification is sent.
                return new FacilityBookingResponse
                {
                    Result = ResultConstant.FAIL,
                    Message = MessageConstant.RECORD_NOT_SAVED
                };
            }
        }


        /// <summary>
        /// Update Facility Booking
        /// </summary>
        /// <param name="request">FacilityBookingRequest</param>
        /// <param name="context">ServerCallContext</param>
        /// <returns>Task<FacilityBookingResponse></returns>
        [Authorize(Roles = UserRoleConstant.Multiple_superAdmin_Admin_ManagementAdmin_User)]
        public override async Task<FacilityBookingResponse> UpdateFacilityBooking(FacilityBookingRequest request, ServerCallContext context)
        {
            // Ownership filter: for role "User" the booking must also have UserId equal to
            // _authConfig.UserId; for any other role, any booking ID matches. Another user's
            // booking looks the same as a missing one and returns RECORD_NOT_FOUND.
            var ifExists = await _db.TbFacilityBooking.FirstOrDefaultAsync(x => x.Id == request.Id && (_authConfig.UserRole != "User" || x.UserId == _authConfig.UserId));
            if (ifExists == null)
            {
                return new FacilityBookingResponse()
                {
                    Result = ResultConstant.FAIL,
                    Message = MessageConstant.RECORD_NOT_FOUND
                };
            }
            // Same checks as InsertFacilityBooking in a different order: facility, user,
            // residence, slot, equipment facility, then the request fields.
            var facility = await _db.TbFacility.FindAsync(request.FacilityId);
            if (facility == null)
            {
                return new FacilityBookingResponse()
                {
                    Result = ResultConstant.FAIL,
                    Message = MessageConstant.FACILITY_NOT_FOUND
                };
            }

            var user = await _db.TbUser.FindAsync(request.UserId);
            if (user == null)
            {
                return new FacilityBookingResponse()
                {
                    Result = ResultConstant.FAIL,
                    Message = MessageConstant.USER_NOT_FOUND
                };
            }
            var residence = await _db.TbResidence.FindAsync(request.ResidenceId);
            if (residence == null)
            {
                return new FacilityBookingResponse()
                {
                    Result = ResultConstant.FAIL,
                    Message = MessageConstant.RECORD_NOT_FOUND
                };
            }

            var slot = await _db.TbSlot.FindAsync(request.SlotId);
            if (slot == null)
            {
                return new FacilityBookingResponse()
                {
                    Result = ResultConstant.FAIL,
                    Message = MessageConstant.SLOT_NOT_FOUND
                };

            }
            var eq = await _db.TbEquipmentFacility.Where(x => x.Id == request.Admin.EquipmentfacilityId && x.IsActive == true).SingleOrDefaultAsync();
            if (eq == null)
            {
                return new FacilityBookingResponse()
                {
                    Result = ResultConstant.FAIL,
                    Message = MessageConstant.EQ_NOT_FOUND
                };
            }
            if (request.Admin.Adminfacilityamount < 0)
            {
                return new FacilityBookingResponse()
                {
                    Result = ResultConstant.FAIL,
                    Message = MessageConstant.MESSAGE_TOTAL_AMOUNT
                };
            }
            if (request.Admin.Adminpayment != (int)PaymentTypeEnum.Free && request.Admin.Adminpayment != (int)PaymentTypeEnum.Cash && request.Admin.Adminpayment != (int)PaymentTypeEnum.Online)
            {
                return new FacilityBookingResponse()
                {
                    Result = ResultConstant.FAIL,
                    Message = MessageConstant.MESSAGE_TYPE_PAYMENT
                };
            }
            if (request.Admin.Adminpurpose == "")
            {
                return new FacilityBookingResponse()
                {
                    Result = ResultConstant.FAIL,
                    Message = MessageConstant.MESSAGE_PURPOSE
                };
            }
            if (request.Admin.BookingPersonName == "")
            {
                return new FacilityBookingResponse()
                {
                    Result = ResultConstant.FAIL,
                    Message = MessageConstant.MESSAGE_PERSONNAME
                };
            }
            if (request.Admin.BookingPersonPhone == "")
            {
                return new FacilityBookingResponse()
                {
                    Result = ResultConstant.FAIL,
                    Message = MessageConstant.MESSAGE_PERSONPHONE
                };
            }
            if (request.Admin.BookingPersonEmail == "")
            {
                return new FacilityBookingResponse()
                {
                    Result = ResultConstant.FAIL,
                    Message = MessageConstant.MESSAGE_PERSONEMAIL
                };
            }

            // Price is not reassigned, so it keeps its value from creation while
            // Adminfacilityamount takes the new amount. UserId can be moved to request.UserId.
            ifExists.BookingPersonName = request.Admin.BookingPersonName;
            ifExists.BookingPersonPhone = request.Admin.BookingPersonPhone;
            ifExists.BookingPersonEmail = request.Admin.BookingPersonEmail;
            ifExists.UserId = request.UserId;
            ifExists.ResidenceId = request.ResidenceId;
            ifExists.FacilityId = request.FacilityId;
            ifExists.SlotId = request.SlotId;
            // Both statuses are first copied as raw int casts of the proto enums. The chain below
            // then replaces BookingStatus with the matching BookingStatusEnum value for Approved,
            // Declined and Pending. Any other value keeps the raw cast.
            ifExists.PaymentStatus = (int)request.PaymentStatus;
            ifExists.BookingStatus = (int)request.BookingStatus;
            ifExists.EquipmentfacilityId = request.Admin.EquipmentfacilityId;
            ifExists.DateBooking = request.DateBooking.ToDateTime();
            ifExists.Adminequipmentamount = request.Admin.Adminequipmentamount;
            ifExists.Adminfacilityamount = request.Admin.Adminfacilityamount;
            ifExists.Adminpayment = (PaymentTypeEnum)request.Admin.Adminpayment;
            // TotalHourBooked is refreshed from the BookingHour of the facility named in the
            // request, which may be a different one.
            ifExists.TotalHourBooked = facility.BookingHour;
            ifExists.Adminpurpose = request.Admin.Adminpurpose;
            if (request.BookingStatus == BookingStatus.Approved)
            {
                ifExists.BookingStatus = (int)BookingStatusEnum.Approved;
            }
            else if (request.BookingStatus == BookingStatus.Declined)
            {
                ifExists.BookingStatus = (int)BookingStatusEnum.Declined;
                // Declining stamps DateTimeCancelled in local time (DateTime.Now), unlike the UTC
                // times used at creation.
                ifExists.DateTimeCancelled = DateTime.Now;
            }
            else if (request.BookingStatus == BookingStatus.Pending)
            {
                ifExists.BookingStatus = (int)BookingStatusEnum.Pending;
            }

            // Always set, so the save below normally counts one row even when nothing else
            // changed.
            ifExists.DateTimeModified = DateTime.Now;

            var updateSaved = await _db.SaveChangesAsync();

            if (updateSaved > 0)
            {
                return new FacilityBookingResponse()
                {
                    Result = ResultConstant.SUCCESS,
                    Message = MessageConstant.RECORD_UPDATED
                };
            }
            else
            {
                return new FacilityBookingResponse()
                {
                    Result = ResultConstant.FAIL,
                    Message = MessageConstant.RECORD_NOT_SAVED
                };
            }
        }


        /// <summary>
        /// Status Update Facility Booking
        /// </summary>
        /// <param name="request">FacilityBookingRequest</param>
        /// <param name="context">ServerCallContext</param>
        /// <returns>Task<FacilityBookingResponse></returns>
        [Authorize(Roles = UserRoleConstant.Multiple_superAdmin_Admin_ManagementAdmin_User)]
        public override async Task<FacilityBookingResponse> StatusUpdateFacilityBooking(FacilityBookingRequest request, ServerCallContext context)
        {
            // Same ownership filter as UpdateFacilityBooking.
            var ifExists = await _db.TbFacilityBooking.FirstOrDefaultAsync(x => x.Id == request.Id && (_authConfig.UserRole != "User" || x.UserId == _authConfig.UserId));
            if (ifExists == null)
            {
                return new FacilityBookingResponse()
                {
                    Result = ResultConstant.FAIL,
                    Message = MessageConstant.RECORD_NOT_FOUND
                };
            }
            // For role "User" two changes are refused: approving a booking that is not already
            // Approved, and raising PaymentStatus above its stored int value. Example: with stored
            // PaymentStatus 0, a request of 1 returns RECORD_UPDATE_FAILED, while an equal or
            // lower value passes. Declining or setting Pending is allowed.
            if (_authConfig.UserRole == "User" && ((request.BookingStatus == BookingStatus.Approved && ifExists.BookingStatus != (int)BookingStatusEnum.Approved) || (int)request.PaymentStatus > ifExists.PaymentStatus))
            {
                return new FacilityBookingResponse()
                {
                    Result = ResultConstant.FAIL,
                    Message = MessageConstant.RECORD_UPDATE_FAILED
                };
            }
            // Only the two statuses and the timestamps change here; no other request field is
            // read.
            ifExists.PaymentStatus = (int)request.PaymentStatus;
            ifExists.BookingStatus = (int)request.BookingStatus;
            if (request.BookingStatus == BookingStatus.Approved)
            {
                ifExists.BookingStatus = (int)BookingStatusEnum.Approved;
            }
            else if (request.BookingStatus == BookingStatus.Declined)
            {
                ifExists.BookingStatus = (int)BookingStatusEnum.Declined;
                ifExists.DateTimeCancelled = DateTime.Now;
            }
            else if (request.BookingStatus == BookingStatus.Pending)
            {
                ifExists.BookingStatus = (int)BookingStatusEnum.Pending;
            }

            ifExists.DateTimeModified = DateTime.Now;

            var updateSaved = await _db.SaveChangesAsync();

            if (updateSaved > 0)
            {
                return new FacilityBookingResponse()
                {
                    Result = ResultConstant.SUCCESS,
                    Message = MessageConstant.RECORD_UPDATED
                };
            }
            else
            {
                return new FacilityBookingResponse()
                {
                    Result = ResultConstant.FAIL,
                    Message = MessageConstant.RECORD_NOT_SAVED
                };
            }
        }


        /// <summary>
        /// Get Facility Booking By Id
        /// </summary>
        /// <param name="request">FacilityBookingLookupModel</param>
        /// <param name="context">ServerCallContext</param>
        /// <returns>Task<FacilityBookingRequest></returns>
        [Authorize(Roles = UserRoleConstant.Multiple_superAdmin_Admin_ManagementAdmin)]
        public override async Task<FacilityBookingRequest> GetFacilityBookingById(FacilityBookingLookupModel request, ServerCallContext context)
        {
            // A missing booking returns an empty FacilityBookingRequest with Id 0 rather than an
            // error.
            var ifExists = await _db.TbFacilityBooking.FirstOrDefaultAsync(x => x.Id == request.Id);
            if (ifExists == null)
            {
                return new FacilityBookingRequest();
            }

            // Only the core booking fields are filled; the Admin block and contact details are not
            // returned. Timestamp.FromDateTime requires a DateTime of kind Utc, hence
            // ToUniversalTime, which treats a Local or Unspecified value as local time.
            return new FacilityBookingRequest
            {
                Id = ifExists.Id,
                UserId = ifExists.UserId,
                ResidenceId = ifExists.ResidenceId,
                FacilityId = ifExists.FacilityId,
                SlotId = ifExists.SlotId,
                Price = ifExists.Price,
                DateBooking = Timestamp.FromDateTime(ifExists.DateBooking.ToUniversalTime()),
                PaymentStatus = (PaymentStatus)ifExists.PaymentStatus,
                BookingStatus = (BookingStatus)ifExists.BookingStatus
            };
        }

        /// <summary>
        /// Get All Facility Bookings
        /// </summary>
        /// <param name="request">ResidenceFacilityBookingLookupModel</param>
        /// <param name="context">ServerCallContext</param>
        /// <returns>Task<FacilityBookingsList></returns>
        [Authorize(Roles = UserRoleConstant.Multiple_superAdmin_Admin_ManagementAdmin)]
        public override async Task<FacilityBookingsList> GetAllFacilityBookings(ResidenceFacilityBookingLookupModel request, ServerCallContext context)
        {
            // When ValidationUtility.IsObjectExists rejects the residence, the list stays empty
            // with TotalCount 0.
            var residence = await _db.TbResidence.SingleOrDefaultAsync(x => x.ID == request.ResidenceId);
            FacilityBookingsList facilityBookingsList = new FacilityBookingsList();

            if (ValidationUtility.IsObjectExists(residence))
            {
                // All bookings of the residence are loaded and projected, then paged in memory
                // with no ordering.
                var allFacilityBookings = await _db.TbFacilityBooking.Where(x => x.ResidenceId == request.ResidenceId).ToListAsync();
                var getFacilityBookings = allFacilityBookings.Select(x => new FacilityBookingRequest
                {
                    Id = x.Id,
                    UserId = x.UserId,
                    ResidenceId = x.ResidenceId,
                    FacilityId = x.FacilityId,
                    BookingStatus = (BookingStatus)x.BookingStatus,
                    PaymentStatus = (PaymentStatus)x.PaymentStatus,
                    SlotId = x.SlotId,
                    Price = x.Price,
                    DateBooking = Timestamp.FromDateTime(x.DateBooking.ToUniversalTime())
                }).ToList();
                // The page index is 1-based. Example: with 45 bookings, PageSize 20 and page 3,
                // this gives Skip 40 and Take 20, which returns 5 bookings.
                var result = getFacilityBookings.Skip((request.CurrentPageIndex - 1) * request.PageSize).Take(request.PageSize).ToList();
                // TotalCount is a page count: (45 + 20 − 1) / 20 = 3. PageSize is the divisor, so
                // it must be nonzero.
                facilityBookingsList.TotalCount = (getFacilityBookings.Count() + request.PageSize - 1) / request.PageSize;
                facilityBookingsList.FacilityBookingsList_.Add(result);
            }

            return facilityBookingsList;
        }

        /// <summary>
        /// Get All Fillter Facility Booking
        /// </summary>
        /// <param name="request">FacilityBookingRequest</param>
        /// <param name="context">ServerCallContext</param>
        /// <returns>Task<FacilityBookingsList></returns>
        [Authorize(Roles = UserRoleConstant.Multiple_superAdmin_Admin_ManagementAdmin)]
        public override async Task<FacilityBookingsList> GetAllFillterFacilityBookings(FacilityBookingRequest request, ServerCallContext context)
        {
            // Finds one facility's bookings on one day, kept only when the facility has an active
            // schedule whose working hours for that weekday fit within the requested hour range.
            // The result is not paged and TotalCount stays 0.
            var residence = await _db.TbResidence.SingleOrDefaultAsync(x => x.ID == request.ResidenceId);
            FacilityBookingsList facilityBookingsList = new FacilityBookingsList();

            // The weekday is taken from the UTC DateTime that Timestamp.ToDateTime returns.
            DayOfWeek dayOfWeek = request.DateBooking.ToDateTime().DayOfWeek;
            // Bookinghour is read as "start-end". Example: "09:00-11:00" gives startTime "09:00"
            // and endTime "11:00". With no dash, both take the same value. This parsing runs
            // before the residence check.
            string[] bookingHours = request.Admin.Bookinghour.Split('-');

            var startTime = bookingHours[0].Trim();
            var endTime = bookingHours.Length > 1 ? bookingHours[1].Trim() : startTime;
            // The day window runs from 00:00 to one tick before the next midnight, so every
            // booking dated that day falls inside it.
            DateTime bookingDateStart = request.DateBooking.ToDateTime().Date;
            DateTime bookingDateEnd = request.DateBooking.ToDateTime().Date.AddDays(1).AddTicks(-1);

            if (ValidationUtility.IsObjectExists(residence))
            {

                // Only active bookings that are Pending or Approved count; Declined and any other
                // status are left out.
                var allFacilityBookings = await _db.TbFacilityBooking.Where(x => x.ResidenceId == request.ResidenceId && x.FacilityId == request.FacilityId
                && x.IsActive == true
                && (x.BookingStatus == (int)BookingStatusEnum.Pending || x.BookingStatus == (int)BookingStatusEnum.Approved)
                && x.DateBooking >= bookingDateStart && x.DateBooking <= bookingDateEnd).ToListAsync();

                var filterData = new List<FacilityBookingRequest>();

                foreach (var facilityBooking in allFacilityBookings)
                {
                    // The schedule must be active and have an active working-hours entry on that
                    // weekday with StartTime >= startTime and EndTime <= endTime. The times are
                    // compared as strings, so they order correctly only when both sides share one
                    // zero-padded format; "09:00" and "9:00" do not compare as equal.
                    var facilitySchedules = await _db.TbFacilitySchedule.Where(x => x.FacilityId == facilityBooking.FacilityId
                    && x.IsActive == true
                    && x.WorkingHours.Any(x => x.IsActive == true
                    && x.DayOfWeek == dayOfWeek
                    && string.Compare(x.StartTime, startTime) >= 0
                    && string.Compare(x.EndTime, endTime) <= 0)).ToListAsync();
                    // The query depends only on the facility, weekday and hours, and these are the
                    // same for every booking in the loop because all share request.FacilityId. So
                    // either every booking found above is returned or none is.
                    if (facilitySchedules.Any())
                    {
                        filterData.Add(new FacilityBookingRequest
                        {
                            Id = facilityBooking.Id,
                            UserId = facilityBooking.UserId,
                            ResidenceId = facilityBooking.ResidenceId,
                            FacilityId = facilityBooking.FacilityId,
                            BookingStatus = (BookingStatus)facilityBooking.BookingStatus,
                            PaymentStatus = (PaymentStatus)facilityBooking.PaymentStatus,
                            SlotId = facilityBooking.SlotId,
                            Price = facilityBooking.Price,
                            DateBooking = Timestamp.FromDateTime(facilityBooking.DateBooking.ToUniversalTime())
                        });
                    }
                };

                facilityBookingsList.FacilityBookingsList_.AddRange(filterData);
            }

            return facilityBookingsList;
        }

        /// <summary>
        /// Get User Facility Booking By Id
        /// </summary>
        /// <param name="request">UserFacilityBookingLookupModel</param>
        /// <param name="context">ServerCallContext</param>
        /// <returns>Task<FacilityBookingsList></returns>
        [Authorize(Roles = UserRoleConstant.Multiple_superAdmin_Admin_ManagementAdmin_User)]
        public override async Task<FacilityBookingsList> GetUserFacilityBookingById(UserFacilityBookingLookupModel request, ServerCallContext context)
        {
            // The list stays empty when ValidationUtility.IsObjectExists rejects the user, or when
            // a caller with role "User" asks for another user's ID.
            var user = await _db.TbUser.SingleOrDefaultAsync(x => x.ID == request.UserId);
            FacilityBookingsList facilityBookingsList = new FacilityBookingsList();

            if (ValidationUtility.IsObjectExists(user) && (_authConfig.UserRole != "User" || user.ID == _authConfig.UserId))
            {
                // Returns the user's bookings across all residences, paged in memory in the same
                // way as GetAllFacilityBookings.
                var allFacilityBookings = await _db.TbFacilityBooking.Where(x => x.UserId == request.UserId).ToListAsync();
                var getFacilityBookings = allFacilityBookings.Select(x => new FacilityBookingRequest
                {
                    Id = x.Id,
                    UserId = x.UserId,
                    ResidenceId = x.ResidenceId,
                    FacilityId = x.FacilityId,
                    BookingStatus = (BookingStatus)x.BookingStatus,
                    PaymentStatus = (PaymentStatus)x.PaymentStatus,
                    SlotId = x.SlotId,
                    Price = x.Price,
                    DateBooking = Timestamp.FromDateTime(x.DateBooking.ToUniversalTime())
                }).ToList();
                var result = getFacilityBookings.Skip((request.CurrentPageIndex - 1) * request.PageSize).Take(request.PageSize).ToList();
                facilityBookingsList.TotalCount = (getFacilityBookings.Count() + request.PageSize - 1) / request.PageSize;
                facilityBookingsList.FacilityBookingsList_.Add(result);
            }

            return facilityBookingsList;
        }


        /// <summary>
        /// Delete Facility Booking
        /// </summary>
        /// <param name="request">FacilityBookingLookupModel</param>
        /// <param name="context">ServerCallContext</param>
        /// <returns>Task<FacilityBookingResponse></returns>
        [Authorize(Roles = UserRoleConstant.Multiple_superAdmin_Admin_ManagementAdmin)]
        public override async Task<FacilityBookingResponse> DeleteFacilityBooking(FacilityBookingLookupModel request, ServerCallContext context)
        {
            // A missing booking returns RECORD_NOT_FOUND.
            var ifExists = await _db.TbFacilityBooking.FirstOrDefaultAsync(x => x.Id == request.Id);
            if (ifExists == null)
            {
                return new FacilityBookingResponse()
                {
                    Result = ResultConstant.FAIL,
                    Message = MessageConstant.RECORD_NOT_FOUND
                };
            }

            // Staged only; it is committed together with the path row removal by the one save
            // below.
            _db.TbFacilityBooking.Remove(ifExists);

           
            // The related row is matched by the tag "Facilitybooking" and the booking ID. Only the
            // first match is removed.
            var ifAccidentDelete = await _db.TbAccidentLocalPath.Where(x => x.TableFor == "Facilitybooking" && x.UniqueId == request.Id).FirstOrDefaultAsync();
            if (ifAccidentDelete != null)
            {
                _db.TbAccidentLocalPath.Remove(ifAccidentDelete);
            }
            // Counts the booking plus the path row, if there is one; zero means nothing was
            // deleted.
            var saved = await _db.SaveChangesAsync();

            if (saved > 0)
            {
                return new FacilityBookingResponse()
                {
                    Result = ResultConstant.SUCCESS,
                    Message = MessageConstant.RECORD_DELETED
                };
            }
            else
            {
                return new FacilityBookingResponse()
                {
                    Result = ResultConstant.FAIL,
                    Message = MessageConstant.RECORD_NOT_DELETED
                };
            }
        }
    }
}
