/*
 * CompanyProfile holds one company's name, CUI and two directory paths. InvoiceRow holds one
 * invoice's data and sending state, and adds read-only text properties that format them for
 * display. Dates are shown day-first, the amount uses ro-RO grouping with two decimals, and the
 * ZIP and PDF marks read "V" only while the file exists on disk. The response text is reduced to a
 * short label by ShortResponse, which also looks at Sent.
 */
using System;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;
using System.Text.Json;
using System.Windows.Forms;

namespace TorneRen
{
    internal sealed class CompanyProfile
    {
        public string Name { get; set; } = "";
        public string Cui { get; set; } = "";
        public string XmlDirectory { get; set; } = "";
        public string ArchiveDirectory { get; set; } = "";
    }

    internal sealed class InvoiceRow
    {
        public string Company { get; set; } = "";
        public string ClientName { get; set; } = "";
        public string Cui { get; set; } = "";
        public string InvoiceNumber { get; set; } = "";
        public DateTime? InvoiceDate { get; set; }

        public string InvoiceDateText
        {
            get { return InvoiceDate.HasValue ? InvoiceDate.Value.ToString("dd.MM.yyyy") : ""; }
        }

        public decimal? InvoiceAmount { get; set; }

        public string InvoiceAmountText
        {
            get
            {
                return InvoiceAmount.HasValue
                    ? InvoiceAmount.Value.ToString("N2", CultureInfo.GetCultureInfo("ro-RO"))
                    : "";
            }
        }

        public string CounterpartyCui { get; set; } = "";
        public string InvoiceCurrency { get; set; } = "";
        public string FilePath { get; set; } = "";
        /// <summary>
        /// Starts as "Nu" until a send outcome is stored.
        /// </summary>
        public string Sent { get; set; } = "Nu";

        public string SentDisplay
        {
            get
            {
                // Any value that begins with "Da", in any letter case, shows as plain "Da"; every
                // other value shows unchanged.
                return Sent.StartsWith("Da", StringComparison.OrdinalIgnoreCase) ? "Da" : Sent;
            }
        }

        public DateTime? SentAt { get; set; }

        public string SentAtText
        {
            get { return SentAt.HasValue ? SentAt.Value.ToString("dd.MM.yyyy HH:mm") : ""; }
        }

        public string UploadId { get; set; } = "";
        public string AnafResponse { get; set; } = "";

        public string AnafResponseDisplay
        {
            get
            {
                return ShortResponse(AnafResponse, Sent);
            }
        }

        public string DownloadId { get; set; } = "";
        public string ZipPath { get; set; } = "";

        public string ZipMark
        {
            // Checks the disk on each read, so the mark follows the file appearing or being
            // deleted; a blank path yields "" without touching the disk.
            get { return String.IsNullOrWhiteSpace(ZipPath) || !File.Exists(ZipPath) ? "" : "V"; }
        }

        public string PdfPath { get; set; } = "";

        public string PdfMark
        {
            get { return String.IsNullOrWhiteSpace(PdfPath) || !File.Exists(PdfPath) ? "" : "V"; }
        }

        public string Observations { get; set; } = "";

        /// <summary>
        /// Checks run in this order, and the first match wins. For example, "Error: ok" gives
        /// "EROARE" because error words are tested before ok words.
        /// </summary>
        private static string ShortResponse(string value, string sent)
        {
            if (value.StartsWith("Verificare ANAF:", StringComparison.OrdinalIgnoreCase))
                return "Verificare eșuată";

            // An empty response falls back to Sent: "Da" with no "eroare" in it gives "OK".
            if (String.IsNullOrWhiteSpace(value))
                return sent.Contains("eroare", StringComparison.OrdinalIgnoreCase) ? "EROARE" : (sent.StartsWith("Da", StringComparison.OrdinalIgnoreCase) ? "OK" : "");

            if (value.Contains("eroare", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("error", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("respins", StringComparison.OrdinalIgnoreCase))
                return "EROARE";

            if (value.Trim().Equals("ok", StringComparison.OrdinalIgnoreCase) ||
                value.Trim().Equals("success", StringComparison.OrdinalIgnoreCase) ||
                value.Trim().StartsWith("ok:", StringComparison.OrdinalIgnoreCase))
                return "OK";

            // Unrecognised response text still shows as an error when Sent contains "eroare".
            if (sent.Contains("eroare", StringComparison.OrdinalIgnoreCase))
                return "EROARE";

            // Removes the eight-character "FACTURA " prefix, so "FACTURA 123" becomes "123"; any
            // other text is returned as it is.
            return value.StartsWith("FACTURA ", StringComparison.OrdinalIgnoreCase) ? value.Substring(8) : value;
        }
    }
}
