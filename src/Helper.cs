/*
 * Sets up a local HTTPS endpoint on Windows by running netsh and certutil as child processes and
 * editing the system hosts file. Install and WebInstall run the same ordered sequence: remove the
 * old URL reservation and SSL binding, import the certificate, bind it to the port, reserve the
 * URL for Everyone, and map the domain to 127.0.0.1. WebInstall first downloads the .pfx to the
 * temp folder. Command arguments are built as strings, so endpoint text is checked for spaces and
 * quotes, and certutil arguments are quoted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace norraNor
{
    public class Helper
    {
        public bool AllowEveryone(int port, string endPoint_afterPort_withSlash, bool isHTTPS = true)
        {
            try
            {
                // Rejecting spaces and quotes keeps the endpoint from splitting into extra netsh
                // arguments. A null endpoint passes and then adds nothing to the URL.
                ValidateUrlPart(endPoint_afterPort_withSlash);
                string urlType = "HTTP";
                if (isHTTPS)
                {
                    urlType = "HTTPS";
                }
                Execute("netsh", "http add urlacl url=" + urlType + "://+:" + Convert.ToString(port) + endPoint_afterPort_withSlash + " user=Everyone");
                Console.WriteLine("command :netsh http add urlacl url=" + urlType + "://+:" + Convert.ToString(port) + endPoint_afterPort_withSlash + " user=Everyone");
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Removes the reservation made by AllowEveryone; the scheme, port and path must match it
        /// exactly.
        /// </summary>
        public bool RevokeEveryone(int port, string endPoint_afterPort_withSlash, bool isHTTPS = true)
        {
            try
            {
                ValidateUrlPart(endPoint_afterPort_withSlash);
                string urlType = "HTTP";
                if (isHTTPS)
                {
                    urlType = "HTTPS";
                }
                Execute("netsh", "http delete urlacl url=" + urlType + "://+:" + Convert.ToString(port) + endPoint_afterPort_withSlash);
                Console.WriteLine("command :netsh http delete urlacl url=" + urlType + "://+:" + Convert.ToString(port) + endPoint_afterPort_withSlash);
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Loads the .pfx only to read its thumbprint, then binds that hash to every IPv4 address
        /// on the port.
        /// </summary>
        public bool BindCertificate(int port, string certificate_path, string certificate_password = "")
        {
            try
            {
                Console.WriteLine(certificate_path);
                X509Certificate2 certificate = new X509Certificate2(certificate_path, certificate_password);
                // The tripled braces produce literal braces around a fresh GUID, e.g.
                // appid={0f8c...}, so each call registers a new application id.
                string arguments = string.Format("http add sslcert ipport=0.0.0.0:{0} certhash={1} appid={{{2}}}",
                    port, certificate.Thumbprint, Guid.NewGuid());
                Console.WriteLine("command :netsh " + arguments);
                Execute("netsh", arguments);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw;
            }
        }
        public bool DeleteCertificate(int port)
        {
            try
            {
                // Execute does not read the exit code, so deleting a binding that does not exist
                // still returns true.
                Execute("netsh", "http delete sslcert ipport=0.0.0.0:" + port);
                Console.WriteLine("command :netsh http delete sslcert ipport = 0.0.0.0:" + port);
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Passes a fixed certificate address, password and domain to WebInstall.
        /// </summary>
        public bool WebInstallDefault(int port, string endPoint_afterPort_withSlash = "/brireNexKeycardServiceLib")
        {
            try
            {
                WebInstall(port, "https://certificates.example/download/cert.pfx", "<certificate-password>", "interface.example", endPoint_afterPort_withSlash);
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Clears the URL reservation before the download; the port binding is cleared later, just
        /// before the new certificate is imported.
        /// </summary>
        public bool WebInstall(int port, string certificate_url, string certificate_pass = "", string domain = "interface.example", string endPoint_afterPort_withSlash = "/brireNexKeycardServiceLib")
        {
            try
            {
                RevokeEveryone(port, endPoint_afterPort_withSlash);
                // The GUID in the file name keeps repeated runs from colliding in the temp folder.
                string certificate_path = "ezeeintcert_temp_" + Guid.NewGuid().ToString() + ".pfx";

                // OR-ing adds TLS 1.2 while keeping whatever protocols are already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                WebClient client = new WebClient();

                certificate_path = Path.Combine(Path.GetTempPath(), certificate_path);
                try
                {
                    // The download uses certificate_url; if it fails, the fixed address is tried.
                    client.DownloadFile(certificate_url, certificate_path);
                }
                catch (Exception)
                {
                    try
                    {
                        string defaultURL = "https://certificates.example/download/cert.pfx";
                        client.DownloadFile(defaultURL, certificate_path);
                    }
                    catch (Exception ex)
                    {
                        // A failed download shows a message and stops the setup.
                        MessageBox.Show(ex.Message);
                        throw;
                    }
                }
                client.Dispose();
                try
                {
                    // Same order as Install, using the downloaded file as the certificate path.
                    DeleteCertificate(port);
                    AddCertificate_UsingCmd(certificate_path, certificate_pass);
                    BindCertificate(port, certificate_path, certificate_pass);
                    AllowEveryone(port, endPoint_afterPort_withSlash);
                    CleanHostFile();
                    AddEntryInHostFile("127.0.0.1", domain);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    throw;
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Removing the reservation and binding first means the add commands below start with
        /// nothing already registered for this port and path. The certificate is imported before
        /// binding because netsh refers to it only by thumbprint.
        /// </summary>
        public bool Install(int port, string certificate_path = "cert.pfx", string certificate_pass = "", string domain = "interface.example", string endPoint_afterPort_withSlash = "/brireNexKeycardServiceLib")
        {
            try
            {
                RevokeEveryone(port, endPoint_afterPort_withSlash);
                DeleteCertificate(port);
                AddCertificate_UsingCmd(certificate_path, certificate_pass);
                BindCertificate(port, certificate_path, certificate_pass);
                AllowEveryone(port, endPoint_afterPort_withSlash);
                // CleanHostFile runs before the entry is added, so the domain ends up as the only
                // entry written by this class.
                CleanHostFile();
                AddEntryInHostFile("127.0.0.1", domain);

                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private bool AddCertificate_UsingCmd(string certificate_path, string certificate_pass)
        {
            try
            {
                // Imports the .pfx with certutil. Both values are quoted, so a password or path
                // containing spaces stays one argument each.
                Execute("certutil.exe", "-p " + QuoteArgument(certificate_pass) + " -importpfx " + QuoteArgument(certificate_path));
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }
        private void AddCertificate(string certificate_path, string certificate_pass)
        {
            try
            {
                // Get the certificate to install.
                X509Certificate2 certificate = new X509Certificate2(certificate_path);

                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);

                X509Certificate2 ExistingCert = store.Certificates.OfType<X509Certificate2>().FirstOrDefault(cert => cert.Thumbprint == certificate.Thumbprint);
                if (ExistingCert == null)
                {
                    X509Certificate2Collection collection = new X509Certificate2Collection();
                    collection.Import(certificate_path, "", X509KeyStorageFlags.MachineKeySet);
                    store.AddRange(collection);
                }
                else
                {
                    // Certificate already exists.
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        public bool AddEntryInHostFile(string IpAddress, string URL, string Key = "")
        {
            try
            {
                string hostFileContent = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers\\etc\\hosts"));
                if (!hostFileContent.Contains(string.Format("{0} {1}  {2}", IpAddress, URL, Key)))
                {
                    using (StreamWriter sw = File.AppendText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers\\etc\\hosts")))
                    {
                        sw.WriteLine(string.Format("{0} {1}  {2}", IpAddress, URL, Key));
                    }
                }
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }
        public bool CleanHostFile()
        {
            try
            {
                string[] hostFileContent = File.ReadAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers\\etc\\hosts"));
                List<string> lines = new List<string>();
                foreach (string line in hostFileContent)
                {
                    // Only entries in the "IP URL  Key" form that AddEntryInHostFile writes are
                    // removed; comments and other entries are kept. Any failure gives false
                    // instead of throwing.
                    string[] parts = line.Split(' ');
                    if (line.StartsWith("#") || parts.Length != 4 || parts[2] != "")
                        lines.Add(line);
                }
                // The file is rewritten in full, so an entry added by another process between the
                // read and this write would be lost.
                File.WriteAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers\\etc\\hosts"), lines.ToArray());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Runs a program without a shell or window and waits for it to exit. A missing program
        /// makes Start throw, which reaches the caller.
        /// </summary>
        private void Execute(string command, string args)
        {
            try
            {
                Process process = new Process();

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = command;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                startInfo.CreateNoWindow = true;
                process.StartInfo = startInfo;
                startInfo.Arguments = args;

                process.Start();
                // Reading standard output to the end before WaitForExit stops the child from
                // blocking on a full output pipe. The lines themselves are discarded.
                while (!process.StandardOutput.EndOfStream)
                {
                    process.StandardOutput.ReadLine();
                }

                process.WaitForExit();
                process.Dispose();
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Wraps a value in double quotes using Windows argument-parsing rules, so backslashes
        /// count only when they precede a quote. For example, a\"b becomes "a\\\"b" (three
        /// backslashes), and C:\dir\ becomes "C:\dir\\" so the final backslash does not escape the
        /// closing quote. A null value gives "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? "")
            {
                // Backslashes are counted rather than written, because how many to emit depends on
                // the next character.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes sit just before the closing quote, so they are doubled.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
        private static void ValidateUrlPart(string value)
        {
            if (value != null && value.Any(c => char.IsWhiteSpace(c) || c == '"'))
                throw new ArgumentException("The endpoint must not contain spaces or quotes.");
        }
    }
}
