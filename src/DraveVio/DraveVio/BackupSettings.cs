/*
 * Holds two backup option flags, both false on a new instance.
 */
namespace DraveVio
{
    public class BackupSettings
    {
        public bool OnlyHosting
        {
            get;
            set;
        }

        public bool DumpServerInfo
        {
            get;
            set;
        }
    }
}
