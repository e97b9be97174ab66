using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ClipboardPro.Services;
using Xunit;

namespace ClipboardPro.Tests
{
    /// <summary>
    /// Starts the licence server stand-in from stubs/ on a free loopback port for the tests that
    /// need it, and stops it afterwards.
    /// </summary>
    public sealed class LicenseServerFixture : IDisposable
    {
        /// <summary>
        /// Handle of the dotnet run process; Dispose ends it together with its child processes.
        /// </summary>
        private readonly Process _server;
        public string Url { get; }

        public LicenseServerFixture()
        {
            // The port is picked before the process starts so Url is known up front and can be
            // passed as the script's argument.
            int port = FreePort();
            Url = $"http://127.0.0.1:{port}/";
            string root = AppContext.BaseDirectory;
            // Walks up from the build output folder until a parent holds stubs/LicenseServer.cs;
            // at the filesystem root GetDirectoryName gives null and the constructor throws.
            while (!File.Exists(Path.Combine(root, "stubs", "LicenseServer.cs")))
                root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("stubs/LicenseServer.cs not found");
            _server = Process.Start(new ProcessStartInfo("dotnet", $"run {Path.Combine(root, "stubs", "LicenseServer.cs")} -- {port}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            // The first run compiles the stand-in; wait until it answers on its port.
            var deadline = DateTime.UtcNow.AddMinutes(3);
            // A successful TCP connect returns from the constructor; the exception filter retries
            // every 500 ms only while the three-minute deadline holds and the process is alive,
            // otherwise the SocketException escapes and the fixture fails.
            while (true)
            {
                try { using var client = new TcpClient("127.0.0.1", port); return; }
                catch (SocketException) when (DateTime.UtcNow < deadline && !_server.HasExited) { Thread.Sleep(500); }
            }
        }

        /// <summary>
        /// Binding to port 0 lets the operating system choose an unused port; the listener is
        /// stopped right away so the caller can bind it.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose() => _server.Kill(true);
    }

    public class LicenseServiceTests : TestDataFolder, IClassFixture<LicenseServerFixture>
    {
        private readonly LicenseServerFixture _server;

        /// <summary>
        /// xUnit hands the same fixture to every test in this class, so the server is started once.
        /// </summary>
        public LicenseServiceTests(LicenseServerFixture server) => _server = server;

        [Fact]
        public async Task TheServerStandInRefusesActivationAndTransferAndNothingIsStored()
        {
            Environment.SetEnvironmentVariable("LICENSE_SERVER_URL", _server.Url);
            var service = new LicenseService();

            foreach (var result in new[]
            {
                await service.ActivateLicenseAsync("ABCD-EFGH", "user@example.com"),
                await service.RequestTransferAsync("ABCD-EFGH", "user@example.com"),
                await service.RefreshTransferStatusAsync("ABCD-EFGH", "user@example.com"),
            })
            {
                Assert.False(result.Valid);
                Assert.False(result.TransferRequestSubmitted);
                Assert.Contains("Refused", result.Message);
            }
            // After the refusals nothing may have been stored: no licence and no pending transfer.
            Assert.False(service.GetLicenseStatus().IsLicensed);
            Assert.Null(service.ReadPendingTransferCache());
        }

        [Fact]
        public async Task AnUnreachableServerGivesTheErrorInMessage()
        {
            // FreePort returns a port nobody listens on, so the connection is refused.
            Environment.SetEnvironmentVariable("LICENSE_SERVER_URL", $"http://127.0.0.1:{LicenseServerFixture.FreePort()}/");
            var service = new LicenseService();

            var result = await service.ActivateLicenseAsync("ABCD-EFGH", "user@example.com");

            Assert.False(result.Valid);
            Assert.False(string.IsNullOrEmpty(result.Message));
            Assert.False(service.GetLicenseStatus().IsLicensed);
        }

        [Fact]
        public void AFreshInstallIsInTrialWithTimeLeft()
        {
            var status = new LicenseService().GetLicenseStatus();

            Assert.False(status.IsLicensed);
            Assert.False(status.TrialExpired);
            // A fresh install starts the trial on first read, so the remaining time is within a
            // minute of the full length.
            Assert.True(status.TrialRemaining > TrialService.TrialLength - TimeSpan.FromMinutes(1));
            Assert.True(new TrialService().GetTrialPercentUsed() < 5);
            Assert.Null(new LicenseService().ReadPendingTransferCache());
        }

        [Fact]
        public void ATrialStartedLongerAgoThanItsLengthHasExpired()
        {
            // One hour past the full length, so the trial is over by a clear margin.
            RecordTrialStart(DateTime.UtcNow - TrialService.TrialLength - TimeSpan.FromHours(1));

            var status = new LicenseService().GetLicenseStatus();

            Assert.True(status.TrialExpired);
            // Remaining time stops at zero and the percentage at 100 instead of going past them.
            Assert.Equal(TimeSpan.Zero, status.TrialRemaining);
            Assert.Equal(100, new TrialService().GetTrialPercentUsed());
        }

        [Fact]
        public void ADamagedTrialRecordCountsAsExpired()
        {
            Directory.CreateDirectory(StorageService.DataFolder);
            // An unreadable record must count as expired rather than start a new trial.
            File.WriteAllText(Path.Combine(StorageService.DataFolder, "trial.dat"), "garbage");

            Assert.True(new LicenseService().GetLicenseStatus().TrialExpired);
        }
    }
}
