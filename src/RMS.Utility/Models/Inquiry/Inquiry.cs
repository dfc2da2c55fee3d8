namespace RMS.Utility.Models.Inquiry;

public class Inquiry {
    public Guid InquiryId { get; set; }
    public Guid ResidenceId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int ClientId { get; set; }
    public string Email { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public DateTime DateCreated { get; set; }
    public bool Read { get; set; }
    public string Message { get; set; } = string.Empty;
}
