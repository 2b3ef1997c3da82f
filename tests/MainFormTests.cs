/*
 * Builds folders for two companies in a temporary workspace and checks that MainForm shows one row
 * per XML file with the fields read from it. Company A has two invoices and an archive zip for f1
 * only. Company B has one invoice, one truncated file and an ArchiveDirectory that does not exist.
 * The current folder is switched to the workspace so that companies.json is found, and it is
 * restored in finally.
 */
using System.Windows.Forms;

namespace TorneRen.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void TheGridListsTheInvoicesOfEachCompany()
        {
            using var work = new Workspace(withCertificate: false);
            string invoice = File.ReadAllText(Workspace.Invoice);
            Directory.CreateDirectory(work.In("a/xml"));
            Directory.CreateDirectory(work.In("a/arhiva"));
            Directory.CreateDirectory(work.In("b/xml"));
            File.WriteAllText(work.In("a/xml/f1.xml"), invoice);
            // f2 changes the invoice number and the payable amount from 1234.50 to 10, which must
            // be shown as 10,00.
            File.WriteAllText(work.In("a/xml/f2.xml"), invoice.Replace("FCT-001", "FCT-002").Replace("1234.50", "10"));
            File.WriteAllText(work.In("b/xml/f3.xml"), invoice.Replace("FCT-001", "FCT-003").Replace("Client SA", "Alt Client"));
            // The truncated text fails XML parsing, so its row keeps an empty invoice number and a
            // non-empty Observations.
            File.WriteAllText(work.In("b/xml/rupt.xml"), "<Invoice");
            // Only f1 has an archive zip, and only its row must show V under ZipMark.
            File.WriteAllText(work.In("a/arhiva/f1.zip"), "PK");
            File.WriteAllText(work.In("companies.json"), "[{\"Name\":\"Firma A\",\"Cui\":\"1\",\"XmlDirectory\":\"a/xml\",\"ArchiveDirectory\":\"a/arhiva\"},"
                + "{\"Name\":\"Firma B\",\"Cui\":\"2\",\"XmlDirectory\":\"b/xml\",\"ArchiveDirectory\":\"b/arhiva\"}]");

            string folder = Environment.CurrentDirectory;
            Environment.CurrentDirectory = work.Dir;
            try
            {
                using var form = new MainForm();
                form.Show();
                var grid = (DataGridView)form.Controls[0];
                // Rows are keyed by file name. ToDictionary needs the names to differ, which all
                // four here do.
                var rows = grid.Rows.Cast<DataGridViewRow>().ToDictionary(r => Path.GetFileName((string)r.Cells["FilePath"].Value));
                Assert.Equal(4, rows.Count);
                // The amount and date are checked as displayed text: 1234.50 as 1.234,50 and the
                // issue date as 01.12.2026.
                Assert.Equal(new object[] { "Firma A", "FCT-001", "Client SA", "1.234,50", "01.12.2026", "V" }, Cells(rows["f1.xml"], "Company", "InvoiceNumber", "ClientName", "InvoiceAmountText", "InvoiceDateText", "ZipMark"));
                Assert.Equal(new object[] { "Firma A", "FCT-002", "Client SA", "10,00", "01.12.2026", "" }, Cells(rows["f2.xml"], "Company", "InvoiceNumber", "ClientName", "InvoiceAmountText", "InvoiceDateText", "ZipMark"));
                Assert.Equal(new object[] { "Firma B", "FCT-003", "Alt Client", "1.234,50", "01.12.2026", "" }, Cells(rows["f3.xml"], "Company", "InvoiceNumber", "ClientName", "InvoiceAmountText", "InvoiceDateText", "ZipMark"));
                Assert.NotEqual("", rows["rupt.xml"].Cells["Observations"].Value);
                Assert.Equal("", rows["rupt.xml"].Cells["InvoiceNumber"].Value);
            }
            finally
            {
                Environment.CurrentDirectory = folder;
            }
        }

        private static object[] Cells(DataGridViewRow row, params string[] columns)
        {
            return columns.Select(c => row.Cells[c].Value).ToArray();
        }
    }
}
