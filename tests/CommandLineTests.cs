/*
 * Runs the program's local modes: extracting an archive into a folder, listing certificate
 * issuers, and stopping a request when no certificate matches the keyword.
 */
using System.IO.Compression;

namespace TorneRen.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void UnzipExtractsTheArchiveAndLogsAClashWithExistingFiles()
        {
            using var work = new Workspace(withCertificate: false);
            using (ZipArchive archive = ZipFile.Open(work.In("a.zip"), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("1.xml").Open()))
                writer.Write("<a/>");

            work.Run(null, "--unzip", "--zip", "a.zip", "--dir", "out");
            Assert.Contains("Arhiva a fost dezarhivată cu succes!", work.Output);
            Assert.Equal("<a/>", File.ReadAllText(work.In("out/1.xml")));

            // A second extraction into the same folder meets the existing 1.xml, and output.txt
            // starts with [HTTP_ERROR].
            work.Run(null, "--unzip", "--zip", "a.zip", "--dir", "out");
            Assert.StartsWith("[HTTP_ERROR]", work.Output);
        }

        [Fact]
        public void PrintAllCertsListsTheIssuerOfEachCertificate()
        {
            using var work = new Workspace();
            work.Run(null, "--print-all-certs");
            // The workspace's store holds one certificate, so the output is its single issuer
            // line.
            Assert.Equal("O=certSIGN Test CA, CN=Firma Test", work.Output.Trim());
        }

        [Fact]
        public void AKeywordMatchingNoCertificateWritesCertErrorAndSendsNothing()
        {
            using var work = new Workspace();
            // Port 9 has no listener: a request sent would log [HTTP_ERROR].
            work.Run(null, "--method", "GET", "--url", "http://127.0.0.1:9/x", "--cert", "nimeni");
            // The certificate lookup fails first, so output.txt holds only the CERT_ERROR line.
            Assert.Equal("[CERT_ERROR] Certificate not found.", work.Output.Trim());
        }
    }
}
