/*
 * Shared constants for the services: role lists for authorization, result and message texts, and
 * booking and notification enums.
 */
namespace RMS.Utility;

public static class AppConstant {
    /// <summary>
    /// Comma-separated lists for [Authorize(Roles = ...)], which admits a caller who holds any one
    /// listed role. The names match the seeded RoleName values.
    /// </summary>
    public static class UserRoleConstant {
        public const string Multiple_superAdmin_Admin_ManagementAdmin = "SuperAdministrator,Administrator,ManagementAdmin";
        public const string Multiple_superAdmin_Admin_ManagementAdmin_User = "SuperAdministrator,Administrator,ManagementAdmin,User";
        public const string Multiple_superAdmin_Admin_ManagementAdmin_User_Technician_SecurityGuard = "SuperAdministrator,Administrator,ManagementAdmin,User,Technician,SecurityGuard";
    }

    public static class ResultConstant {
        public const string SUCCESS = "Success";
        public const string FAIL = "Fail";
    }

    /// <summary>
    /// RECORD_NOT_SAVED and RECORD_FAILED carry the same text.
    /// </summary>
    public static class MessageConstant {
        public const string USER_NOT_FOUND = "User not found";
        public const string RECORD_NOT_FOUND = "Record not found";
        public const string FACILITY_NOT_FOUND = "Facility not found";
        public const string EQ_NOT_FOUND = "Equipment facility not found";
        public const string SLOT_NOT_FOUND = "Slot not found";
        public const string MESSAGE_TOTAL_AMOUNT = "The amount must not be negative";
        public const string MESSAGE_TYPE_PAYMENT = "The payment type must be Free, Cash or Online";
        public const string MESSAGE_PURPOSE = "The purpose is required";
        public const string MESSAGE_PERSONNAME = "The booking person's name is required";
        public const string MESSAGE_PERSONPHONE = "The booking person's phone is required";
        public const string MESSAGE_PERSONEMAIL = "The booking person's email is required";
        public const string RECORD_SUCCESS = "Record saved successfully";
        public const string RECORD_NOT_SAVED = "Record not saved";
        public const string RECORD_FAILED = "Record not saved";
        public const string RECORD_UPDATE_FAILED = "Record not updated";
        public const string RECORD_UPDATED = "Record updated successfully";
        public const string RECORD_DELETED = "Record deleted successfully";
        public const string RECORD_NOT_DELETED = "Record not deleted";
    }

    /// <summary>
    /// Free is 0, so an unset payment type reads as Free.
    /// </summary>
    public enum PaymentTypeEnum { Free = 0, Cash = 1, Online = 2 }

    // Numbered as the booking proto's PaymentStatus and BookingStatus.
    public enum PaymentStatusEnum { Pending = 0 }

    public enum BookingStatusEnum { Pending = 0, Approved = 1, Declined = 2 }

    /// <summary>
    /// Starts at 1, so the default value 0 has no name.
    /// </summary>
    public enum NotificationTypeEnum { Facility = 1 }
}
