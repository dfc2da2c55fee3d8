/*
 * Sends one plain message from Smtp:From to userMail, which must be set first. It uses Smtp:Host,
 * on Smtp:Port or on port 25 when that setting is absent. Any exception, including a port that
 * does not parse, gives false.
 */
using System.Net.Mail;
using RMS.GrpcService.HelperSettings;

namespace RMS.GrpcService.Helper;

public class SendEmail {
    public string userMail { get; set; } = string.Empty;

    public async Task<bool> Execute(string subject, string body) {
        try {
            using SmtpClient client = new(Config.Settings["Smtp:Host"], int.Parse(Config.Settings["Smtp:Port"] ?? "25"));
            await client.SendMailAsync(new MailMessage(Config.Settings["Smtp:From"]!, userMail, subject, body));
            return true;
        }
        catch (Exception) {
            return false;
        }
    }
}
