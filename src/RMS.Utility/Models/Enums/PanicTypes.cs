/*
 * General is 0, so an unset panic type reads as General.
 */
namespace RMS.Utility.Models.Enums;

public enum PanicTypes {
    General = 0,
    Fire = 1,
    Medical = 2,
    Intrusion = 3,
}
