using System;
using System.IO;
using System.Reflection;

namespace DraveVio
{
    // quickinfo панели Zalnotor, читаемое через её собственный доступ к базе данных (psacommon.dll)
    public class PsaAgentQuickInfo : AgentQuickInfo
    {
        protected override Type getDatabaseAccessorType()
        {
            string fileName = Path.Combine(PsaUtils.getPSAInstallDir(), @"admin\bin\psacommon.dll");
            return Assembly.LoadFrom(fileName).GetType("psacommon.DBAccessor");
        }
    }
}
