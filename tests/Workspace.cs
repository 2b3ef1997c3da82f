using System.Diagnostics;
using System.Text.RegularExpressions;

namespace TorneRen.Tests
{
    /// <summary>
    /// A temporary folder to run the built TorneRen.exe in with mono, with a certificate store of
    /// its own (Mono keeps CurrentUser\My under XDG_CONFIG_HOME).
    /// </summary>
    internal sealed class Workspace : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Invoice = Path.Combine(Bin, "data", "factura.xml");
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "torneren-" + Guid.NewGuid().ToString("N"));

        public Workspace(bool withCertificate = true)
        {
            Directory.CreateDirectory(Dir);
            if (!withCertificate)
                return;
            // Mono finds no private key for a certificate whose key's private exponent is shorter
            // than its modulus (a few keys in a hundred), so such a key is made again.
            do
                Exec("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 30 -subj \"/CN=Firma Test/O=certSIGN Test CA\"");
            while (Regex.Match(Exec("openssl", "rsa -in k.pem -noout -text").Console, "privateExponent:([0-9a-f:\\s]*)").Groups[1].Value
                .Split(':').Select(b => b.Trim()).SkipWhile(b => b == "00").Count() != 256);
            Exec("openssl", "pkcs12 -export -in c.pem -inkey k.pem -out c.pfx -passout pass:parola -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            Exec("certmgr", "-add -c -p parola My c.pfx");
        }

        public string In(string name) => Path.Combine(Dir, name);

        public string Output => File.ReadAllText(In("output.txt"));

        /// <summary>Runs TorneRen.exe and gives its exit code and console output.</summary>
        public (int Code, string Console) Run(string? anafUrl, params string[] args)
        {
            return Exec("mono", "\"" + Path.Combine(Bin, "TorneRen.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")), anafUrl);
        }

        public (int Code, string Console) Exec(string program, string arguments, string? anafUrl = null)
        {
            var start = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = In("config");
            if (anafUrl != null)
                start.EnvironmentVariables["TORNEREN_ANAF_URL"] = anafUrl;
            using Process process = Process.Start(start)!;
            Task<string> error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }
}
