using RMS.Utility.Models;

namespace RMS.GrpcService;

// The residence service builds these messages from its entities.
public partial class ResBuilding {
    public static implicit operator ResidenceBuilding(ResBuilding building) => new() { BuildingId = building.BuildingId };
}

public partial class BuildingModel {
    public static implicit operator BuildingModel(Building building) => new() { Id = building.Id, Name = building.Name };
}

public partial class FacilityModel {
    public static implicit operator FacilityModel(Facility facility) => new() { Id = facility.Id, Name = facility.Name };
}
