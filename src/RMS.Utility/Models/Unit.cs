using RMS.Utility.Models.Enums;

namespace RMS.Utility.Models;

public class Unit {
    public int Id { get; set; }
    // Announcements name the unit's number UnitId.
    public int UnitId => Id;
    public int ResId { get; set; }
    public int BuildingId { get; set; }
    public string OwnerEmail { get; set; } = string.Empty;
    public bool? ResidingUnit { get; set; }
    public bool ActiveStatus { get; set; } = true;
    public ActivationStatus ActivationState { get; set; }
    // The unit's pool of free parking numbers.
    public List<int> Parkings { get; set; } = [];
    public DateTime? InsertedDate { get; set; }
}

// A parking number assigned to a unit.
public class UnitParking {
    public int Id { get; set; }
    public int UnitId { get; set; }
    public Unit Unit { get; set; } = null!;
    public int ParkingId { get; set; }
    public Parking Parking { get; set; } = null!;
}
