using RMS.GrpcService.Context;

namespace RMS.GrpcService.Services;

public partial class ResidenceService {
    private AppDbContext Db { get; }
}
