// Billing stand-in. The plan limits (ResCount, ADStatus, BuildingCount, UnitCount) and the payment
// state (ROStatus: the operator has not paid, so Residence.ThrowIfOutOfMoney refuses) come from the
// product's billing service, which is not part of this repository. This stand-in answers unpaid.
namespace RMS.Utility.Models;

public static class ADSetting {
    public static int ResCount { get; } = 0;
    public static bool ADStatus { get; } = false;
    public static int BuildingCount { get; } = 0;
    public static int UnitCount { get; } = 0;
    public static bool ROStatus { get; set; } = true;
}
