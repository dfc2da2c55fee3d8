using static RMS.Utility.AppConstant;

namespace RMS.Utility.Models;

public class FacilityBooking {
    public int Id { get; set; }
    public int UserId { get; set; }
    public int ResidenceId { get; set; }
    public int FacilityId { get; set; }
    public int SlotId { get; set; }
    public double Price { get; set; }
    public DateTime DateBooking { get; set; }
    public int PaymentStatus { get; set; }
    public int BookingStatus { get; set; }
    public int EquipmentfacilityId { get; set; }
    public int TotalHourBooked { get; set; }
    public double Adminfacilityamount { get; set; }
    public double Adminequipmentamount { get; set; }
    public PaymentTypeEnum Adminpayment { get; set; }
    public string Adminpurpose { get; set; } = string.Empty;
    public string BookingPersonName { get; set; } = string.Empty;
    public string BookingPersonPhone { get; set; } = string.Empty;
    public string BookingPersonEmail { get; set; } = string.Empty;
    public DateTime? DateTimeCancelled { get; set; }
    public DateTime? DateTimeModified { get; set; }
    public bool IsActive { get; set; } = true;
}
