using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;

namespace TorneRen.Tests
{
    /// <summary>The stand-in for ANAF's service, started once on a free port for these tests.</summary>
    public sealed class AnafStubFixture : IDisposable
    {
        public readonly string Url;
        private readonly Process stub;

        public AnafStubFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;
            stub = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Workspace.Bin, "AnafStub.exe") + "\" " + port) { UseShellExecute = false })!;
            // Waits for up to about ten seconds (100 tries, 100 ms apart) until a connection
            // succeeds. If none does, the constructor still returns without an error.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", port);
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            stub.Kill();
        }
    }

    public class AnafTests : IClassFixture<AnafStubFixture>
    {
        private readonly string rest;
        private readonly string anaf;

        public AnafTests(AnafStubFixture fixture)
        {
            anaf = fixture.Url;
            rest = fixture.Url + "/prod/FCTEL/rest/";
        }

        [Fact]
        public void UploadThenStatusThenDownloadThenPdf()
        {
            using var work = new Workspace();
            // The --cert value is a keyword matched against certificate issuers. The Workspace
            // certificate is self-signed with O=certSIGN Test CA, which the output reports as the
            // selected issuer.
            work.Run(null, "--method", "POST", "--url", rest + "upload?standard=UBL&cif=12345678", "--cert", "certSIGN", "--xml", Workspace.Invoice);
            string upload = work.Output;
            Assert.Contains("[SELECTED ISSUER] O=certSIGN Test CA", upload);
            Assert.Contains("[FILE]" + Workspace.Invoice, upload);
            Assert.Contains("[CODE]OK", upload);
            string index = System.Text.RegularExpressions.Regex.Match(upload, "index_incarcare=\"(\\d+)\"").Groups[1].Value;

            work.Run(null, "--method", "GET", "--url", rest + "stareMesaj?id_incarcare=" + index, "--cert", "certSIGN");
            Assert.Contains("stare=\"ok\"", work.Output);
            string download = System.Text.RegularExpressions.Regex.Match(work.Output, "id_descarcare=\"(\\d+)\"").Groups[1].Value;

            work.Run(null, "--method", "GET", "--url", rest + "descarcare?id=" + download, "--cert", "certSIGN", "--zip", "r.zip");
            // The downloaded archive must hold an entry named after the upload index whose text
            // equals the file that was sent.
            using (ZipArchive archive = ZipFile.OpenRead(work.In("r.zip")))
            using (var reader = new StreamReader(archive.GetEntry(index + ".xml").Open()))
                Assert.Equal(File.ReadAllText(Workspace.Invoice), reader.ReadToEnd());

            // The PDF's raw text must contain FCT-001, the ID of the sample invoice.
            work.Run(null, "--method", "POST", "--url", rest + "transformare/FACT1/DA", "--cert", "certSIGN", "--xml", Workspace.Invoice, "--pdf", "f.pdf");
            Assert.Contains("PDF copiat: f.pdf", work.Output);
            string pdf = File.ReadAllText(work.In("f.pdf"));
            Assert.StartsWith("%PDF", pdf);
            Assert.Contains("FCT-001", pdf);
        }

        [Fact]
        public void XmlToFileMakesThePdfWithNoCertificate()
        {
            using var work = new Workspace(withCertificate: false);
            // Runs with no --cert and no certificate installed, so the conversion call has to work
            // without one.
            work.Run(null, "--xmltofile", "--method", "POST", "--url", rest + "transformare/FACT1", "--xml", Workspace.Invoice, "--pdf", "f.pdf");
            Assert.Contains("[CODE]OK", work.Output);
            Assert.Contains("FCT-001", File.ReadAllText(work.In("f.pdf")));
        }

        [Fact]
        public void TestBatchSendsEachFile()
        {
            using var work = new Workspace();
            File.WriteAllText(work.In("f2.xml"), File.ReadAllText(Workspace.Invoice).Replace("FCT-001", "FCT-002"));
            (int code, string console) = work.Run(anaf, "--test-batch", "certSIGN", Workspace.Invoice, "f2.xml");
            Assert.Equal(0, code);
            Assert.Equal(2, console.Split('\n').Count(line => line.StartsWith("[200 OK] <header")));
        }

        [Fact]
        public void TestBatchErrors()
        {
            using var work = new Workspace();
            // The exit codes asserted here: 2 when no file is listed, 3 when the keyword matches
            // no certificate, and 1 when one file is refused and another accepted.
            Assert.Equal(2, work.Run(anaf, "--test-batch", "certSIGN").Code);
            Assert.Equal(3, work.Run(anaf, "--test-batch", "nimeni", Workspace.Invoice).Code);
            // A missing file (lipsa.xml) stops the batch before anything is sent, so the valid
            // invoice is not sent either.
            Assert.DoesNotContain("Sending", work.Run(anaf, "--test-batch", "certSIGN", Workspace.Invoice, "lipsa.xml").Console);

            File.WriteAllText(work.In("nota.xml"), File.ReadAllText(Workspace.Invoice).Replace("Invoice", "CreditNote"));
            (int code, string console) = work.Run(anaf, "--test-batch", "certSIGN", "nota.xml", Workspace.Invoice);
            Assert.Equal(1, code);
            Assert.Contains("[400 BadRequest]", console);
            Assert.Contains("[200 OK]", console);
        }
    }
}
