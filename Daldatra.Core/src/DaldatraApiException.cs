/*
 * Represents a failed API call and turns known server error codes into Indonesian messages for
 * staff. The static Describe looks the code up in a fixed table. A null or unknown code falls back
 * to the server's own message. If that message is null, empty or whitespace, Describe returns a
 * generic failure text instead. For example, a code of "NOT_FOUND" always gives the table entry,
 * even when the server sent its own text.
 */
using System.Net;

namespace Daldatra.Core;

/// <summary>
/// A failed API call, carrying a user-facing message together with the
/// server's error code and message.
/// </summary>
public sealed class DaldatraApiException : Exception
{
    /// <summary>
    /// Only the message is required. A network failure can be built from the message,
    /// isNetworkFailure set to true and the inner exception, which leaves StatusCode and ErrorCode
    /// null.
    /// </summary>
    public DaldatraApiException(
        string userMessage,
        HttpStatusCode? statusCode = null,
        string? errorCode = null,
        bool isNetworkFailure = false,
        Exception? inner = null,
        string? serverMessage = null)
        : base(userMessage, inner)
    {
        // UserMessage repeats the base Exception message, so callers can show it without reading
        // Message.
        UserMessage = userMessage;
        StatusCode = statusCode;
        ErrorCode = errorCode;
        IsNetworkFailure = isNetworkFailure;
        ServerMessage = serverMessage;
    }

    public string UserMessage { get; }
    public string? ServerMessage { get; }
    /// <summary>
    /// A null status means no HTTP response was recorded, and IsUnauthorized is then false.
    /// </summary>
    public HttpStatusCode? StatusCode { get; }
    public string? ErrorCode { get; }
    public bool IsNetworkFailure { get; }

    /// <summary>True when the server answered 401 Unauthorized.</summary>
    public bool IsUnauthorized => StatusCode == HttpStatusCode.Unauthorized;

    /// <summary>Friendly message for a known server <paramref name="errorCode"/>.</summary>
    public static string Describe(string? errorCode, string? serverMessage = null) => errorCode switch
    {
        "UNAUTHORIZED"         => "Sesi berakhir. Silakan masuk lagi.",
        "FORBIDDEN"            => "Akun ini tidak boleh melakukan tindakan ini.",
        "TENANT_NOT_FOUND"     => "Kode venue tidak ditemukan.",
        "TENANT_SUSPENDED"     => "Langganan venue ini sedang ditangguhkan.",
        "INVALID_CREDENTIALS"  => "Email atau sandi salah.",
        "TOO_MANY_ATTEMPTS"    => "Terlalu banyak percobaan masuk. Coba lagi nanti.",
        "INVALID_BODY"         => "Data yang dikirim tidak lengkap.",
        "INVALID_INPUT"        => "Data yang dikirim tidak valid.",
        "NOT_CHECKED_IN"       => "Lakukan check-in terlebih dahulu.",
        "DRAWER_NOT_CLOSED"    => "Tutup laci kas sebelum mengakhiri shift.",
        "SHIFT_ALREADY_CLOSED" => "Shift ini sudah ditutup. Pilih tanggal shift lain.",
        "DRAWER_NOT_OPEN"      => "Buka laci kas terlebih dahulu.",
        "SHIFT_CLOSED"         => "Check-in lagi sebelum membuka laci kas.",
        "NOT_FOUND"            => "Data yang diminta tidak tersedia di venue ini.",
        "PRICE_NOT_CONFIGURED" => "Harga belum diatur untuk venue ini.",
        "INTERNAL_ERROR"       => "Server gagal memproses. Coba lagi.",
        _ => string.IsNullOrWhiteSpace(serverMessage) ? "Permintaan gagal." : serverMessage!,
    };
}
