/*
 * Bound from the Organization section; OrganizationName is empty when unset.
 */
namespace RMS.Utility.Forms;

public class OrganizationOptions {
    public string OrganizationName { get; set; } = string.Empty;
}
