using System.ComponentModel.DataAnnotations;

namespace RMS.Utility.Models;

public class Technician {
    [Key]
    public int TechnicianID { get; set; }
    // The technician's account (User.Id).
    public int AccountId { get; set; }
    public string ManagedBy { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Firstname { get; set; } = string.Empty;
    public string Middlename { get; set; } = string.Empty;
    public string Lastname { get; set; } = string.Empty;
    public string EmployeeID { get; set; } = string.Empty;
    public string Gender { get; set; } = string.Empty;
    public DateTime DateHired { get; set; }
    public string Email { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public DateTime BirthDate { get; set; }
    public string Address { get; set; } = string.Empty;
    public string Postal { get; set; } = string.Empty;
    public DateTime Created { get; set; }
    public DateTime LastModified { get; set; }
    public byte[] Image { get; set; } = [];
}

public class TechnicianDocs {
    public int Id { get; set; }
    public int AccountId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    public byte[] Image { get; set; } = [];
    public DateTime Created { get; set; }
}
