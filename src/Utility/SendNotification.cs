using System.Net.Http.Json;
using RMS.GrpcService.HelperSettings;

namespace RMS.GrpcService.Utility;

// Sends push messages as JSON to the push endpoint in the settings (Push:Url).
public class SendNotification {
    private static readonly HttpClient Client = new();

    public string DeviceToken { get; set; } = string.Empty;
    public int UserId { get; set; }
    public string UserEmail { get; set; } = string.Empty;
    public string? AnnouncementTitle { get; set; }
    public string? AnnouncementCategory { get; set; }
    public string? AppUrl { get; set; }

    public Task<bool> App() {
        return Push(new {
            deviceTokens = new[] { DeviceToken },
            title = AnnouncementTitle,
            body = AnnouncementCategory,
            userId = UserId,
            userEmail = UserEmail,
            appUrl = AppUrl,
        });
    }

    private static async Task<bool> Push(object message) {
        try {
            using var response = await Client.PostAsJsonAsync(Config.Settings["Push:Url"], message);
            return response.IsSuccessStatusCode;
        }
        catch (Exception) {
            return false;
        }
    }
}
