using System.Net.Http.Json;
using RMS.GrpcService.HelperSettings;

namespace RMS.GrpcService.Utility;

// Sends push messages as JSON to the push endpoint in the settings (Push:Url).
public class SendNotification : IDisposable {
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

    // Sends the alarm to every device in the background; the caller does not wait for it.
    public void SendBackgroundNotification(List<string> deviceIds, string title, string body) {
        _ = Push(new { deviceTokens = deviceIds.Where(x => !string.IsNullOrEmpty(x)), title, body });
    }

    public void Dispose() { }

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
