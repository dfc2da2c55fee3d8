/*
 * Integration tests for the facility-booking gRPC calls, each building its own residence,
 * resident, facility, equipment and slot through Residence, so that lookups by user or residence
 * see only that test's bookings. Residence writes these rows straight into the database, signs the
 * resident in through the app authentication call and registers a device token. It returns a valid
 * booking request together with the resident's and a management admin's call metadata. Book sends
 * that request as the resident and returns the user's newest booking id. The tests then alter a
 * clone of the request, or the database, to drive each success and failure answer, including the
 * push message picked up from the fixture.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Protos;
using RMS.Utility.Models;
using static RMS.Utility.AppConstant;
using RMS.Utility.Models.Enums;

namespace RMS.GrpcService.Tests;

[Collection(nameof(ServiceCollection))]
public class FacilityBookingServiceTests(ServiceFixture fixture) {
    private readonly RpcFacilityBooking.RpcFacilityBookingClient _client = new(fixture.Channel);
    // A Monday, as the booking clients send it: the date at midnight.
    private static readonly Timestamp Monday = new DateTime(2027, 1, 4, 0, 0, 0, DateTimeKind.Utc).ToTimestamp();

    /// <summary>
    /// Request is a complete, valid booking; Resident and Admin are the metadata for calls made as
    /// the resident and as the management admin.
    /// </summary>
    private record Setup(FacilityBookingRequest Request, Metadata Resident, Metadata Admin);

    // A residence with a resident (and his device), a facility open on Mondays 09:00-10:00, its equipment and a slot.
    private async Task<Setup> Residence(string name) {
        var resident = await fixture.AddUser($"{name}@booking.rms.test", RoleTypes.User, setup: u => u.FirstName = "Omar");
        var request = await fixture.Db(async db => {
            var residence = new Residence { ResidenceId = Guid.NewGuid(), Name = name };
            // BookingHour 2 is the value the stored booking's TotalHourBooked is later expected to
            // carry, although the requested span 09:00-10:00 is one hour.
            var facility = new BookingFacility { Name = $"Hall {name}", BookingHour = 2 };
            var equipment = new EquipmentFacility();
            var slot = new Slot();
            db.AddRange(residence, facility, equipment, slot);
            // The first save assigns the ids that the link rows and the returned request refer to.
            await db.SaveChangesAsync();
            db.UserResidences.Add(new ResidenceUser { ResId = residence.Id, UserId = resident.Id });
            // The only working hours are Monday 09:00-10:00, which the hour filter test relies on.
            db.TbFacilitySchedule.Add(new FacilitySchedule { FacilityId = facility.Id, WorkingHours = [new WorkingHour { DayOfWeek = DayOfWeek.Monday, StartTime = "09:00", EndTime = "10:00" }] });
            await db.SaveChangesAsync();
            return new FacilityBookingRequest {
                UserId = resident.Id, ResidenceId = residence.Id, FacilityId = facility.Id, SlotId = slot.Id, DateBooking = Monday,
                Admin = new FacilityBookingAdmin {
                    EquipmentfacilityId = equipment.Id, Adminfacilityamount = 50, Adminequipmentamount = 10, Adminpayment = (int)PaymentTypeEnum.Cash,
                    Adminpurpose = "Party", BookingPersonName = "Omar", BookingPersonPhone = "0100", BookingPersonEmail = "omar@rms.test", Bookinghour = "09:00-10:00",
                },
            };
        });
        var authentication = new RpcAuthentication.RpcAuthenticationClient(fixture.Channel);
        // The resident signs in through the app call to get his own JWT, and the device token
        // includes the name so each test can pick its own push message out of the fixture.
        var signIn = await authentication.AppUserAuthenticateAsync(new AuthenticationRequest { Email = resident.Email, Password = "secret", CurrentDate = "2026-12-24T10:00:00" });
        await authentication.AppDeviceTokenUpdateAsync(new DeviceTokenRequest { Email = resident.Email, DeviceToken = $"booking-device-{name}" }, ServiceFixture.Bearer(signIn.AccessJwt));
        return new Setup(request, ServiceFixture.Bearer(signIn.AccessJwt), await fixture.SignIn($"admin-{name}@booking.rms.test", RoleTypes.ManagementAdmin));
    }

    private async Task<int> Book(Setup setup) {
        Assert.Equal(ResultConstant.SUCCESS, (await _client.InsertFacilityBookingAsync(setup.Request, setup.Resident)).Result);
        // The user is new for each setup, so the highest Id among that user's bookings is the one
        // just inserted.
        return await fixture.Db(db => db.TbFacilityBooking.Where(x => x.UserId == setup.Request.UserId).OrderBy(x => x.Id).Select(x => x.Id).LastAsync());
    }

    /// <summary>
    /// Filters as the admin using the setup's own request, so changing its DateBooking or
    /// Bookinghour changes what the filter asks for.
    /// </summary>
    private Task<FacilityBookingsList> Filter(Setup setup) => _client.GetAllFillterFacilityBookingsAsync(setup.Request, setup.Admin).ResponseAsync;

    [Fact]
    public async Task InsertFacilityBooking_StoresPendingBookingAndNotifiesTheResidence() {
        var setup = await Residence("insert");

        var id = await Book(setup);

        var booking = await fixture.Db(db => db.TbFacilityBooking.SingleAsync(x => x.Id == id));
        Assert.Equal((50d, 2, (int)BookingStatusEnum.Pending), (booking.Price, booking.TotalHourBooked, booking.BookingStatus));
        Assert.True(await fixture.Db(db => db.Notifications.AnyAsync(x => x.UniqueId == id && x.ResidenceID == setup.Request.ResidenceId)));
        // Waits for the push sent to this test's device token.
        var message = await fixture.Push.WaitFor(m => m.Contains("booking-device-insert"));
        Assert.Contains("Omar has just booked a new facility Hall insert", message);
    }

    [Theory]
    [InlineData("user", MessageConstant.USER_NOT_FOUND)]
    [InlineData("residence", MessageConstant.RECORD_NOT_FOUND)]
    [InlineData("facility", MessageConstant.FACILITY_NOT_FOUND)]
    [InlineData("equipment", MessageConstant.EQ_NOT_FOUND)]
    [InlineData("slot", MessageConstant.SLOT_NOT_FOUND)]
    [InlineData("amount", MessageConstant.MESSAGE_TOTAL_AMOUNT)]
    [InlineData("payment", MessageConstant.MESSAGE_TYPE_PAYMENT)]
    [InlineData("purpose", MessageConstant.MESSAGE_PURPOSE)]
    [InlineData("name", MessageConstant.MESSAGE_PERSONNAME)]
    [InlineData("phone", MessageConstant.MESSAGE_PERSONPHONE)]
    [InlineData("email", MessageConstant.MESSAGE_PERSONEMAIL)]
    public async Task InsertAndUpdateFacilityBooking_RefuseEachInvalidPart(string part, string message) {
        // A separate setup per case keeps the deactivated equipment of one case from failing the
        // others.
        var setup = await Residence($"refuse-{part}");
        var id = await Book(setup);
        // The clone leaves setup.Request untouched, and setting Id to the real booking lets the
        // same request exercise the update path too.
        var request = setup.Request.Clone();
        request.Id = id;
        switch (part) {
            case "user": request.UserId = -1; break;
            case "residence": request.ResidenceId = -1; break;
            case "facility": request.FacilityId = -1; break;
            // Equipment is made invalid by switching its row to inactive, not by changing the id
            // in the request.
            case "equipment": await fixture.Db(db => db.TbEquipmentFacility.Where(x => x.Id == request.Admin.EquipmentfacilityId).ExecuteUpdateAsync(s => s.SetProperty(x => x.IsActive, false))); break;
            case "slot": request.SlotId = -1; break;
            case "amount": request.Admin.Adminfacilityamount = -1; break;
            // 7 is expected to be refused as a payment type.
            case "payment": request.Admin.Adminpayment = 7; break;
            case "purpose": request.Admin.Adminpurpose = ""; break;
            case "name": request.Admin.BookingPersonName = ""; break;
            case "phone": request.Admin.BookingPersonPhone = ""; break;
            case "email": request.Admin.BookingPersonEmail = ""; break;
        }

        // Insert and update are expected to reject the same broken part with the same message.
        var insert = await _client.InsertFacilityBookingAsync(request, setup.Resident);
        Assert.Equal((message, ResultConstant.FAIL), (insert.Message, insert.Result));
        var update = await _client.UpdateFacilityBookingAsync(request, setup.Resident);
        Assert.Equal((message, ResultConstant.FAIL), (update.Message, update.Result));
    }

    [Fact]
    public async Task UpdateFacilityBooking_ChangesBookingOrAnswersNotFound() {
        var setup = await Residence("update");
        var request = setup.Request.Clone();
        request.Id = await Book(setup);
        request.Admin.Adminpurpose = "Wedding";
        // Declining is also expected to stamp DateTimeCancelled.
        request.BookingStatus = BookingStatus.Declined;

        Assert.Equal(MessageConstant.RECORD_UPDATED, (await _client.UpdateFacilityBookingAsync(request, setup.Resident)).Message);
        var booking = await fixture.Db(db => db.TbFacilityBooking.SingleAsync(x => x.Id == request.Id));
        Assert.Equal(("Wedding", (int)BookingStatusEnum.Declined), (booking.Adminpurpose, booking.BookingStatus));
        Assert.NotNull(booking.DateTimeCancelled);
        request.Id = -1;
        Assert.Equal(MessageConstant.RECORD_NOT_FOUND, (await _client.UpdateFacilityBookingAsync(request, setup.Resident)).Message);
    }

    [Fact]
    public async Task StatusUpdateFacilityBooking_IsSeenByTheFilteredList() {
        var setup = await Residence("status");
        var id = await Book(setup);
        var status = new FacilityBookingRequest { Id = id, BookingStatus = BookingStatus.Approved, PaymentStatus = PaymentStatus.Paid };

        // As the resident the status change fails; as the admin it succeeds.
        Assert.Equal(ResultConstant.FAIL, (await _client.StatusUpdateFacilityBookingAsync(status, setup.Resident)).Result);
        Assert.Equal(ResultConstant.SUCCESS, (await _client.StatusUpdateFacilityBookingAsync(status, setup.Admin)).Result);
        var item = Assert.Single((await Filter(setup)).FacilityBookingsList_);
        Assert.Equal((id, BookingStatus.Approved, PaymentStatus.Paid), (item.Id, item.BookingStatus, item.PaymentStatus));

        status.BookingStatus = BookingStatus.Declined;
        await _client.StatusUpdateFacilityBookingAsync(status, setup.Resident);
        // After the Declined call the filtered list is expected to be empty.
        Assert.Empty((await Filter(setup)).FacilityBookingsList_);
        status.Id = -1;
        // Id -1 matches no booking.
        Assert.Equal(MessageConstant.RECORD_NOT_FOUND, (await _client.StatusUpdateFacilityBookingAsync(status, setup.Resident)).Message);
    }

    [Fact]
    public async Task GetAllFillterFacilityBookings_FindsTheDaysBookingsAndLeavesOutHoursOutsideTheSchedule() {
        var setup = await Residence("hours");
        // The booking is stored at 10:00 on the Monday, while the filter below asks with Monday
        // midnight and still finds it, so the filter is expected to match on the day.
        setup.Request.DateBooking = new DateTime(2027, 1, 4, 10, 0, 0, DateTimeKind.Utc).ToTimestamp();
        await Book(setup);
        setup.Request.DateBooking = Monday;
        Assert.Single((await Filter(setup)).FacilityBookingsList_);
        // 08:00-09:00 lies before the schedule's 09:00-10:00 window, so the same day's booking is
        // expected to drop out.
        setup.Request.Admin.Bookinghour = "08:00-09:00";

        Assert.Empty((await Filter(setup)).FacilityBookingsList_);
    }

    [Fact]
    public async Task GetFacilityBookingById_ReadsBookingOrAnswersEmpty() {
        var setup = await Residence("get");
        var id = await Book(setup);

        var booking = await _client.GetFacilityBookingByIdAsync(new FacilityBookingLookupModel { Id = id }, setup.Admin);

        // DateBooking comes back as the same Monday midnight that was sent.
        Assert.Equal((setup.Request.SlotId, 50d, Monday), (booking.SlotId, booking.Price, booking.DateBooking));
        Assert.Equal(0, (await _client.GetFacilityBookingByIdAsync(new FacilityBookingLookupModel { Id = -1 }, setup.Admin)).Id);
    }

    [Fact]
    public async Task GetAllFacilityBookings_PagesTheResidencesBookings() {
        var setup = await Residence("page");
        await Book(setup);
        var second = await Book(setup);

        // Two bookings at one per page: page 2 is expected to hold exactly the second one, and
        // TotalCount to be 2.
        var page = await _client.GetAllFacilityBookingsAsync(new ResidenceFacilityBookingLookupModel { ResidenceId = setup.Request.ResidenceId, CurrentPageIndex = 2, PageSize = 1 }, setup.Admin);

        Assert.Equal((2, second), (page.TotalCount, Assert.Single(page.FacilityBookingsList_).Id));
        // An unknown residence gives an empty list.
        Assert.Empty((await _client.GetAllFacilityBookingsAsync(new ResidenceFacilityBookingLookupModel { ResidenceId = -1, CurrentPageIndex = 1, PageSize = 1 }, setup.Admin)).FacilityBookingsList_);
    }

    [Fact]
    public async Task GetUserFacilityBookingById_ListsTheUsersBookings() {
        var setup = await Residence("user");
        var id = await Book(setup);

        var list = await _client.GetUserFacilityBookingByIdAsync(new UserFacilityBookingLookupModel { UserId = setup.Request.UserId, CurrentPageIndex = 1, PageSize = 10 }, setup.Resident);

        Assert.Equal(id, Assert.Single(list.FacilityBookingsList_).Id);
    }

    [Fact]
    public async Task DeleteFacilityBooking_RemovesBookingWithItsLocalPathOrAnswersNotFound() {
        var setup = await Residence("delete");
        var id = await Book(setup);
        await fixture.Db(db => {
            // The local-path row for bookings uses the table tag "Facilitybooking" and the booking
            // id.
            db.TbAccidentLocalPath.Add(new AccidentLocalPath { TableFor = "Facilitybooking", UniqueId = id });
            return db.SaveChangesAsync();
        });

        var response = await _client.DeleteFacilityBookingAsync(new FacilityBookingLookupModel { Id = id }, setup.Admin);

        Assert.Equal((ResultConstant.SUCCESS, MessageConstant.RECORD_DELETED), (response.Result, response.Message));
        Assert.False(await fixture.Db(db => db.TbAccidentLocalPath.AnyAsync(x => x.UniqueId == id)));
        // A second delete of the same id answers RECORD_NOT_FOUND.
        Assert.Equal(MessageConstant.RECORD_NOT_FOUND, (await _client.DeleteFacilityBookingAsync(new FacilityBookingLookupModel { Id = id }, setup.Admin)).Message);
    }
}
