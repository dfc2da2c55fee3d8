namespace RMS.Utility.Models;

public class Complaint {
    public int Id { get; set; }
    public string DBIdentifier { get; set; } = string.Empty;
    public DateTime SubmittedDate { get; set; }
    public bool ResoveCountNotOver60 { get; set; }
    public bool ResoveCountOver60 { get; set; }
    public Residence? Residence { get; set; }
}
