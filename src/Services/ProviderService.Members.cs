using RMS.GrpcService.Context;

namespace RMS.GrpcService.Services;

public partial class ProviderService {
    private AppDbContext Db { get; }
}
