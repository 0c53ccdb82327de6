/*
 * Holds a fixed dump format identifier and dump file name.
 */
namespace DraveVio
{
    public class Msc
    {
        public const string psabackupDumpFormatId = "{944A0D9D-3A02-41d3-8DE8-15F9839A4CD7}";
        public const string psabackupDumpFilename = "psaDump.zip";
    }
}
