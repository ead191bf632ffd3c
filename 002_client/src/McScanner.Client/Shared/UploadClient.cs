/*
 * Sends a JSON scan report to a server and turns the HTTP result into an UploadOutcome with a
 * user-facing message. The body is gzip-compressed once and posted to "api/ingest" relative to a
 * base URI. TryValidateServer produces that base URI, which ends in a slash. Each request carries
 * the scan code as a bearer token and a machine-fingerprint header. Failures classed as transient
 * by UploadMessages.IsTransient are retried after each configured delay, and any other failure
 * stops at once. Progress updates go to a separate endpoint and their errors are swallowed.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using McScanner.Core;

namespace McScanner.Client.Shared;

/// <summary>Gönderim sonucu (UI bu tipten anlam çıkarır; serbest metinle uğraşmaz).</summary>
public sealed record UploadOutcome(
    bool Success,
    string? ScanId,
    int StatusCode,
    string? Reason,
    string Message,
    bool Transient)
{
    /// <summary>
    /// Success is reported as status 200 whatever 2xx code the server actually returned.
    /// </summary>
    public static UploadOutcome Ok(string? scanId) =>
        new(true, scanId, 200, null, "Sonuç yetkiliye gönderildi.", false);
}

/// <summary>Sunucu cevabından kullanıcıya dönük Türkçe mesaj (UploadMessages test edilebilir).</summary>
public static class UploadMessages
{
    /// <summary>
    /// A 403 response is explained by the server's reason string, and other statuses by code alone.
    /// Status 0 stands for "no HTTP response", which SendOnceAsync uses for network errors and
    /// timeouts.
    /// </summary>
    public static string ForReason(int status, string? reason, string? serverError = null)
    {
        // An unrecognised 403 reason falls back to the server's own error text, when it has any.
        if (status == 403)
            return reason switch
            {
                "invalid" => "Bu tarama kodu geçersiz. Kodu doğru yazdığınızdan emin olun ya da yetkiliden yeni kod isteyin.",
                "expired" => "Bu tarama kodunun süresi dolmuş. Yetkiliden yeni bir kod isteyin.",
                "revoked" => "Bu tarama kodu yetkili tarafından iptal edilmiş. Yeni bir kod isteyin.",
                "used" => "Bu tarama kodu daha önce kullanılmış. Her kod yalnızca bir tarama içindir; yeni kod isteyin.",
                "bound_mismatch" => "Bu kod başka bir bilgisayar/bağlantı tarafından kullanılmaya başlanmış. Yetkiliden yeni kod isteyin.",
                _ => "Sunucu yüklemeyi reddetti" + (string.IsNullOrWhiteSpace(serverError) ? "." : ": " + serverError)
            };
        if (status == 401)
            return "Tarama kodu gönderilmedi. Programı yetkilinin verdiği kodla yeniden başlatın.";
        if (status == 413)
            return "Rapor sunucunun kabul ettiği boyuttan büyük. Ayrıntılı veri seçeneklerini kapatıp tekrar deneyin.";
        if (status == 429)
            return "Sunucu şu an çok fazla istek alıyor; biraz sonra yeniden denenecek.";
        if (status == 503)
            return "Sunucu şu an meşgul; biraz sonra yeniden denenecek.";
        if (status == 0)
            return "Sunucuya ulaşılamadı" + (string.IsNullOrWhiteSpace(serverError) ? "." : ": " + serverError);
        return $"Sunucu hata döndürdü ({status})" + (string.IsNullOrWhiteSpace(serverError) ? "." : ": " + serverError);
    }

    /// <summary>Geçici hatalar (yeniden denenir): ağ yok, zaman aşımı, 5xx, 429.</summary>
    public static bool IsTransient(int status) => status is 0 or 408 or 429 or 500 or 502 or 503 or 504;
}

/// <summary>
/// Sonuç raporunu taramacı koduyla web sunucuya (POST /api/ingest) gönderir.
/// Gövde gzip sıkıştırılır; geçici hatalarda artan bekleme süreleriyle yeniden dener.
/// </summary>
public sealed class UploadClient
{
    /// <summary>
    /// Three delays allow up to four attempts in total.
    /// </summary>
    public static readonly TimeSpan[] DefaultDelays =
        [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(6), TimeSpan.FromSeconds(15)];

    private readonly HttpClient _http;
    /// <summary>
    /// This wait runs before each retry. It defaults to Task.Delay and can be replaced so retries
    /// run without real waiting.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly IReadOnlyList<TimeSpan> _delays;

    public UploadClient(
        HttpMessageHandler? handler = null,
        IReadOnlyList<TimeSpan>? delays = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // With an injected handler, disposeHandler is false, so the handler stays owned by the
        // caller.
        _http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // When this per-request timeout expires, it surfaces as a TaskCanceledException, which
        // SendOnceAsync reports as a transient "timeout".
        _http.Timeout = TimeSpan.FromSeconds(90);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("renretra-scanner/1.0");
        _delays = delays ?? DefaultDelays;
        _delay = delay ?? ((span, ct) => Task.Delay(span, ct));
    }

    /// <summary>Sunucu adresi geçerli ve güvenli mi? (https; localhost hariç http reddedilir — ID/kod damgası düz metin gitmesin.)</summary>
    public static bool TryValidateServer(string? server, out Uri? uri, out string? error)
    {
        uri = null;
        error = null;
        if (string.IsNullOrWhiteSpace(server) || !Uri.TryCreate(server.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var u))
        {
            error = "Sunucu adresi geçersiz.";
            return false;
        }
        // HTTPS is always accepted. Plain HTTP is accepted only for loopback hosts.
        if (u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback))
        {
            uri = u;
            return true;
        }
        error = u.Scheme == Uri.UriSchemeHttp
            ? "Güvenlik: rapor yalnızca HTTPS ile gönderilir. Sunucu adresi https:// ile başlamalı."
            : "Sunucu adresi http(s) olmalı.";
        return false;
    }

    /// <summary>JSON gövdesini gzip'ler (test edilebilirlik için dışarı açık).</summary>
    public static byte[] Compress(string json)
    {
        using var output = new MemoryStream();
        // The gzip stream is disposed before ToArray so its final block and footer are flushed.
        // leaveOpen keeps the MemoryStream readable after that.
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true))
        {
            gzip.Write(Encoding.UTF8.GetBytes(json));
        }
        return output.ToArray();
    }

    public async Task<UploadOutcome> UploadAsync(Uri server, string code, string fingerprint, string json, CancellationToken ct)
    {
        // Compression happens once, and the same bytes are reused on every attempt.
        var body = Compress(json);
        var last = new UploadOutcome(false, null, 0, null, UploadMessages.ForReason(0, null), Transient: true);
        // With the default delays, attempt 0 is sent immediately, and attempts 1 to 3 follow waits
        // of 2, 6 and 15 seconds.
        for (var attempt = 0; attempt <= _delays.Count; attempt++)
        {
            // Cancellation is checked before each attempt. A cancellation during a delay throws
            // out of the loop instead of returning an outcome.
            ct.ThrowIfCancellationRequested();
            if (attempt > 0) await _delay(_delays[attempt - 1], ct).ConfigureAwait(false);
            last = await SendOnceAsync(server, code, fingerprint, body, ct).ConfigureAwait(false);
            // Success or a non-transient failure such as 403 returns immediately. After the last
            // transient failure, that failure is returned.
            if (last.Success || !last.Transient) return last;
        }
        return last;
    }

    private async Task<UploadOutcome> SendOnceAsync(Uri server, string code, string fingerprint, byte[] body, CancellationToken ct)
    {
        try
        {
            using var content = new ByteArrayContent(body);
            // The body is declared as JSON with gzip content encoding, so the server must
            // decompress it before parsing.
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            content.Headers.ContentEncoding.Add("gzip");
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(server, "api/ingest"))
            {
                Content = content
            };
            AddHeaders(request, code, fingerprint);
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // The response body is parsed for success and error alike. It supplies scanId on
            // success and reason and error on failure.
            var (scanId, reason, serverError) = ParseBody(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            if (response.IsSuccessStatusCode)
                return UploadOutcome.Ok(scanId);
            var status = (int)response.StatusCode;
            return new UploadOutcome(false, null, status, reason, UploadMessages.ForReason(status, reason, serverError), UploadMessages.IsTransient(status));
        }
        catch (HttpRequestException ex)
        {
            // Any HttpRequestException counts as an unreachable server and is always retried.
            return new UploadOutcome(false, null, 0, null, UploadMessages.ForReason(0, null, ex.Message), Transient: true);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter lets the caller's own cancellation propagate. Only a cancellation the
            // caller did not request, here the client timeout, becomes an outcome.
            return new UploadOutcome(false, null, 0, null, UploadMessages.ForReason(0, null, "zaman aşımı"), Transient: true);
        }
    }

    /// <summary>Canlı ilerleme (fire-and-forget): modül/yüzde. Başarısızlık sessizce yutulur (raporun kendisi değil).</summary>
    public async Task SendProgressAsync(Uri server, string code, string fingerprint, ScanProgress progress, CancellationToken ct)
    {
        try
        {
            // The linked source caps each progress post at four seconds and still honours the
            // caller's token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(4));
            var json = JsonSerializer.Serialize(new { percent = progress.Percent, moduleId = progress.ModuleId, moduleName = progress.ModuleName, status = progress.Status.ToString() });
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(server, "api/ingest/progress"))
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            AddHeaders(request, code, fingerprint);
            // The response is disposed without checking its status, so a rejected progress post
            // has no effect.
            using var response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // İlerleme bildirimi best-effort — sessizce geç.
        }
    }

    private static void AddHeaders(HttpRequestMessage request, string code, string fingerprint)
    {
        // Both report and progress requests authenticate with the scan code as a bearer token plus
        // the fingerprint header.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", code);
        request.Headers.Add("X-Machine-Fingerprint", fingerprint);
    }

    private static (string? ScanId, string? Reason, string? Error) ParseBody(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return (Str(doc, "scanId"), Str(doc, "reason"), Str(doc, "error"));
        }
        catch (JsonException)
        {
            // A body that is not JSON is kept as error text, cut to its first 200 characters.
            return (null, null, text.Length > 200 ? text[..200] : text);
        }
    }

    private static string? Str(JsonDocument doc, string name)
    {
        // A root that is not an object, or a property that is missing or not a string, yields
        // null.
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
        return doc.RootElement.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;
    }
}
