/*
 * Keeps a per-user license record in a JSON file under local application data and answers feature
 * checks from it. It also talks to a licensing server over HTTP to activate keys, start trials,
 * refresh status, open checkout, deactivate and log activity. The constructor loads the file once,
 * and every status question then goes through CurrentStatus, which judges only the in-memory
 * cache. Activation and trial start replace the cache through SaveActivatedLicense, while
 * RefreshStatusIfDue updates it in place when its next-check time has passed and writes it back.
 * The bearer token stored in the cache authorizes status, checkout, deactivation and activity
 * calls, and each of those calls is skipped when no token is stored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ObbeRa.ExcelAddIn;

internal sealed class LicenseManager
{
    private const string PurchaseUrl = "https://licensing.example/#pricing";
    private const string ApiBaseUrl = "https://licensing.example";
    /// <summary>
    /// A single static client serves every request from every LicenseManager instance.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient();

    /// <summary>
    /// Null means no file or a file that failed to parse, because Deserialize turns malformed JSON
    /// into null, so a corrupt file looks the same as no activation.
    /// </summary>
    private LicenseCache? cache;
    private readonly string cachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ObbeRa",
        "license.json");
    private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();

    public LicenseManager()
    {
        // The file is read only here, so changes written by another process are not seen until a
        // new instance is created. Read errors are not caught and escape from the constructor.
        cache = LoadCache();
    }

    public bool IsActive => CurrentStatus().IsActive;

    /// <summary>
    /// Only checks that a token is stored, so an expired or server-rejected license still counts as
    /// present.
    /// </summary>
    public bool HasLicense => cache is not null && !string.IsNullOrWhiteSpace(cache.LicenseToken);

    public bool CanUseStandardFeatures => CurrentStatus().IsActive;

    public bool CanGeneratePaidOutputs
    {
        get
        {
            var current = CurrentStatus();
            // Needs an active license whose plan is not the trial plan, as decided by
            // LicenseStatus.IsTrial.
            return current.IsActive && !current.IsTrial;
        }
    }

    /// <summary>
    /// The checks run in a fixed order: no token, then the stored active flag, then expiry. The
    /// first one that fails decides the message.
    /// </summary>
    public LicenseStatus CurrentStatus()
    {
        if (cache is null || string.IsNullOrWhiteSpace(cache.LicenseToken))
        {
            return LicenseStatus.Inactive("Not activated");
        }

        if (!cache.IsActive)
        {
            return LicenseStatus.FromCache(false, "License inactive", cache);
        }

        // A null ValidUntil means no expiry. The comparison uses the local clock, so a date of
        // yesterday reports "License expired" without asking the server.
        if (cache.ValidUntil.HasValue && cache.ValidUntil.Value < DateTimeOffset.UtcNow)
        {
            return LicenseStatus.FromCache(false, "License expired", cache);
        }

        // A stored empty status string is shown as "Active".
        return LicenseStatus.FromCache(true, cache.Status.Length == 0 ? "Active" : cache.Status, cache);
    }

    public async Task<LicenseStatus> Activate(string activationKey)
    {
        // The anonymous object is serialized with its property names as written, giving the JSON
        // keys activationKey, installationFingerprint and hostName.
        var payload = serializer.Serialize(new
        {
            activationKey,
            installationFingerprint = InstallationFingerprint(),
            hostName = Environment.MachineName
        });

        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        // Network exceptions are not caught here and reach the caller.
        using var response = await Http.PostAsync($"{ApiBaseUrl}/api/licenses/activate", content).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // The error body may not be JSON; Deserialize then yields null and the generic message
            // is used.
            var error = Deserialize<ActivationResponse>(json);
            return new LicenseStatus(false, error?.Message ?? "Activation failed", null);
        }

        var activation = Deserialize<ActivationResponse>(json);
        // Both a true success flag and a non-blank token are required; otherwise the existing
        // cache is left untouched.
        if (activation?.Success != true || string.IsNullOrWhiteSpace(activation.LicenseToken))
        {
            return new LicenseStatus(false, activation?.Message ?? "Activation failed", null);
        }

        // Replaces any previous cache and its file. The returned status comes from the new cache,
        // so an inactive server status still yields "License inactive".
        SaveActivatedLicense(activation.LicenseToken, activation.Status);
        return CurrentStatus();
    }

    public async Task<TrialStartResult> StartTrial(string name, string email, string company)
    {
        var payload = serializer.Serialize(new
        {
            name,
            email,
            company,
            installationFingerprint = InstallationFingerprint(),
            hostName = Environment.MachineName
        });

        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var response = await Http.PostAsync($"{ApiBaseUrl}/api/trials/start", content).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var problem = Deserialize<ProblemResponse>(json);
            // On failure the message comes from a problem-style body, with a fixed text when the
            // body does not parse.
            return new TrialStartResult(false, false, problem?.Detail ?? problem?.Title ?? "Could not start the trial.");
        }

        var trial = Deserialize<TrialStartResponse>(json);
        if (trial is null)
        {
            return new TrialStartResult(false, false, "The trial server returned an invalid response.");
        }

        // The token is saved only when the server reports the trial as created and a non-blank
        // token is present.
        if (trial.Created && !string.IsNullOrWhiteSpace(trial.LicenseToken))
        {
            SaveActivatedLicense(trial.LicenseToken, trial.Status);
        }

        // A failed confirmation email is still reported as a started trial, with the server's
        // error text appended when there is one.
        if (!trial.EmailSent)
        {
            return new TrialStartResult(
                true,
                false,
                string.IsNullOrWhiteSpace(trial.EmailError)
                    ? "Your 14-day trial has started. The confirmation email could not be sent automatically."
                    : "Your 14-day trial has started, but the confirmation email failed: " + trial.EmailError);
        }

        return new TrialStartResult(true, true, "Your 14-day trial has started. A confirmation email has been sent.");
    }

    /// <summary>
    /// Returns an empty string when there is no token, when the server refuses, or when the body
    /// does not parse; OpenPurchaseCheckout treats empty as "use the pricing page".
    /// </summary>
    public async Task<string> StartCheckoutFromLicense(string planCode = "addin-monthly")
    {
        if (cache is null || string.IsNullOrWhiteSpace(cache.LicenseToken))
        {
            return "";
        }

        var payload = serializer.Serialize(new
        {
            planCode
        });

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiBaseUrl}/api/checkout/start-from-license");
        // The license token is the only credential sent, as a bearer header.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cache.LicenseToken);
        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        // Transport exceptions are not caught here and reach the caller.
        using var response = await Http.SendAsync(request).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return "";
        }

        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        var checkout = Deserialize<CheckoutStartResponse>(json);
        return checkout?.Url ?? "";
    }

    public async Task<LicenseStatus> RefreshStatusIfDue()
    {
        if (cache is null || string.IsNullOrWhiteSpace(cache.LicenseToken))
        {
            return CurrentStatus();
        }

        // A NextCheckAt missing from the file keeps its default value, the minimum date, so such a
        // cache is due at once.
        if (cache.NextCheckAt > DateTimeOffset.UtcNow)
        {
            return CurrentStatus();
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{ApiBaseUrl}/api/licenses/status");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cache.LicenseToken);

            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            // Any non-success code, for example 401 or 500, marks the license inactive and
            // persists that.
            if (!response.IsSuccessStatusCode)
            {
                cache.IsActive = false;
                cache.Status = "License server rejected this installation";
                SaveCache(cache);
                return CurrentStatus();
            }

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var status = Deserialize<StatusResponse>(json);
            // When the body does not parse, the cache and its NextCheckAt stay unchanged, so the
            // next call asks the server again.
            if (status is not null)
            {
                cache.IsActive = status.IsActive;
                cache.Status = status.Status;
                cache.PlanCode = status.PlanCode;
                cache.LicenseKind = status.LicenseKind;
                cache.CustomerName = status.CustomerName;
                cache.CustomerEmail = status.CustomerEmail;
                cache.CustomerCompany = status.CustomerCompany;
                cache.LastPaymentAt = status.LastPaymentAt;
                cache.LastPaymentAmount = status.LastPaymentAmount;
                cache.LastPaymentCurrency = status.LastPaymentCurrency;
                cache.NextPaymentAt = status.NextPaymentAt;
                cache.ValidUntil = status.ValidUntil;
                // The server chooses when the next check is due.
                cache.NextCheckAt = status.NextCheckAt;
                SaveCache(cache);
            }
        }
        catch
        {
            // Offline add-ins keep the previous cached license state until the server can be reached.
            cache.NextCheckAt = DateTimeOffset.UtcNow.AddHours(6);
            // Pushing NextCheckAt six hours ahead stops each call from retrying; a failure at
            // 09:00 means no further attempt before 15:00.
            SaveCache(cache);
        }

        return CurrentStatus();
    }

    public async Task<LicenseStatus> RefreshStatus()
    {
        if (cache is null || string.IsNullOrWhiteSpace(cache.LicenseToken))
        {
            return CurrentStatus();
        }

        // Setting the check time to the minimum makes the due test pass, forcing a server round
        // trip.
        cache.NextCheckAt = DateTimeOffset.MinValue;
        return await RefreshStatusIfDue().ConfigureAwait(false);
    }

    /// <summary>
    /// Server deactivation must succeed before anything local is removed. A refusal returns false
    /// and keeps the license. Without a token, only the local state is cleared.
    /// </summary>
    public async Task<bool> RemoveLocalLicense()
    {
        if (cache is not null && !string.IsNullOrWhiteSpace(cache.LicenseToken))
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiBaseUrl}/api/licenses/deactivate");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cache.LicenseToken);
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }
        }

        // Clearing the field as well as the file makes later status checks report "Not activated"
        // at once.
        cache = null;
        if (File.Exists(cachePath))
        {
            File.Delete(cachePath);
        }

        return true;

    }

    public static void OpenPurchasePage()
    {
        // On .NET Framework, Process.Start with a URL goes through the shell, which opens it in
        // the default browser.
        Process.Start(PurchaseUrl);
    }

    public async Task OpenPurchaseCheckout()
    {
        var checkoutUrl = await StartCheckoutFromLicense().ConfigureAwait(false);
        // Falls back to the pricing page when no checkout URL came back.
        Process.Start(string.IsNullOrWhiteSpace(checkoutUrl) ? PurchaseUrl : checkoutUrl);
    }

    public void TrackActivity(ActivityLog activity)
    {
        if (cache is null || string.IsNullOrWhiteSpace(cache.LicenseToken))
        {
            return;
        }

        // The task is discarded, so the caller never waits. The token is captured now, so a later
        // cache change does not affect this request.
        _ = SendActivity(activity, cache.LicenseToken);
    }

    private async Task SendActivity(ActivityLog activity, string licenseToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiBaseUrl}/api/activity");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenseToken);
            request.Content = new StringContent(serializer.Serialize(activity), Encoding.UTF8, "application/json");
            // The response is only disposed and never inspected.
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
        }
        catch
        {
            // Activity logging must never block Excel processing.
        }
    }

    /// <summary>
    /// Any deserialization error becomes null, which callers treat as an unreadable or missing
    /// body.
    /// </summary>
    private T? Deserialize<T>(string json) where T : class
    {
        try
        {
            return serializer.Deserialize<T>(json);
        }
        catch
        {
            return null;
        }
    }

    private LicenseCache? LoadCache()
    {
        if (!File.Exists(cachePath))
        {
            return null;
        }

        return Deserialize<LicenseCache>(File.ReadAllText(cachePath));
    }

    private void SaveCache(LicenseCache value)
    {
        // The folder is created first because WriteAllText fails when the directory does not
        // exist.
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        // Overwrites the whole file each time.
        File.WriteAllText(cachePath, serializer.Serialize(value));
    }

    private void SaveActivatedLicense(string token, StatusResponse? serverStatus)
    {
        var status = serverStatus?.Status;
        // Without a server status, the license is stored as active with status "Active" and a next
        // check one day from now. When a status is present but lacks NextCheckAt, that field is
        // the minimum date, so the first refresh is due at once.
        cache = new LicenseCache
        {
            LicenseToken = token,
            IsActive = serverStatus?.IsActive ?? true,
            Status = string.IsNullOrWhiteSpace(status) ? "Active" : status,
            PlanCode = serverStatus?.PlanCode ?? "",
            LicenseKind = serverStatus?.LicenseKind ?? "",
            CustomerName = serverStatus?.CustomerName ?? "",
            CustomerEmail = serverStatus?.CustomerEmail ?? "",
            CustomerCompany = serverStatus?.CustomerCompany ?? "",
            LastPaymentAt = serverStatus?.LastPaymentAt,
            LastPaymentAmount = serverStatus?.LastPaymentAmount,
            LastPaymentCurrency = serverStatus?.LastPaymentCurrency ?? "",
            NextPaymentAt = serverStatus?.NextPaymentAt,
            ValidUntil = serverStatus?.ValidUntil,
            NextCheckAt = serverStatus?.NextCheckAt ?? DateTimeOffset.UtcNow.AddDays(1)
        };

        SaveCache(cache);
    }

    private static string InstallationFingerprint()
    {
        // The installation fingerprint is the SHA-256 hash of user name, machine name and hardware
        // UUID, joined by bars and Base64-encoded into 44 characters. It stays the same for one
        // user on one machine and changes if any of the three changes.
        var raw = $"{Environment.UserName}|{Environment.MachineName}|{MachineGuid()}";
        using var sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)));
    }

    private static string MachineGuid()
    {
        try
        {
            // Asks WMI for the system product UUID.
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
            foreach (System.Management.ManagementBaseObject value in searcher.Get())
            {
                // Only the first result is used.
                return Convert.ToString(value["UUID"]) ?? Environment.MachineName;
            }
        }
        catch
        {
            // Fall through to a less stable but still useful local identifier.
        }

        // Reached when the query returns no rows or throws.
        return Environment.MachineName;
    }

    /// <summary>
    /// A read-only snapshot built from the cache, with a message explaining why it is or is not
    /// active.
    /// </summary>
    internal sealed class LicenseStatus
    {
        public LicenseStatus(bool isActive, string message, DateTimeOffset? validUntil)
        {
            IsActive = isActive;
            Message = message;
            ValidUntil = validUntil;
        }

        public bool IsActive { get; }

        public string Message { get; }

        public DateTimeOffset? ValidUntil { get; }

        public string PlanCode { get; private set; } = "";

        public string LicenseKind { get; private set; } = "";

        public string CustomerName { get; private set; } = "";

        public string CustomerEmail { get; private set; } = "";

        public string CustomerCompany { get; private set; } = "";

        public DateTimeOffset? LastPaymentAt { get; private set; }

        public long? LastPaymentAmount { get; private set; }

        public string LastPaymentCurrency { get; private set; } = "";

        public DateTimeOffset? NextPaymentAt { get; private set; }

        /// <summary>
        /// The plan code comparison ignores case, so "Addin-Trial" also counts as a trial.
        /// </summary>
        public bool IsTrial => PlanCode.Equals("addin-trial", StringComparison.OrdinalIgnoreCase);

        public static LicenseStatus Inactive(string message)
        {
            return new LicenseStatus(false, message, null);
        }

        /// <summary>
        /// Copies the customer and payment fields from the cache. The active flag and message come
        /// from the caller, so CurrentStatus decides them.
        /// </summary>
        public static LicenseStatus FromCache(bool isActive, string message, LicenseCache cache)
        {
            return new LicenseStatus(isActive, message, cache.ValidUntil)
            {
                PlanCode = cache.PlanCode,
                LicenseKind = cache.LicenseKind,
                CustomerName = cache.CustomerName,
                CustomerEmail = cache.CustomerEmail,
                CustomerCompany = cache.CustomerCompany,
                LastPaymentAt = cache.LastPaymentAt,
                LastPaymentAmount = cache.LastPaymentAmount,
                LastPaymentCurrency = cache.LastPaymentCurrency,
                NextPaymentAt = cache.NextPaymentAt
            };
        }
    }

    /// <summary>
    /// The shape persisted to the license file; property names become JSON keys, so renaming one
    /// makes existing files lose that value on load.
    /// </summary>
    internal sealed class LicenseCache
    {
        public string LicenseToken { get; set; } = "";

        public bool IsActive { get; set; }

        public string Status { get; set; } = "";

        public string PlanCode { get; set; } = "";

        public string LicenseKind { get; set; } = "";

        public string CustomerName { get; set; } = "";

        public string CustomerEmail { get; set; } = "";

        public string CustomerCompany { get; set; } = "";

        public DateTimeOffset? LastPaymentAt { get; set; }

        public long? LastPaymentAmount { get; set; }

        public string LastPaymentCurrency { get; set; } = "";

        public DateTimeOffset? NextPaymentAt { get; set; }

        public DateTimeOffset? ValidUntil { get; set; }

        /// <summary>
        /// Non-nullable, so a missing value loads as the minimum date.
        /// </summary>
        public DateTimeOffset NextCheckAt { get; set; }
    }

    /// <summary>
    /// Serialized whole as the body of each activity request.
    /// </summary>
    internal sealed class ActivityLog
    {
        public string EventType { get; set; } = "";

        public string Operation { get; set; } = "";

        public string Summary { get; set; } = "";

        public string Outcome { get; set; } = "";

        public bool? Success { get; set; }

        public string Taxonomy { get; set; } = "";

        public string TaxonomyVersion { get; set; } = "";

        public string Entrypoint { get; set; } = "";

        public string WorkbookName { get; set; } = "";

        public string ExceptionType { get; set; } = "";

        public string ExceptionMessage { get; set; } = "";

        public string ExceptionStackTrace { get; set; } = "";

        /// <summary>
        /// Any object placed here is serialized as nested JSON.
        /// </summary>
        public object? Details { get; set; }
    }

    /// <summary>
    /// Body returned by the activation endpoint, including on failure, where only Message is used.
    /// </summary>
    private sealed class ActivationResponse
    {
        public bool Success { get; set; }

        public string Message { get; set; } = "";

        public string? LicenseToken { get; set; }

        public StatusResponse? Status { get; set; }
    }

    /// <summary>
    /// Server view of a license; RefreshStatusIfDue and SaveActivatedLicense copy its fields into
    /// LicenseCache one by one.
    /// </summary>
    private sealed class StatusResponse
    {
        public bool IsActive { get; set; }

        public string PlanCode { get; set; } = "";

        public string LicenseKind { get; set; } = "";

        public string Status { get; set; } = "";

        public string CustomerName { get; set; } = "";

        public string CustomerEmail { get; set; } = "";

        public string CustomerCompany { get; set; } = "";

        public DateTimeOffset? LastPaymentAt { get; set; }

        public long? LastPaymentAmount { get; set; }

        public string LastPaymentCurrency { get; set; } = "";

        public DateTimeOffset? NextPaymentAt { get; set; }

        public DateTimeOffset? ValidUntil { get; set; }

        /// <summary>
        /// Non-nullable, so a response without it reads as the minimum date and makes the next
        /// refresh due at once.
        /// </summary>
        public DateTimeOffset NextCheckAt { get; set; }
    }

    /// <summary>
    /// Outcome handed to the caller of StartTrial, combining trial creation, email delivery and a
    /// display message.
    /// </summary>
    internal sealed class TrialStartResult
    {
        public TrialStartResult(bool created, bool emailSent, string message)
        {
            Created = created;
            EmailSent = emailSent;
            Message = message;
        }

        public bool Created { get; }

        public bool EmailSent { get; }

        public string Message { get; }
    }

    /// <summary>
    /// Body returned by the trial endpoint on success.
    /// </summary>
    private sealed class TrialStartResponse
    {
        public bool Created { get; set; }

        public bool EmailSent { get; set; }

        public string EmailError { get; set; } = "";

        public string? LicenseToken { get; set; }

        public string LicenseId { get; set; } = "";

        public StatusResponse? Status { get; set; }
    }

    /// <summary>
    /// Body of a successful checkout start; only the URL is read.
    /// </summary>
    private sealed class CheckoutStartResponse
    {
        public string Url { get; set; } = "";
    }

    /// <summary>
    /// Problem-style error body read when starting a trial fails.
    /// </summary>
    private sealed class ProblemResponse
    {
        public string Title { get; set; } = "";

        public string Detail { get; set; } = "";
    }
}
