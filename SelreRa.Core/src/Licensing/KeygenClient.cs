/*
 * Talks to the Keygen licensing REST API to validate a license key against a machine fingerprint,
 * register or remove that machine, and check out a license file. Every request is built by Json,
 * which targets the configured account URL and, when a key is passed, sends it under the License
 * authorization scheme. Validation, activation and check-out all start with the validate-key
 * action scoped by Scope; activation and check-out use the license id and code from that step
 * before issuing their follow-up request. A failed response without a meta code becomes an
 * HttpRequestException through ThrowIfNoVerdict, while real verdicts are mapped to LicenseState
 * plus entitlements and expiry read from the response JSON.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace SelreRa.Core.Licensing;

/// <summary>
/// Keygen.sh REST client (https://api.keygen.sh). Public, unauthenticated endpoints
/// (validate-key, machine activation) authenticate with the "License" scheme using the
/// license key itself.
/// All secrets (license key, activation tokens) stay in the connection; callers get a
/// sanitized result.
/// </summary>
public sealed class KeygenClient : IKeygenClient
{
    /// <summary>
    /// Media type of Keygen's JSON:API endpoints, used both as the Accept header and as the request
    /// body content type.
    /// </summary>
    private const string VndApiJson = "application/vnd.api+json";

    private readonly HttpClient _http;
    private readonly string _base;
    private readonly string _account;
    /// <summary>Keygen product UUID. When configured, every fingerprint-scoped call
    /// names the product so a key for another product is not accepted.</summary>
    private readonly string _product;

    public KeygenClient(HttpClient http, LicensingConfig cfg)
    {
        _http = http;
        // The trailing slash is trimmed so Url can always insert its own "/v1/..." without
        // producing a double slash.
        _base = cfg.KeygenApiBase.TrimEnd('/');
        _account = cfg.KeygenAccountId;
        // Trimming makes a blank or whitespace-only setting count as no product, which the Length
        // checks in Scope and IsOtherProduct rely on.
        _product = cfg.KeygenProductId.Trim();
    }

    /// <summary>The fingerprint(+product) scope every public validation/activation call
    /// uses; the product is named explicitly whenever one is configured.</summary>
    private object Scope(string fingerprint)
    {
        // The anonymous objects serialize to a scope holding either fingerprint and product, or
        // fingerprint alone, so leaving the product unset keeps an unscoped request.
        if (_product.Length != 0)
            return new { fingerprint, product = _product };
        return new { fingerprint };
    }

    private static bool IsProductCode(string code)
        => code is "PRODUCT_SCOPE_MISMATCH" or "PRODUCT_SCOPE_REQUIRED";

    /// <summary>Another product's key (right key format, wrong product)? Either an explicit
    /// PRODUCT_SCOPE_* verdict, or a verdict whose license belongs to a different
    /// product than ours.</summary>
    private bool IsOtherProduct(JsonElement root, string code)
    {
        // An explicit PRODUCT_SCOPE_* code decides the answer even when no product is configured.
        if (IsProductCode(code)) return true;
        if (_product.Length > 0)
        {
            var keyProduct = TryGetString(root, "data", "relationships", "product", "data", "id");
            // A response that names no product on the license is not treated as another product's;
            // ids are compared without regard to case.
            if (keyProduct != null)
                return !string.Equals(keyProduct, _product,
                    StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    internal const string OtherProductDetail =
        "This license key is for another SelreRa product, not this app.";

    /// <summary>
    /// For example, path "machines" becomes "{base}/v1/accounts/{account}/machines".
    /// </summary>
    private string Url(string path) => $"{_base}/v1/accounts/{_account}/{path}";

    private HttpRequestMessage Json(HttpMethod method, string path, object? body, string? licenseKey = null)
    {
        var req = new HttpRequestMessage(method, Url(path));
        req.Headers.Accept.ParseAdd(VndApiJson);
        if (licenseKey != null)
            req.Headers.Authorization = new AuthenticationHeaderValue("License", licenseKey);
        if (body != null)
        {
            // Anonymous member names such as meta, key, scope and data are serialized exactly as
            // written, and the content type is replaced afterwards so the body is labelled as
            // JSON:API.
            req.Content = new StringContent(JsonSerializer.Serialize(body), global::System.Text.Encoding.UTF8);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue(VndApiJson);
        }
        return req;
    }

    public async Task<KeygenValidation> ValidateKeyAsync(string licenseKey, string fingerprint,
        CancellationToken ct = default)
    {
        // No Authorization header here: validate-key receives the key inside the meta body.
        using var req = Json(HttpMethod.Post, "licenses/actions/validate-key",
            new { meta = new { key = licenseKey, scope = Scope(fingerprint) } });
        using var res = await _http.SendAsync(req, ct);
        // The server's Date header is preferred so callers can judge time by the server clock; the
        // local UTC time is used when the header is missing.
        var serverTime = res.Headers.Date ?? DateTimeOffset.UtcNow;
        var text = await res.Content.ReadAsStringAsync(ct);
        // This must run before Parse, so a failed status with a non-JSON body surfaces as an
        // HttpRequestException instead of a JsonException.
        ThrowIfNoVerdict(res, text);
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        // A missing code becomes "UNKNOWN", which MapValidateCode falls through to Invalid.
        var code = TryGetString(root, "meta", "code") ?? "UNKNOWN";
        var detail = TryGetString(root, "meta", "detail");
        // Same verdict when we scoped the product ourselves: a key for another product is
        // NotFound server-side, but a VALID verdict on another product's (product-agnostic)
        // license must still read as "use the product's sign-in key".
        if (IsOtherProduct(root, code))
            return new KeygenValidation(LicenseState.Invalid,
                LicenseEntitlements.None, null, serverTime, OtherProductDetail);
        // The message is the server's detail when present, otherwise the raw code, so it is never
        // null.
        return new KeygenValidation(MapValidateCode(code), ReadEntitlements(root),
            ReadExpiry(root), serverTime, detail ?? code);
    }

    public async Task<KeygenActivation> ActivateMachineAsync(string licenseKey, string fingerprint,
        CancellationToken ct = default)
    {
        var license = await ResolveLicenseAsync(licenseKey, fingerprint, ct);
        if (license.otherProduct)
            return new KeygenActivation(false, LicenseState.Invalid, null, OtherProductDetail);
        // No license id means the key did not resolve, e.g. NOT_FOUND, which is reported as
        // Invalid with the code as its message.
        if (license.id == null)
            return new KeygenActivation(false, MapValidateCode(license.code), null, license.code);
        // Already valid on this fingerprint (double sign-in) → nothing to create.
        if (license.code == "VALID")
            return new KeygenActivation(true, LicenseState.Valid, fingerprint, "already valid on this fingerprint");

        // Codes such as NO_MACHINE reach this point: a machine is created for the fingerprint,
        // linked to the resolved license id and authenticated with the key itself.
        using var req = Json(HttpMethod.Post, "machines", new
        {
            data = new
            {
                type = "machines",
                attributes = new { fingerprint },
                relationships = new
                {
                    license = new { data = new { type = "licenses", id = license.id } }
                }
            }
        }, licenseKey: licenseKey);
        using var res = await _http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        // Only 201 Created counts as a new activation; every other status, including other 2xx
        // codes, goes through the error-code mapping below.
        if (res.StatusCode == HttpStatusCode.Created)
        {
            using var doc = JsonDocument.Parse(text);
            // The machine id is null when the body lacks data.id, yet the result still reports
            // success.
            var machineId = TryGetString(doc.RootElement, "data", "id");
            return new KeygenActivation(true, LicenseState.Valid, machineId, "activated");
        }
        // 422 errors[*].code — MACHINE_LIMIT_EXCEEDED, FINGERPRINT_TAKEN (rare race).
        var errCode = FirstErrorCode(text) ?? res.StatusCode.ToString();
        // In the fingerprint-taken case the fingerprint is returned in place of a machine id, as
        // in the already-valid case above.
        return errCode switch
        {
            "MACHINE_LIMIT_EXCEEDED" => new KeygenActivation(false,
                LicenseState.TooManyMachines, null, errCode),
            // A concurrent create that still left this machine installed counts as success.
            "FINGERPRINT_TAKEN" or "MACHINE_FINGERPRINT_TAKEN" => new KeygenActivation(true,
                LicenseState.Valid, fingerprint, errCode),
            _ => new KeygenActivation(false, LicenseState.Invalid, null, errCode),
        };
    }

    public async Task<bool> DeactivateMachineAsync(string licenseKey, string machineId,
        CancellationToken ct = default)
    {
        using var req = Json(HttpMethod.Delete, "machines/" + machineId, null, licenseKey);
        using var res = await _http.SendAsync(req, ct);
        // Any 2xx status counts as removed; other statuses return false instead of throwing, while
        // failures inside SendAsync still propagate.
        return res.StatusCode is HttpStatusCode.NoContent || res.IsSuccessStatusCode;
    }

    public async Task<string?> CheckOutLicenseFileAsync(string licenseKey, string fingerprint, int ttlDays,
        CancellationToken ct = default)
    {
        var license = await ResolveLicenseAsync(licenseKey, fingerprint, ct);
        // Returns null for an unresolved key or another product's key; only the validate step can
        // throw here.
        if (license.id == null || license.otherProduct) return null;
        // TTL is in seconds with a one-hour floor: ttlDays 30 gives 2,592,000, while 0 or a
        // negative value gives 3600; long arithmetic keeps large day counts from overflowing int.
        var ttl = Math.Max(3600L, ttlDays * 24L * 3600L);
        var path = $"licenses/{license.id}/actions/check-out" +
                   $"?encrypt=false&include=entitlements&ttl={ttl}";
        using var req = Json(HttpMethod.Post, path, null, licenseKey);
        using var res = await _http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        // Returns the certificate string from the response, or null when the attribute is missing
        // or not a string.
        return TryGetString(doc.RootElement, "data", "attributes", "certificate");
    }

    /// <summary>
    /// Returns the license id (null when data.id is absent), the meta code, and whether the license
    /// belongs to another product.
    /// </summary>
    private async Task<(string? id, string code, bool otherProduct)> ResolveLicenseAsync(
        string key, string fp, CancellationToken ct)
    {
        using var req = Json(HttpMethod.Post, "licenses/actions/validate-key",
            new { meta = new { key, scope = Scope(fp) } });
        using var res = await _http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        ThrowIfNoVerdict(res, text);
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        var code = TryGetString(root, "meta", "code") ?? "UNKNOWN";
        return (TryGetString(root, "data", "id"), code, IsOtherProduct(root, code));
    }

    /// <summary>A failed response is only a verdict if it carries a meta code; anything
    /// else (proxy HTML page, empty body, {"error":"…"} API gateway) must become a
    /// transport error so the caller's grace-period preservation applies instead of the
    /// body being misread as "UNKNOWN → Invalid".</summary>
    private static void ThrowIfNoVerdict(HttpResponseMessage res, string text)
    {
        // A success status always counts as a verdict, even when the body has no meta code.
        if (res.IsSuccessStatusCode) return;
        string? code = null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            code = TryGetString(doc.RootElement, "meta", "code");
        }
        catch (JsonException) { }
        // Example: a 502 with an HTML page throws "Keygen returned 502 BadGateway with no verdict
        // (no error code)", while a 404 carrying meta.code NOT_FOUND returns normally and is
        // mapped as a verdict.
        if (code == null)
            throw new HttpRequestException(
                $"Keygen returned {(int)res.StatusCode} {res.StatusCode} with no verdict ({FirstErrorCode(text) ?? "no error code"})",
                null, res.StatusCode);
    }

    /// <summary>
    /// Any code not listed, including "UNKNOWN", ends up as Invalid.
    /// </summary>
    private static LicenseState MapValidateCode(string code) => code switch
    {
        "VALID" => LicenseState.Valid,
        "SUSPENDED" => LicenseState.Suspended,
        "BANNED" => LicenseState.Revoked,
        "EXPIRED" or "OVERDUE" => LicenseState.Expired,
        "TOO_MANY_MACHINES" or "TOO_MANY_CORES" or "TOO_MANY_PROCESSES" => LicenseState.TooManyMachines,
        // FINGERPRINT_SCOPE_MISMATCH = same key, different machine's activation — not activated.
        "NO_MACHINE" or "NO_MACHINES" or "FINGERPRINT_SCOPE_MISMATCH" or "HEARTBEAT_NOT_STARTED" => LicenseState.NotActivated,
        "NOT_FOUND" => LicenseState.Invalid, // wrong key / another account
        _ => LicenseState.Invalid,
    };

    /// <summary>
    /// Each step must land on a JSON object holding the next key; a missing key or a final value
    /// that is not a string, such as a numeric id, yields null.
    /// </summary>
    private static string? TryGetString(JsonElement root, params string[] path)
    {
        var cur = root;
        foreach (var p in path)
        {
            if (cur.ValueKind != JsonValueKind.Object || !cur.TryGetProperty(p, out cur))
                return null;
        }
        return cur.ValueKind != JsonValueKind.String ? null : cur.GetString();
    }

    private static DateTimeOffset? ReadExpiry(JsonElement root)
    {
        // A missing expiry leaves raw null, TryParse fails and the result is null; timestamps
        // without an offset are read as UTC.
        var raw = TryGetString(root, "data", "attributes", "expiry");
        return DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var dto) ? dto : null;
    }

    private static LicenseEntitlements ReadEntitlements(JsonElement root)
    {
        // Every level must be an object, otherwise the license has no entitlements.
        if (root.TryGetProperty("data", out var data)
            && data.ValueKind == JsonValueKind.Object
            && data.TryGetProperty("attributes", out var attrs)
            && attrs.ValueKind == JsonValueKind.Object
            && attrs.TryGetProperty("metadata", out var meta)
            && meta.ValueKind == JsonValueKind.Object)
        {
            var sku = meta.TryGetProperty("sku", out var skuEl) && skuEl.ValueKind == JsonValueKind.String
                ? skuEl.GetString() ?? ""
                : "";
            // Only the JSON literal true enables sdiOut; a string "true" counts as false.
            var sdi = meta.TryGetProperty("sdiOut", out var sdiEl)
                && sdiEl.ValueKind == JsonValueKind.True;
            return new LicenseEntitlements(sku, sdi);
        }
        return LicenseEntitlements.None;
    }

    private static string? FirstErrorCode(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("errors", out var errs)
                && errs.ValueKind == JsonValueKind.Array && errs.GetArrayLength() > 0)
            {
                // Only the first error's code is used.
                if (errs[0].TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String)
                    return code.GetString();
            }
        }
        catch { /* non-JSON body (proxy, gateway) */ }
        return null;
    }
}
