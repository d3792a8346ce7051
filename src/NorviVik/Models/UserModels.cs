namespace NorviVik.Models
{
    /// <summary>
    /// Data collected by the enrollment wizard: the phone number and three scans
    /// </summary>
    public class UserEnrollmentData
    {
        public string UserId { get; set; } = string.Empty;
        public string PhoneNumber { get; set; } = string.Empty;
        public string OrganizationId { get; set; } = string.Empty;
        public byte[]? FingerprintTemplate { get; set; }
        public int FirstTemplateQuality { get; set; }
        public byte[]? VerificationTemplate { get; set; }
        public int SecondTemplateQuality { get; set; }
        public byte[]? ThirdTemplate { get; set; }
        public int ThirdTemplateQuality { get; set; }
    }

    public enum UserStatus
    {
        Active,
        Inactive
    }

    public enum UserRole
    {
        Employee,
        Administrator
    }

    /// <summary>
    /// A user as the user management endpoint lists and updates it
    /// </summary>
    public class ManagedUser
    {
        public string UserId { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string? Department { get; set; }
        public UserRole Role { get; set; }
        public UserStatus Status { get; set; }
        public string? Email { get; set; }
        public string? CollegeId { get; set; }
    }

    /// <summary>
    /// Outcome of one fingerprint capture
    /// </summary>
    public class FingerprintCaptureResult
    {
        public bool IsSuccessful { get; set; }
        public byte[]? TemplateData { get; set; }
        public int QualityScore { get; set; }
        public string? ErrorMessage { get; set; }
        public bool IsTimeout { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsHardwareDisconnection { get; set; }
    }
}
