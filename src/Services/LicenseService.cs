using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ClipboardPro.Services
{
    public class LicenseStatus
    {
        public bool IsLicensed { get; set; }
        public string? Plan { get; set; }
        public string? LicenseType { get; set; }
        public string? KeyPreview { get; set; }
        public string? Email { get; set; }
        public TimeSpan TrialRemaining { get; set; }
        public bool TrialExpired { get; set; }
    }

    /// <summary>
    /// The licence server's answer, read from its JSON.
    /// </summary>
    public class ValidationResult
    {
        public bool Valid { get; set; }
        public string Message { get; set; } = string.Empty;
        public bool CanRequestTransfer { get; set; }
        public bool TransferPending { get; set; }
        public bool TransferRequestSubmitted { get; set; }
        public string? Plan { get; set; }
        public string? LicenseType { get; set; }
    }

    public class PendingTransfer
    {
        public string Key { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
    }

    /// <summary>
    /// Activates and transfers licences through the licence server, whose address is read from the
    /// LICENSE_SERVER_URL environment variable. A licence is stored in the data folder only when the
    /// server answers valid; without one, the trial decides.
    /// </summary>
    public class LicenseService
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
        private static string ServerUrl => Environment.GetEnvironmentVariable("LICENSE_SERVER_URL") ?? "http://127.0.0.1:5080/";
        private static string LicensePath => Path.Combine(StorageService.DataFolder, "license.json");
        private static string PendingTransferPath => Path.Combine(StorageService.DataFolder, "pending_transfer.json");

        private class StoredLicense
        {
            public string Key { get; set; } = string.Empty;
            public string Email { get; set; } = string.Empty;
            public string? Plan { get; set; }
            public string? LicenseType { get; set; }
        }

        public static string GetMachineId()
            => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)))[..16];

        public LicenseStatus GetLicenseStatus()
        {
            var stored = Read<StoredLicense>(LicensePath);
            if (stored != null)
                return new LicenseStatus
                {
                    IsLicensed = true,
                    Plan = stored.Plan,
                    LicenseType = stored.LicenseType,
                    KeyPreview = "…" + stored.Key[^Math.Min(4, stored.Key.Length)..],
                    Email = stored.Email,
                };
            TimeSpan remaining = new TrialService().GetTrialRemaining();
            return new LicenseStatus { TrialRemaining = remaining, TrialExpired = remaining == TimeSpan.Zero };
        }

        public async Task<ValidationResult> ActivateLicenseAsync(string key, string email)
            => StoreWhenValid(await PostAsync("activate", key, email), key, email);

        public async Task<ValidationResult> RefreshTransferStatusAsync(string key, string email)
            => StoreWhenValid(await PostAsync("transfer/status", key, email), key, email);

        public async Task<ValidationResult> RequestTransferAsync(string key, string email)
        {
            var result = await PostAsync("transfer/request", key, email);
            if (result.TransferRequestSubmitted)
                Write(PendingTransferPath, new PendingTransfer { Key = key, Email = email });
            return result;
        }

        public PendingTransfer? ReadPendingTransferCache() => Read<PendingTransfer>(PendingTransferPath);

        public void DeletePendingTransferCache() => File.Delete(PendingTransferPath);

        public void DeactivateLicense() => File.Delete(LicensePath);

        private static ValidationResult StoreWhenValid(ValidationResult result, string key, string email)
        {
            if (result.Valid)
                Write(LicensePath, new StoredLicense { Key = key, Email = email, Plan = result.Plan, LicenseType = result.LicenseType });
            return result;
        }

        /// <summary>
        /// Posts key, e-mail and machine id. Any failure, from the network to an answer that is not
        /// the expected JSON, comes back as an invalid result with the error in Message.
        /// </summary>
        private static async Task<ValidationResult> PostAsync(string path, string key, string email)
        {
            try
            {
                using var response = await Http.PostAsJsonAsync(ServerUrl.TrimEnd('/') + "/" + path, new { key, email, machineId = GetMachineId() });
                var result = await response.Content.ReadFromJsonAsync<ValidationResult>() ?? new ValidationResult();
                result.Message ??= response.ReasonPhrase ?? string.Empty;
                return result;
            }
            catch (Exception ex)
            {
                return new ValidationResult { Message = ex.Message };
            }
        }

        private static T? Read<T>(string path) where T : class
            => File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null;

        private static void Write<T>(string path, T value)
        {
            Directory.CreateDirectory(StorageService.DataFolder);
            File.WriteAllText(path, JsonSerializer.Serialize(value));
        }
    }
}
