/*
 * Detects an installed panel and reads its version. The install directory comes from a value under
 * HKEY_LOCAL_MACHINE. InitBackup only reports whether that value was found. getPSAVersion loads a
 * DLL from that directory by reflection and calls its static getPSAVersion method. getPSABUVersion
 * cuts the result down to major.minor. A missing key or value, a missing type, a null or
 * non-Version result, or an exception while loading or invoking all yield null.
 */
using System;
using System.Reflection;
using Microsoft.Win32;
using System.IO;
using ForeignMigratorCore.Logger;

namespace DraveVio
{   
    public static class PsaUtils
    {
        /**
         * Проверяет установлена ли панелька
         */
        static public bool InitBackup()
        {
            // True only when the registry value exists and is a string; whether the directory
            // exists is not checked.
            return null != getPSAInstallDir();
        }
        


        /*
         * Функции определения версии панели ...
         */
        static public string getPSAInstallDir()
        {
            const string REG_KEY = @"SOFTWARE\ZALNOTOR\PSA Config\Config";
            const string REG_VALUE = "PRODUCT_ROOT_D";

            using (RegistryKey Key = Registry.LocalMachine.OpenSubKey(REG_KEY))
            {
                if (Key == null)
                {
                    return null;
                }
                try
                {
                    // A missing value gives null. A non-string value makes the cast throw, which
                    // the catch below turns into null.
                    return (string)Key.GetValue(REG_VALUE);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        static public Version getPSAVersion()
        {
            // получаем инсталлдир
            string PSA_Install_Dir = getPSAInstallDir();
            if (PSA_Install_Dir == null)
            {
                Logger.Info("Zalnotor not detected");
                return null;
            }

            // имя длл, объявляющей функцию подсчета версии
            string FileName = Path.Combine(PSA_Install_Dir, @"admin\bin\psacommon.dll");

            // получаем функцию getPSAVersion
            try
            {
                Type T = Assembly.LoadFrom(FileName).GetType("psacommon.PSAUtils");
                if (null == T)
                {
                    Logger.Info(">>>Zalnotor not detected<<<");
                    return null;
                }
                // The method is static and parameterless, so both the target and the argument list
                // are null.
                object Ver = T.InvokeMember("getPSAVersion", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, null);
                if (Ver == null)
                {
                    Logger.Info(">>>Zalnotor not detected<<<");
                    return null;
                }

                // The exact type name is compared, so a subclass of Version would also be reported
                // as not detected.
                if (Ver.GetType().FullName != "System.Version")
                {
                    Logger.Info(">>>Zalnotor not detected<<<");
                    return null;
                }
                else
                {
                    Version ZalnotorVersion = (Version)Ver;
                    Logger.Info(String.Format(">>>Detected Zalnotor version ({0})<<<", ZalnotorVersion));
                    return ZalnotorVersion;
                }
            }
            catch (Exception)
            {
                Logger.Info(">>>Zalnotor not detected<<<");
                return null;
            }
        }

        static public Version getPSABUVersion()
        {
            Version v = getPSAVersion();
            if (v == null)
            {
                return null;
            }
            Version backupVersion = new Version(v.Major, v.Minor);
            Logger.Info(String.Format("getPSABUVersion: ({0})", backupVersion));
            return backupVersion;
        }

    }
}
