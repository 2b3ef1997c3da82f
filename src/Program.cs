using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TorneRen
{
    class Program
    {
        /// <summary>
        /// Collects every line also printed to the console, so that output.txt mirrors the console
        /// output.
        /// </summary>
        static StringBuilder finalOutput = new StringBuilder();

        static async Task Main(string[] args)
        {
            // The Local\ prefix scopes this mutex to the current logon session, and it stays held
            // until Main returns because of the using declaration. A second copy in the same
            // session exits here before doing any work.
            using var singleInstanceMutex = new Mutex(true, @"Local\TorneRen_SingleInstance", out bool createdNewInstance);
            if (!createdNewInstance)
            {
                // Only a copy started without arguments shows a message box. A command-line call
                // made while another copy runs just returns, writing no output.txt and setting no
                // exit code.
                if (args.Length == 0)
                {
                    Application.EnableVisualStyles();
                    MessageBox.Show("TorneRen este deja pornit.", "TorneRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }

            if (args.Length == 0)
            {
                ApplicationConfiguration.Initialize();
                Application.Run(new MainForm());
                return;
            }

            // --test-batch is checked before Arguments is built, so its positional arguments never
            // pass through that parser.
            if (args.Length > 0 && args[0] == "--test-batch")
            {
                await SendTestBatch(args);
                return;
            }

            Arguments arguments = new Arguments(args);

            if (args.Length > 0 && args[0] == "--print-all-certs")
            {
                PrintAllCerts();
                return;
            }

            if (args.Length > 0 && args[0] == "--unzip")
            {
                unzip(arguments.zipFile, arguments.unzipDir);
                File.WriteAllText("output.txt", finalOutput.ToString());
                return;
            }

            var handler = new HttpClientHandler();
            // With --xmltofile no certificate is looked up and the handler sends no client
            // certificate. Every other mode needs a matching certificate and stops with
            // [CERT_ERROR] if none is found.
            if (args.Length > 0 && args[0] != "--xmltofile")
            {
                X509Certificate2? cert = GetCertificate(arguments.certIssuerKeyword);
                if (cert == null)
                {
                    finalOutput.AppendLine("[CERT_ERROR] Certificate not found.");
                    Console.WriteLine("[CERT_ERROR] Certificate not found.");
                    File.WriteAllText("output.txt", finalOutput.ToString());
                    store?.Close();
                    return;
                }
                handler.ClientCertificates.Add(cert);
            }
            using var client = new HttpClient(handler);
            if (arguments.httpMethod == "GET")
            {
                // An empty zipFile means the reply is read as text into the log. Otherwise the raw
                // body is streamed to that path.
                if (arguments.zipFile == "")
                    await TrySendGETRequest(client, arguments.url);
                else
                    await TrySendGETZIPRequest(client, arguments.url, arguments.zipFile);
            }
            else if (arguments.httpMethod == "POST")
            {
                finalOutput.AppendLine($"[FILE]{arguments.xmlFile}");
                Console.WriteLine("[FILE]" + arguments.xmlFile);
                // With no pdfFile the XML is uploaded as application/xml. With a pdfFile the same
                // XML is posted as text/plain, and the reply body is saved as the PDF.
                if (arguments.pdfFile == "")
                {
                    ByteArrayContent xmlContent = LoadXml(arguments.xmlFile, "application/xml");
                    await TrySendPOSTRequest(client, arguments.url, xmlContent);
                }
                else
                {
                    ByteArrayContent xmlContent = LoadXml(arguments.xmlFile, "text/plain");
                    await TrySendPOSTPdfRequest(client, arguments.url, xmlContent, arguments.pdfFile);
                }
            }
            // output.txt is written to the current working directory and replaces the earlier
            // contents on every run. The text between [RESP_START] and [RESP_END] is the reply
            // body.
            File.WriteAllText("output.txt", finalOutput.ToString());
            store?.Close();
        }

        private static async Task SendTestBatch(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: TorneRen.exe --test-batch <certificate issuer keyword> <xml-file> [xml-file ...]");
                Environment.ExitCode = 2;
                return;
            }

            string issuerKeyword = args[1];
            string[] xmlFiles = args.Skip(2).ToArray();
            foreach (string xmlFile in xmlFiles)
            {
                // Every file is checked before any request goes out. A missing path or a name not
                // ending in .xml stops the whole batch with nothing sent.
                if (!File.Exists(xmlFile) || !xmlFile.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    throw new FileNotFoundException("Missing XML file or invalid extension", xmlFile);
            }

            using var certStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            certStore.Open(OpenFlags.ReadOnly);
            var certificates = certStore.Certificates
                .Cast<X509Certificate2>()
                .Where(c => c.HasPrivateKey && (c.Issuer.Contains(issuerKeyword, StringComparison.OrdinalIgnoreCase) ||
                                                c.Subject.Contains(issuerKeyword, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // Exactly one certificate with a private key must match the keyword in either Issuer
            // or Subject, compared case-insensitively. Zero or several matches give exit code 3,
            // and a usage error gives exit code 2.
            if (certificates.Count != 1)
            {
                Console.Error.WriteLine($"Expected one private-key certificate matching '{issuerKeyword}', found {certificates.Count}.");
                Environment.ExitCode = 3;
                return;
            }

            using var handler = new HttpClientHandler();
            handler.ClientCertificates.Add(certificates[0]);
            using var client = new HttpClient(handler);
            foreach (string xmlFile in xmlFiles)
            {
                var document = System.Xml.Linq.XDocument.Parse(File.ReadAllText(xmlFile));
                var cbc = (System.Xml.Linq.XNamespace)"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
                // Takes the first cbc:CompanyID whose trimmed text is at least two characters and
                // all digits. For example, "RO123" is skipped and "123" is taken. If no element
                // qualifies, the batch stops with an exception at this file, and files already
                // sent stay sent.
                string issuerCui = document.Descendants(cbc + "CompanyID").Select(e => e.Value.Trim()).FirstOrDefault(v => v.Length >= 2 && v.All(char.IsDigit))
                    ?? throw new InvalidDataException("Could not determine issuer CUI from " + xmlFile);
                string endpoint = (Environment.GetEnvironmentVariable("TORNEREN_ANAF_URL") ?? "https://webserviceapl.anaf.ro") + "/test/FCTEL/rest/upload?standard=UBL&cif=" + Uri.EscapeDataString(issuerCui);
                Console.WriteLine($"Sending {Path.GetFileName(xmlFile)} to ANAF TEST ({new Uri(endpoint).Host}/test/...)");
                using var content = new ByteArrayContent(File.ReadAllBytes(xmlFile));
                content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
                using var response = await client.PostAsync(endpoint, content);
                string body = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"[{(int)response.StatusCode} {response.StatusCode}] {body}");
                // A failed response sets exit code 1, but the loop still goes on to the remaining
                // files.
                if (!response.IsSuccessStatusCode) Environment.ExitCode = 1;
                // Waits 350 ms between uploads so the test service receives them one at a time,
                // spaced apart.
                await Task.Delay(350);
            }
        }


        private static async Task TrySendGETZIPRequest(HttpClient client, string url, string Destinatie)
        {
            try
            {
                HttpResponseMessage response = await client.GetAsync(url);

                finalOutput.AppendLine($"[CODE]{response.StatusCode}");
                Console.WriteLine($"[CODE]{response.StatusCode}");

                finalOutput.AppendLine($"Destinatie ZIP: {Destinatie}");
                Console.WriteLine("Destinatie ZIP: " + Destinatie);

                // The status code is only logged here. The body is written to the destination
                // whatever the status, and FileMode.Create overwrites an existing file.
                using (var contentStream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(Destinatie, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await contentStream.CopyToAsync(fileStream);

                    finalOutput.AppendLine("[RESP_START]");
                    Console.WriteLine("[RESP_START]");

                    finalOutput.AppendLine("[RESP_END]");
                    Console.WriteLine("[RESP_END]");
                }
            }
            catch (Exception ex)
            {
                finalOutput.AppendLine("[HTTP_ERROR]" + ex.Message);
                Console.WriteLine("[HTTP_ERROR]" + ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }


        static ByteArrayContent LoadXml(string xmlFilePath, string header)
        {
            var xmlContent = new ByteArrayContent(File.ReadAllBytes(xmlFilePath));
            xmlContent.Headers.ContentType = new MediaTypeHeaderValue(header);
            return xmlContent;
        }

        static void PrintAllCerts()
        {
            store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            foreach (X509Certificate2 cert in store.Certificates)
            {
                finalOutput.AppendLine(cert.Issuer);
                Console.WriteLine(cert.Issuer);
            }
            // PrintAllCerts writes output.txt itself, since Main returns right after calling it.
            File.WriteAllText("output.txt", finalOutput.ToString());
        }
        private static async Task unzip(string zipfile, string destdir)
        {
            try
            {
                // ExtractToDirectory throws if a file in the archive already exists in destdir.
                // The error is logged under the same [HTTP_ERROR] tag that the request methods
                // use.
                ZipFile.ExtractToDirectory(zipfile, destdir);
                finalOutput.AppendLine("[RESP_START]");
                Console.WriteLine("[RESP_START]");

                finalOutput.AppendLine("Arhiva a fost dezarhivată cu succes!");
                Console.WriteLine("Arhiva a fost dezarhivată cu succes!");

                finalOutput.AppendLine("[RESP_END]");
                Console.WriteLine("[RESP_END]");
            }
            catch (Exception ex)
            {
                finalOutput.AppendLine("[HTTP_ERROR]" + ex.Message);
                Console.WriteLine("Eroare: " + ex.Message);
            }
        }
        static X509Store store;
        static X509Certificate2? GetCertificate(string certIssuerKeyword)
        {
            store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2? certificate = null;
            foreach (X509Certificate2 cert in store.Certificates)
            {
                // This match is case-sensitive, looks only at Issuer, does not require a private
                // key, and takes the first certificate in store order.
                if (cert.Issuer.Contains(certIssuerKeyword))
                {
                    finalOutput.AppendLine($"[SELECTED ISSUER] {cert.Issuer}");
                    Console.WriteLine("[SELECTED ISSUER] " + cert.Issuer);
                    certificate = cert;
                    break;
                }
            }
            return certificate;
        }
        private static async Task TrySendPOSTRequest(HttpClient client, string url, ByteArrayContent xmlContent)
        {
            try
            {
                HttpResponseMessage response = await client.PostAsync(url, xmlContent);

                finalOutput.AppendLine($"[CODE]{response.StatusCode}");
                Console.WriteLine($"[CODE]{response.StatusCode}");

                string content = await response.Content.ReadAsStringAsync();
                finalOutput.AppendLine("[RESP_START]");
                Console.WriteLine("[RESP_START]");

                finalOutput.AppendLine(content);
                Console.WriteLine(content);

                finalOutput.AppendLine("[RESP_END]");
                Console.WriteLine("[RESP_END]");
            }
            catch (Exception ex)
            {
                finalOutput.AppendLine("[HTTP_ERROR]" + ex.Message);
                Console.WriteLine("[HTTP_ERROR]" + ex.Message);
                Console.Write(ex.StackTrace);
            }
        }
        private static async Task TrySendGETRequest(HttpClient client, string url)
        {
            try
            {
                HttpResponseMessage response = await client.GetAsync(url);

                finalOutput.AppendLine($"[CODE]{response.StatusCode}");
                Console.WriteLine($"[CODE]{response.StatusCode}");
                string content = await response.Content.ReadAsStringAsync();
                finalOutput.AppendLine("[RESP_START]");
                Console.WriteLine("[RESP_START]");

                finalOutput.AppendLine(content);
                Console.WriteLine(content);

                finalOutput.AppendLine("[RESP_END]");
                Console.WriteLine("[RESP_END]");
            }
            catch (Exception ex)
            {
                finalOutput.AppendLine("[HTTP_ERROR]" + ex.Message);
                Console.WriteLine("[HTTP_ERROR]" + ex.Message);
                Console.Write(ex.StackTrace);
            }
        }
        private static async Task TrySendPOSTPdfRequest(HttpClient client, string url, ByteArrayContent xmlContent, string pdfDest)
        {
            try
            {
                HttpResponseMessage response = await client.PostAsync(url, xmlContent);

                // In this method [RESP_START] comes before [CODE], unlike the other request
                // methods.
                finalOutput.AppendLine("[RESP_START]");
                Console.WriteLine("[RESP_START]");
                finalOutput.AppendLine($"[CODE]{response.StatusCode}");
                Console.WriteLine($"[CODE]{response.StatusCode}");

                using (var contentStream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(pdfDest, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await contentStream.CopyToAsync(fileStream);

                    finalOutput.AppendLine($"PDF copiat: {pdfDest}");
                    Console.WriteLine("PDF copiat: " + pdfDest);

                    finalOutput.AppendLine("[RESP_END]");
                    Console.WriteLine("[RESP_END]");
                }
            }
            catch (Exception ex)
            {
                finalOutput.AppendLine("[HTTP_ERROR]" + ex.Message);
                Console.WriteLine("[HTTP_ERROR]" + ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }
    }
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // SystemAware scales the forms to the system DPI when the process starts.
#if NET
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif

        }
    }
}
