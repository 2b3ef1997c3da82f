namespace TorneRen
{
    /// <summary>
    /// Reads the command-line options, in any order, each followed by its value. Anything else,
    /// such as the mode word in args[0], is passed over; an option not given stays "".
    /// </summary>
    internal class Arguments
    {
        public string httpMethod = "";
        public string url = "";
        public string certIssuerKeyword = "";
        public string xmlFile = "";
        public string pdfFile = "";
        public string zipFile = "";
        public string unzipDir = "";

        public Arguments(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i++)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--method": httpMethod = value; break;
                    case "--url": url = value; break;
                    case "--cert": certIssuerKeyword = value; break;
                    case "--xml": xmlFile = value; break;
                    case "--pdf": pdfFile = value; break;
                    case "--zip": zipFile = value; break;
                    case "--dir": unzipDir = value; break;
                    default: continue;
                }
                i++;
            }
        }
    }
}
