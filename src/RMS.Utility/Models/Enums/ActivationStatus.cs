/*
 * Active is 0, so a default value reads as Active.
 */
namespace RMS.Utility.Models.Enums;

public enum ActivationStatus {
    Active = 0,
    Deactive = 1,
}
