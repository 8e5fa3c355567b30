/*
 * What the tests hand in where the app has the venue server, Windows DPAPI, the spooler and the
 * local application data folder: a message handler that plays the server and records each request,
 * a protector, a printer that keeps the bytes, and a temporary folder.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Daldatra.Core;
using Daldatra.Printing;

namespace Daldatra.Tests;

public sealed record SentRequest(string Path, HttpRequestMessage Message, string Body)
{
    public JsonElement Json => JsonDocument.Parse(Body).RootElement;
}

/// <summary>Answers every request with <see cref="Reply"/> and keeps what was sent.</summary>
public sealed class FakeServer : HttpMessageHandler
{
    public List<SentRequest> Requests { get; } = new();
    public Func<SentRequest, HttpResponseMessage> Reply { get; set; } = _ => Answer(HttpStatusCode.OK, "{}");

    public static HttpResponseMessage Answer(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>The client the app builds, on the base address http://venue.test/api-root.</summary>
    public DaldatraApiClient Client() => new(new Uri("http://venue.test/api-root"), new HttpClient(this));

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        var sent = new SentRequest(request.RequestUri!.AbsolutePath, request, body);
        Requests.Add(sent);
        return Reply(sent);
    }
}

/// <summary>Seals with the entropy as a prefix; another entropy cannot open it.</summary>
public sealed class TestProtector : ISecretProtector
{
    public byte[] Protect(byte[] plaintext, byte[] entropy) => [.. entropy, .. plaintext.Reverse()];

    public byte[] Unprotect(byte[] ciphertext, byte[] entropy) =>
        ciphertext.AsSpan().StartsWith(entropy)
            ? ciphertext[entropy.Length..].Reverse().ToArray()
            : throw new TokenProtectionUnavailableException("not this account");
}

public sealed class KeepingPrinter : IReceiptPrinter
{
    public string? Queue { get; set; } = "POS-80";
    public Exception? Failure { get; set; }
    public List<(string Queue, byte[] Document)> Printed { get; } = new();

    public string? ResolveQueue(string venueCode) => Queue;

    public void Print(string queue, byte[] document)
    {
        if (Failure is not null) throw Failure;
        Printed.Add((queue, document));
    }
}

public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("daldatra-tests-").FullName;

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

public static class Ascii
{
    public static string Of(byte[] bytes) => Encoding.ASCII.GetString(bytes);
}
