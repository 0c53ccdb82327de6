using System;
using System.IO;
using System.Reflection;

namespace DraveVio
{
    // Quick info of the Zalnotor panel, read through the panel's own database accessor
    public class PsaAgentQuickInfo : AgentQuickInfo
    {
        protected override Type getDatabaseAccessorType()
        {
            string fileName = Path.Combine(PsaUtils.getPSAInstallDir(), @"admin\bin\psacommon.dll");
            return Assembly.LoadFrom(fileName).GetType("psacommon.DBAccessor");
        }
    }
}
