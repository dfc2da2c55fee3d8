using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.Helper;
using RMS.GrpcService.HelperSettings;
using RMS.Utility.Models;

namespace RMS.GrpcService.Utility;

// Sends push messages as JSON to the push endpoint in the settings (Push:Url).
public class SendNotification : IDisposable {
    private static readonly HttpClient Client = new();
    private readonly AppDbContext? _db;

    public SendNotification() { }

    public SendNotification(AppDbContext db) {
        _db = db;
    }

    public SendNotification(AppDbContext db, AuthConfig authConfig) : this(db) { }

    public string DeviceToken { get; set; } = string.Empty;
    public int UserId { get; set; }
    public string UserEmail { get; set; } = string.Empty;
    public string? AnnouncementTitle { get; set; }
    public string? AnnouncementCategory { get; set; }
    public string? AppUrl { get; set; }
    public string Email { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string? EmailToId { get; set; }
    public string? EmailBody { get; set; }
    public string? EmailSubject { get; set; }
    public string? DBIdentifier { get; set; }
    public int ResidenceId { get; set; }
    public string? RoleToken { get; set; }
    public string? IfSeen { get; set; }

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

    // Mails Message to Email; false when the mail server did not take it.
    public Task<bool> MailNotification() {
        return new SendEmail { userMail = Email }.Execute(Subject, Message);
    }

    // Sends the alarm to every device in the background; the caller does not wait for it.
    public void SendBackgroundNotification(List<string> deviceIds, string title, string body) {
        _ = Push(new { deviceTokens = deviceIds.Where(x => !string.IsNullOrEmpty(x)), title, body });
    }

    // Stores the notification and sends it to the devices of the residence's users.
    public async Task SendNotificationToAll(Notification notification) {
        _db!.Notifications.Add(notification);
        await _db.SaveChangesAsync();
        var deviceIds = await _db.UserResidences.Where(x => x.ResId == notification.ResidenceID).Select(x => x.User!.DeviceToken).ToListAsync();
        await Push(new { deviceTokens = deviceIds.Where(x => !string.IsNullOrEmpty(x)), title = notification.Title, body = notification.Content });
    }

    // Tells the user of the visited unit, on his device, that a visitor was registered.
    public Task<bool> VisitorNotification(User user, Residence residence, Visitor visitor) {
        return Push(new { deviceTokens = new[] { user.DeviceToken }, title = "New visitor", body = $"{visitor.Name} is registered to visit you at {residence.Name}.", userId = user.Id });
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
