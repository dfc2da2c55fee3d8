/*
 * Provides two local receivers for the tests. SmtpSink answers a bare SMTP dialogue and records
 * each mail's data, and PushReceiver accepts HTTP posts and records their bodies. Both run their
 * accept loops on background tasks and fill concurrent queues. Both are waited on through the
 * shared static WaitFor, which polls a queue until a message matches.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RMS.GrpcService.Tests;

// A minimal SMTP server on a free local port that keeps each mail's raw data.
public sealed class SmtpSink : IDisposable {
    /// <summary>
    /// Port 0 lets the operating system pick a free port, which Port reads back once the listener
    /// has started.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public ConcurrentQueue<string> Mails { get; } = new();
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public SmtpSink() {
        _listener.Start();
        _ = Task.Run(async () => {
            while (true) {
                // Clients are served one after another, so a second connection waits until the
                // first one's dialogue ends.
                using var client = await _listener.AcceptTcpClientAsync();
                await Serve(client.GetStream());
            }
        });
    }

    private async Task Serve(NetworkStream stream) {
        using var reader = new StreamReader(stream, Encoding.ASCII);
        using var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
        await writer.WriteLineAsync("220 sink");
        // Every command other than DATA and QUIT is simply accepted with 250, so the client's
        // greeting, sender and recipient steps pass.
        while (await reader.ReadLineAsync() is { } line) {
            if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase)) {
                await writer.WriteLineAsync("354 go on");
                var data = new StringBuilder();
                // The body ends at a line holding only a dot, and lines are kept as sent, without
                // leading dots being removed.
                while (await reader.ReadLineAsync() is { } body && body != ".") {
                    data.AppendLine(body);
                }
                Mails.Enqueue(data.ToString());
                await writer.WriteLineAsync("250 queued");
            }
            else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase)) {
                await writer.WriteLineAsync("221 bye");
                return;
            }
            else {
                await writer.WriteLineAsync("250 ok");
            }
        }
    }

    public Task<string> WaitFor(Func<string, bool> match) => WaitFor(Mails, match);

    // The first message that matches, once it has come (mails and pushes may be sent in the background).
    public static async Task<string> WaitFor(ConcurrentQueue<string> messages, Func<string, bool> match) {
        // Polls up to 50 times at 100 ms intervals, giving about five seconds before the timeout.
        for (var i = 0; i < 50; i++) {
            // Enumerating a ConcurrentQueue works on a snapshot, and matched messages stay queued,
            // so matchers must pick content unique to their test.
            var message = messages.FirstOrDefault(match);
            if (message != null) return message;
            await Task.Delay(100);
        }
        throw new TimeoutException("No message came.");
    }

    public void Dispose() => _listener.Stop();
}

// Takes the push messages that the service posts and keeps their JSON bodies.
public sealed class PushReceiver : IDisposable {
    private readonly HttpListener _listener = new();

    public ConcurrentQueue<string> Messages { get; } = new();
    public string Url { get; }

    public PushReceiver() {
        var port = FreePort();
        Url = $"http://localhost:{port}/push/";
        // HttpListener prefixes must end with a slash, as this one does.
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () => {
            while (_listener.IsListening) {
                var context = await _listener.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream)) {
                    Messages.Enqueue(await reader.ReadToEndAsync());
                }
                // Each post is answered with 200 after its body has been read.
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        });
    }

    public Task<string> WaitFor(Func<string, bool> match) => SmtpSink.WaitFor(Messages, match);

    private static int FreePort() {
        // Binds to port 0 to learn a free port, then releases it for the HttpListener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
