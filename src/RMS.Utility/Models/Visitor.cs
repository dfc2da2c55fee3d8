using System.ComponentModel.DataAnnotations.Schema;

namespace RMS.Utility.Models;

// A visitor registered for a unit (Type 1 or 4) or by an admin (Type 0 or 3, CreatedAdmin); Status 1 active, 0 deleted.
public class Visitor {
    public int Id { get; set; }
    public int ResidenceId { get; set; }
    public int UserId { get; set; }
    public int UnitId { get; set; }
    public int CreatedAdmin { get; set; }
    public int Type { get; set; }
    public int Status { get; set; } = 1;
    public string Name { get; set; } = string.Empty;
    public string PartyName { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string VisitCode { get; set; } = string.Empty;
    public string InviteType { get; set; } = string.Empty;
    public string VisitorType { get; set; } = string.Empty;
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public string? CheckInTime { get; set; }
    // Null until the visitor has checked out.
    public string? CheckOutTime { get; set; }
    public int OverNightParking { get; set; }
    public int ParkingSlotType { get; set; }
    public int ParkingNo { get; set; }
    public int ParkingId { get; set; }
}

// A parking number of a residence; one given to a visitor for the night comes out of a unit's or a building's pool (BuildingNo).
public class Parking {
    public int Id { get; set; }
    public int ParkingNo { get; set; }
    [NotMapped]
    public int ParkingNumber => ParkingNo;
    public bool IsFree { get; set; }
    public int UnitId { get; set; }
    public int VisitorId { get; set; }
    public int UserId { get; set; }
    public int ResId { get; set; }
    [NotMapped]
    public int ResidenceId { get => ResId; set => ResId = value; }
    public int BuildingNo { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int Status { get; set; }
    public int Category { get; set; }
}

// A building with its pool of free parking numbers.
public class Building {
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<int> Parking { get; set; } = [];
    public DateTime? InsertedDate { get; set; }
}
