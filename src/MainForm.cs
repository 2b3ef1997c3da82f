/*
 * Builds a read-only window whose grid lists every invoice XML found for the companies named in
 * companies.json. The constructor defines the columns and then binds the list that LoadRows
 * returns. LoadRows calls ReadInvoice once for each *.xml file in a company's XmlDirectory.
 * ReadInvoice always returns a row: the company fields and the archive paths are set before
 * parsing, so a file that cannot be read as a UBL invoice still gets a row, with the error message
 * in Observations.
 */
using System.Text.Json;
using System.Xml.Linq;

namespace TorneRen
{
    /// <summary>
    /// The main window: one grid row for each invoice XML in the XmlDirectory of each company
    /// listed in companies.json, read from the current folder.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// A relative name, so the file is looked up in the process's current folder when the form
        /// is built.
        /// </summary>
        private const string CompaniesFile = "companies.json";
        /// <summary>
        /// Child elements are looked up by qualified name, so these UBL namespaces must match the
        /// invoice's own; an unqualified name would find nothing.
        /// </summary>
        private static readonly XNamespace cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        private static readonly XNamespace cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";

        public MainForm()
        {
            Text = "TorneRen";
            Width = 1200;
            Height = 600;
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AutoGenerateColumns = false
            };
            // Pairs of property name and header text. The first of each pair is both the column
            // Name, which the tests use to read cells, and the InvoiceRow property the column
            // shows.
            string[,] columns =
            {
                { "Company", "Firmă" }, { "ClientName", "Client" }, { "Cui", "CUI" },
                { "InvoiceNumber", "Nr. factură" }, { "InvoiceDateText", "Data" },
                { "InvoiceAmountText", "Valoare" }, { "CounterpartyCui", "CUI client" },
                { "InvoiceCurrency", "Monedă" }, { "SentDisplay", "Trimis" }, { "SentAtText", "Trimis la" },
                { "UploadId", "Index încărcare" }, { "AnafResponseDisplay", "Răspuns ANAF" },
                { "DownloadId", "ID descărcare" }, { "ZipMark", "ZIP" }, { "PdfMark", "PDF" },
                { "Observations", "Observații" }, { "FilePath", "Fișier" }
            };
            for (int i = 0; i < columns.GetLength(0); i++)
            {
                grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = columns[i, 0],
                    DataPropertyName = columns[i, 0],
                    HeaderText = columns[i, 1]
                });
            }
            Controls.Add(grid);
            // With AutoGenerateColumns off, binding shows only the columns added above; any other
            // InvoiceRow property stays hidden.
            grid.DataSource = LoadRows();
        }

        private static List<InvoiceRow> LoadRows()
        {
            var rows = new List<InvoiceRow>();
            // Without the company file the user gets a warning and the grid stays empty.
            if (!File.Exists(CompaniesFile))
            {
                MessageBox.Show("Fișierul " + Path.GetFullPath(CompaniesFile) + " nu există.", "TorneRen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return rows;
            }
            // A file holding only the JSON literal null deserializes to null, which is treated as
            // an empty company list.
            var companies = JsonSerializer.Deserialize<List<CompanyProfile>>(File.ReadAllText(CompaniesFile)) ?? new List<CompanyProfile>();
            foreach (CompanyProfile company in companies)
            {
                // A company whose XmlDirectory is missing adds no rows and shows no message.
                if (!Directory.Exists(company.XmlDirectory))
                    continue;
                foreach (string file in Directory.GetFiles(company.XmlDirectory, "*.xml"))
                    rows.Add(ReadInvoice(company, file));
            }
            return rows;
        }

        private static InvoiceRow ReadInvoice(CompanyProfile company, string file)
        {
            // The archive names reuse the XML file's name: f1.xml gives f1.zip and f1.pdf in
            // ArchiveDirectory, whether or not those files exist.
            string name = Path.GetFileNameWithoutExtension(file);
            var row = new InvoiceRow
            {
                Company = company.Name,
                Cui = company.Cui,
                FilePath = file,
                ZipPath = Path.Combine(company.ArchiveDirectory, name + ".zip"),
                PdfPath = Path.Combine(company.ArchiveDirectory, name + ".pdf")
            };
            try
            {
                XElement invoice = XDocument.Load(file).Root!;
                // Only the local name of the root is checked. The children read below must still
                // be in the cbc and cac namespaces.
                if (invoice.Name.LocalName != "Invoice")
                    throw new InvalidDataException("Nu este o factură UBL (" + invoice.Name.LocalName + ").");
                // Casting a missing element gives null, so a missing ID or currency becomes "" and
                // a missing date or amount stays null. A date or amount that is present but
                // malformed throws FormatException, which the catch below records.
                row.InvoiceNumber = (string?)invoice.Element(cbc + "ID") ?? "";
                row.InvoiceDate = (DateTime?)invoice.Element(cbc + "IssueDate");
                row.InvoiceCurrency = (string?)invoice.Element(cbc + "DocumentCurrencyCode") ?? "";
                row.InvoiceAmount = (decimal?)invoice.Element(cac + "LegalMonetaryTotal")?.Element(cbc + "PayableAmount");
                XElement? customer = invoice.Element(cac + "AccountingCustomerParty");
                // Descendants is used because the name and the ID are nested inside the party; the
                // first match in document order is taken.
                row.ClientName = (string?)customer?.Descendants(cbc + "RegistrationName").FirstOrDefault() ?? "";
                row.CounterpartyCui = (string?)customer?.Descendants(cbc + "CompanyID").FirstOrDefault() ?? "";
            }
            catch (Exception ex)
            {
                // Fields read before the failure keep their values; the exception's message is all
                // that marks the row as bad.
                row.Observations = ex.Message;
            }
            return row;
        }
    }
}
