namespace RMS.Utility.Models;

// A facility that residents book by the hour.
public class BookingFacility {
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int BookingHour { get; set; }
}

// Equipment lent with a booked facility.
public class EquipmentFacility {
    public int Id { get; set; }
    public bool IsActive { get; set; } = true;
}

// A bookable time slot.
public class Slot {
    public int Id { get; set; }
}

// When a facility is open: its working hours per weekday ("HH:mm" text).
public class FacilitySchedule {
    public int Id { get; set; }
    public int FacilityId { get; set; }
    public bool IsActive { get; set; } = true;
    public List<WorkingHour> WorkingHours { get; set; } = [];
}

public class WorkingHour {
    public int Id { get; set; }
    public bool IsActive { get; set; } = true;
    public DayOfWeek DayOfWeek { get; set; }
    public string StartTime { get; set; } = string.Empty;
    public string EndTime { get; set; } = string.Empty;
}

// A stored file of a record of another table (TableFor) with that record's id.
public class AccidentLocalPath {
    public int Id { get; set; }
    public string TableFor { get; set; } = string.Empty;
    public int UniqueId { get; set; }
}
