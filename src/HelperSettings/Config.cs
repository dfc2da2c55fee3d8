namespace RMS.GrpcService.HelperSettings;

public static class Config {
    public const string Success = "Success";
    public const string Notice = "Notice";
    public const string Announcement = "Announcement";

    // The application's settings, for helpers that the services create with new().
    public static IConfiguration Settings { get; set; } = new ConfigurationBuilder().Build();
}
