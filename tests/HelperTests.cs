/*
 * Tests Helper against stub programs and a local certificate server instead of the real system
 * tools. CertificateServer starts a stub process that serves tests/data and waits until port 443
 * accepts connections, and xUnit shares one instance across the test class. Before each test, the
 * constructor switches to a fresh temporary working directory, puts the stubs folder first on PATH
 * and rewrites the system hosts file with two known lines. Commands reads commands.log from that
 * directory, and the tests compare its lines with the expected netsh and certutil commands.
 * Parallel runs are disabled because PATH, the current directory and the hosts file are shared by
 * the whole process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace norraNor.Tests
{
    public class CertificateServer : IDisposable
    {
        /// <summary>
        /// Four levels above the assembly's base directory; the stubs and tests/data folders are
        /// resolved from here.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        private readonly Process server;

        public CertificateServer()
        {
            server = Process.Start(Path.Combine(Root, "stubs/certificate-server"), Path.Combine(Root, "tests/data"));
            // Polls up to 100 times, 200 ms apart (about 20 seconds), and returns on the first
            // connection that succeeds.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", 443).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(200);
                }
            }
            // Reached only when every connection attempt failed.
            throw new TimeoutException("The certificate server did not start.");
        }

        public void Dispose()
        {
            server.Kill();
        }
    }

    public class HelperTests : IClassFixture<CertificateServer>
    {
        private const string DefaultPassword = "<certificate-password>";
        /// <summary>
        /// The quote and backslash check that the password reaches the logged command unchanged.
        /// </summary>
        private const string SitePassword = "si\"te\\";
        private static readonly string DefaultPfx = Path.Combine(CertificateServer.Root, "tests/data/download/cert.pfx");
        private static readonly string SitePfx = Path.Combine(CertificateServer.Root, "tests/data/site.pfx");
        /// <summary>
        /// The constructor overwrites this file before every test, so each test starts from the
        /// same two lines.
        /// </summary>
        private readonly string hostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers\\etc\\hosts");
        private readonly Helper helper = new Helper();

        public HelperTests()
        {
            // A new folder per test means commands.log is absent until a command runs.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
            string stubs = Path.Combine(CertificateServer.Root, "stubs");
            string path = Environment.GetEnvironmentVariable("PATH");
            // The constructor runs for every test and PATH persists in the process, so the prefix
            // is added only once.
            if (!path.StartsWith(stubs))
                Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
            File.WriteAllLines(hostsPath, new[] { "# hosts", "10.0.0.1 other.example" });
        }

        private static string[] Commands()
        {
            // Returns an empty array when nothing ran, so Single and Equal fail with a clear
            // mismatch.
            return File.Exists("commands.log") ? File.ReadAllLines("commands.log") : new string[0];
        }

        private static string SslCert(int port, string pfx, string password)
        {
            // Ends at "appid={" because the GUID that follows changes between runs; the thumbprint
            // comes from loading the same pfx with the same password.
            return "netsh http add sslcert ipport=0.0.0.0:" + port + " certhash=" + new X509Certificate2(pfx, password).Thumbprint + " appid={";
        }

        [Fact]
        public void AllowEveryoneAndRevokeEveryoneReserveAndRemoveTheUrl()
        {
            Assert.True(helper.AllowEveryone(8443, "/service"));
            Assert.True(helper.AllowEveryone(8080, "/plain", false));
            Assert.True(helper.RevokeEveryone(8443, "/service"));
            Assert.Equal(new[]
            {
                "netsh http add urlacl url=HTTPS://+:8443/service user=Everyone",
                "netsh http add urlacl url=HTTP://+:8080/plain user=Everyone",
                "netsh http delete urlacl url=HTTPS://+:8443/service"
            }, Commands());
        }

        [Fact]
        public void EndpointWithSpaceOrQuoteIsRefusedAndNothingRuns()
        {
            Assert.Throws<ArgumentException>(() => helper.AllowEveryone(8443, "/a b"));
            Assert.Throws<ArgumentException>(() => helper.RevokeEveryone(8443, "/a\"b"));
            Assert.False(File.Exists("commands.log"));
        }

        [Fact]
        public void BindCertificateBindsTheThumbprintAndRefusesAWrongPassword()
        {
            Assert.True(helper.BindCertificate(8443, SitePfx, SitePassword));
            string line = Assert.Single(Commands());
            Assert.StartsWith(SslCert(8443, SitePfx, SitePassword), line);
            // The text from the first '{' to the end of the line must parse as a GUID.
            Assert.True(Guid.TryParse(line.Substring(line.IndexOf('{')), out _));
            // A wrong password surfaces as a cryptographic error when the pfx is loaded.
            Assert.ThrowsAny<CryptographicException>(() => helper.BindCertificate(8443, SitePfx, "wrong"));
        }

        [Fact]
        public void DeleteCertificateRemovesTheBinding()
        {
            Assert.True(helper.DeleteCertificate(8443));
            Assert.Equal(new[] { "netsh http delete sslcert ipport=0.0.0.0:8443" }, Commands());
        }

        [Fact]
        public void InstallRunsEveryStepAndKeepsOtherHostsEntries()
        {
            Assert.True(helper.Install(8443, SitePfx, SitePassword, "site.example", "/site"));
            string[] commands = Commands();
            Assert.Equal(new[]
            {
                "netsh http delete urlacl url=HTTPS://+:8443/site",
                "netsh http delete sslcert ipport=0.0.0.0:8443",
                "certutil.exe -p " + SitePassword + " -importpfx " + SitePfx,
                "netsh http add urlacl url=HTTPS://+:8443/site user=Everyone"
            }, commands.Where((c, i) => i != 3));
            Assert.StartsWith(SslCert(8443, SitePfx, SitePassword), commands[3]);
            // The added hosts line ends with two spaces, and earlier lines stay in place.
            Assert.Equal(new[] { "# hosts", "10.0.0.1 other.example", "127.0.0.1 site.example  " }, File.ReadAllLines(hostsPath));
        }

        [Fact]
        public void WebInstallDownloadsFromItsUrl()
        {
            Assert.True(helper.WebInstall(8443, "https://certificates.example/site.pfx", SitePassword));
            string[] commands = Commands();
            string import = commands[2];
            Assert.StartsWith("certutil.exe -p " + SitePassword + " -importpfx ", import);
            Assert.Equal(File.ReadAllBytes(SitePfx), File.ReadAllBytes(import.Substring(import.IndexOf(" -importpfx ") + 12)));
            Assert.Contains(commands, c => c.StartsWith(SslCert(8443, SitePfx, SitePassword)));
            Assert.ThrowsAny<CryptographicException>(() => helper.WebInstall(8443, "https://certificates.example/site.pfx", "wrong"));
        }

        [Fact]
        public void WebInstallFallsBackToTheFixedAddress()
        {
            // missing.pfx is not served, so the binding must use the default download's
            // certificate and password.
            Assert.True(helper.WebInstall(8443, "https://certificates.example/missing.pfx", DefaultPassword));
            Assert.Contains(Commands(), c => c.StartsWith(SslCert(8443, DefaultPfx, DefaultPassword)));
        }

        [Fact]
        public void WebInstallDefaultInstallsTheBuiltInCertificate()
        {
            Assert.True(helper.WebInstallDefault(8443));
            string[] commands = Commands();
            Assert.Contains(commands, c => c.StartsWith(SslCert(8443, DefaultPfx, DefaultPassword)));
            Assert.Contains("netsh http add urlacl url=HTTPS://+:8443/brireNexKeycardServiceLib user=Everyone", commands);
            // The default install writes its own host name in the same trailing-space format.
            Assert.Equal(new[] { "# hosts", "10.0.0.1 other.example", "127.0.0.1 interface.example  " }, File.ReadAllLines(hostsPath));
        }

        [Fact]
        public void AddEntryInHostFileAppendsAnEntryOnce()
        {
            Assert.True(helper.AddEntryInHostFile("127.0.0.1", "site.example"));
            // A second call with the same entry still returns true but adds no line.
            Assert.True(helper.AddEntryInHostFile("127.0.0.1", "site.example"));
            Assert.Equal(new[] { "# hosts", "10.0.0.1 other.example", "127.0.0.1 site.example  " }, File.ReadAllLines(hostsPath));
        }

        [Fact]
        public void CleanHostFileRemovesOnlyItsEntriesAndFailsWithoutAHostsFile()
        {
            File.AppendAllLines(hostsPath, new[] { "127.0.0.1 old.example  " });
            Assert.True(helper.CleanHostFile());
            Assert.Equal(new[] { "# hosts", "10.0.0.1 other.example" }, File.ReadAllLines(hostsPath));
            File.Delete(hostsPath);
            // With the hosts file deleted, CleanHostFile reports failure instead of throwing.
            Assert.False(helper.CleanHostFile());
        }
    }
}
