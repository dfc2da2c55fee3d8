using System.Security.Claims;
using RMS.Utility.Models;

namespace RMS.GrpcService.Services;

public partial class VisitorService {
    // The caller, from the request's token.
    private ClaimsPrincipal User => new HttpContextAccessor().HttpContext!.User;
    private int UserId => _authConfig.UserId;

    // Saves a new visitor: the caller creates it, for himself when he is a User, else for request.UserId.
    private async Task<Visitor> InsertVisitorInfo(VisitorRequest request, Residence residence, DateTime fromDate, DateTime toDate) {
        var visitor = new Visitor {
            ResidenceId = residence.Id,
            UserId = User.IsInRole("User") ? UserId : request.UserId,
            CreatedAdmin = UserId,
            FromDate = fromDate,
            ToDate = toDate,
        };
        Fill(visitor, request);
        _db.Visitors.Add(visitor);
        await _db.SaveChangesAsync();
        return visitor;
    }

    // No parking number is left to give: the visitor just saved is taken back and the insert fails.
    private async Task<VisitorResponse> NoParkingNumber(Visitor visitor) {
        _db.Visitors.Remove(visitor);
        await _db.SaveChangesAsync();
        return new VisitorResponse { IsSuccess = false, Message = "Visitor Couldn't Insert." };
    }

    private async Task<Visitor> UpdateVisitorInfo(VisitorRequest request, Visitor visitor) {
        Fill(visitor, request);
        visitor.FromDate = Convert.ToDateTime($"{request.CheckInDate}T{request.CheckInTime}");
        if (visitor.CheckOutTime != null)
            visitor.ToDate = Convert.ToDateTime($"{request.CheckOutDate}T{request.CheckOutTime}");
        await _db.SaveChangesAsync();
        return visitor;
    }

    private static void Fill(Visitor visitor, VisitorRequest request) {
        visitor.UnitId = request.UnitId;
        visitor.Type = request.Type;
        visitor.Name = request.Name;
        visitor.PartyName = request.PartyName;
        visitor.Message = request.Message;
        visitor.VisitCode = request.VisitCode;
        visitor.InviteType = request.InviteType;
        visitor.VisitorType = request.VisitorType;
        visitor.CheckInTime = request.CheckInTime;
        visitor.CheckOutTime = string.IsNullOrEmpty(request.CheckOutTime) ? null : request.CheckOutTime;
        visitor.OverNightParking = request.OverNightParking;
        visitor.ParkingSlotType = request.ParkingSlotType;
        visitor.ParkingNo = request.ParkingNo;
    }

    private static Task<VisitorRequest> GetVisitorRequest(Visitor visitor) => Task.FromResult(new VisitorRequest {
        Id = visitor.Id,
        ResidenceId = visitor.ResidenceId,
        UserId = visitor.UserId,
        UnitId = visitor.UnitId,
        CreatedAdmin = visitor.CreatedAdmin,
        Type = visitor.Type,
        Status = visitor.Status,
        Name = visitor.Name,
        PartyName = visitor.PartyName,
        Message = visitor.Message,
        VisitCode = visitor.VisitCode,
        InviteType = visitor.InviteType,
        VisitorType = visitor.VisitorType,
        CheckInDate = visitor.FromDate.ToString("yyyy-MM-dd"),
        CheckInTime = visitor.CheckInTime ?? string.Empty,
        CheckOutDate = visitor.CheckOutTime == null ? string.Empty : visitor.ToDate.ToString("yyyy-MM-dd"),
        CheckOutTime = visitor.CheckOutTime ?? string.Empty,
        OverNightParking = visitor.OverNightParking,
        ParkingSlotType = visitor.ParkingSlotType,
        ParkingNo = visitor.ParkingNo,
        ParkingId = visitor.ParkingId,
    });
}
