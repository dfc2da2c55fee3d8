using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;

namespace RMS.Utility.Models;

public class Residence {
    [Key]
    public Guid ResidenceId { get; set; }
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }
    // Announcements and units name the residence's number ResId.
    [NotMapped]
    public int ResId => Id;
    public string Name { get; set; } = string.Empty;
    public string ResDomain { get; set; } = string.Empty;
    public string AppUrl { get; set; } = string.Empty;
    public bool ActiveStatus { get; set; } = true;
    public string UnitNumber { get; set; } = string.Empty;
    public string DBIdentifier { get; set; } = string.Empty;
    // The residence's account, under which its users and complaints are filed.
    public string UserName { get; set; } = string.Empty;
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

    public static Task<Residence?> GetById(int id, AppDbContext db) => db.Residences.FirstOrDefaultAsync(x => x.Id == id);

    // Refuses the write while the operator has not paid (billing stand-in: stubs/ADSetting.cs).
    public void ThrowIfOutOfMoney(string message) {
        if (ADSetting.ROStatus)
            throw new RpcException(new Status(StatusCode.PermissionDenied, message));
    }
}
