// Stand-in for the Zalnotor panel's backup utility psabackup.exe: writes the dump of the accounts
// and domains asked for as a zip with one entry, dump.xml.
using System;
using System.IO.Compression;
using System.Xml;

namespace psabackup
{
    public static class Program
    {
        private static string Option(string[] args, string name)
        {
            foreach (string arg in args)
            {
                if (arg.StartsWith(name + "="))
                {
                    return arg.Substring(name.Length + 1);
                }
            }
            return "";
        }

        private static void WriteNames(XmlWriter xml, string element, string names)
        {
            foreach (string name in names.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                xml.WriteStartElement(element);
                xml.WriteAttributeString("name", name);
                xml.WriteEndElement();
            }
        }

        public static int Main(string[] args)
        {
            string outputFile = Option(args, "--output-file");
            if (outputFile == "")
            {
                Console.WriteLine("psabackup: no --output-file=<file> given");
                return 1;
            }
            using (ZipArchive zip = ZipFile.Open(outputFile, ZipArchiveMode.Create))
            using (XmlWriter xml = XmlWriter.Create(zip.CreateEntry("dump.xml").Open()))
            {
                xml.WriteStartElement("dump");
                xml.WriteAttributeString("server", (Array.IndexOf(args, "--server") >= 0).ToString().ToLower());
                xml.WriteAttributeString("only-hosting", (Array.IndexOf(args, "--only-hosting") >= 0).ToString().ToLower());
                WriteNames(xml, "client", Option(args, "--clients"));
                WriteNames(xml, "domain", Option(args, "--domains"));
                xml.WriteEndElement();
            }
            Console.WriteLine(outputFile);
            return 0;
        }
    }
}
