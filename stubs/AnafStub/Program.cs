// A stand-in for ANAF's e-Factura web service, for tests and tries. It is not ANAF's service: it
// listens on http://127.0.0.1:PORT/, keeps what it receives in memory, and answers upload,
// stareMesaj, descarcare and transformare/FACT1 under any path prefix before /FCTEL/rest/. It
// checks no client certificate.
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace AnafStub
{
    class Program
    {
        static readonly XNamespace ubl = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        static readonly XNamespace cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        static readonly XNamespace cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        // Upload i (from 0) has the upload index FirstUploadIndex + i and the download id
        // FirstDownloadId + i.
        const long FirstUploadIndex = 5000001;
        const long FirstDownloadId = 3000001;
        static readonly List<byte[]> uploads = new List<byte[]>();

        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("AnafStub: http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                var received = new MemoryStream();
                context.Request.InputStream.CopyTo(received);
                (int status, string type, byte[] body) = Answer(context.Request, received.ToArray());
                context.Response.StatusCode = status;
                context.Response.ContentType = type;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        static (int, string, byte[]) Answer(HttpListenerRequest request, byte[] received)
        {
            string path = request.Url.AbsolutePath;
            int at = path.IndexOf("/FCTEL/rest/", StringComparison.Ordinal);
            string operation = request.HttpMethod + " " + (at < 0 ? "" : path.Substring(at + "/FCTEL/rest/".Length));
            if (operation == "POST upload")
            {
                string cif = request.QueryString["cif"] ?? "";
                if (ParseXml(received)?.Root?.Name != ubl + "Invoice")
                    return Text(400, "text/plain", "Fisierul nu este o factura UBL (Invoice).");
                if (cif == "" || !cif.All(char.IsDigit))
                    return Text(400, "text/plain", "cif trebuie sa contina doar cifre.");
                uploads.Add(received);
                return Text(200, "application/xml", $"<header xmlns=\"mfp:anaf:dgti:spv:respUploadFisier:v1\" dateResponse=\"{DateTime.Now:yyyyMMddHHmm}\" ExecutionStatus=\"0\" index_incarcare=\"{FirstUploadIndex + uploads.Count - 1}\"/>");
            }
            // A known upload index is reported as stare="ok" at once, whatever the upload held.
            // ANAF's service can also answer that a message is still being processed or was
            // rejected.
            if (operation == "GET stareMesaj" && Known(request.QueryString["id_incarcare"], FirstUploadIndex) is int upload)
                return Text(200, "application/xml", $"<header xmlns=\"mfp:anaf:dgti:efactura:stareMesajFactura:v1\" stare=\"ok\" id_descarcare=\"{FirstDownloadId + upload}\"/>");
            if (operation == "GET descarcare" && Known(request.QueryString["id"], FirstDownloadId) is int download)
            {
                var zip = new MemoryStream();
                // The archive holds only the uploaded XML as it was sent, named after its upload
                // index; ANAF's archive also carries a signature file.
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (Stream entry = archive.CreateEntry((FirstUploadIndex + download) + ".xml").Open())
                    entry.Write(uploads[download], 0, uploads[download].Length);
                return (200, "application/zip", zip.ToArray());
            }
            if (operation == "POST transformare/FACT1" || operation == "POST transformare/FACT1/DA")
            {
                XElement? invoice = ParseXml(received)?.Root;
                if (invoice == null)
                    return Text(400, "text/plain", "Continutul nu este XML.");
                // The PDF shows only four fields, and the invoice is not validated, with or
                // without /DA. ANAF's conversion renders the whole invoice.
                return (200, "application/pdf", OnePagePdf(
                    "Factura " + (string?)invoice.Element(cbc + "ID"),
                    "Data emiterii: " + (string?)invoice.Element(cbc + "IssueDate"),
                    "Moneda: " + (string?)invoice.Element(cbc + "DocumentCurrencyCode"),
                    "Total de plata: " + (string?)invoice.Element(cac + "LegalMonetaryTotal")?.Element(cbc + "PayableAmount")));
            }
            return Text(404, "text/plain", "Not found");
        }

        /// <summary>The position in uploads of an id counted from first, or null.</summary>
        static int? Known(string? id, long first)
        {
            return long.TryParse(id, out long value) && value >= first && value - first < uploads.Count ? (int)(value - first) : null;
        }

        static XDocument? ParseXml(byte[] received)
        {
            try
            {
                return XDocument.Load(new MemoryStream(received));
            }
            catch (System.Xml.XmlException)
            {
                return null;
            }
        }

        static (int, string, byte[]) Text(int status, string type, string text)
        {
            return (status, type, Encoding.UTF8.GetBytes(text));
        }

        /// <summary>A PDF of one A4 page with one line of Helvetica text for each string.</summary>
        static byte[] OnePagePdf(params string[] lines)
        {
            var content = new StringBuilder("BT /F1 14 Tf 50 800 Td 20 TL");
            foreach (string line in lines)
                content.Append(" (" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '");
            content.Append(" ET");
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream"
            };
            // One byte a character, so the offsets in the cross-reference table are string positions.
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            foreach (string obj in objects)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{offsets.Count} 0 obj\n{obj}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
