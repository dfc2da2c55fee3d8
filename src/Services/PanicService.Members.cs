using RMS.GrpcService.Context;
using RMS.Utility.Models;

namespace RMS.GrpcService.Services;

public partial class PanicService {
    private AppDbContext Db { get; }
    private AuthConfig AuthConfig { get; }
}
