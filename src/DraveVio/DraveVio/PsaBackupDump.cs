/*
 * Dumps the panel with its own psabackup tool in three steps: PreProcessDump checks for the panel
 * and removes any old dump file, DumpSelected runs psabackup.exe into that file, and
 * PostProcessDump checks that the file exists and logs its size. All three build the dump path by
 * plain string concatenation of backupDir and Msc.psabackupDumpFilename, so any separator must
 * come from one of the two parts.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;

namespace DraveVio
{
    // Дамп панели её собственной утилитой резервного копирования psabackup
    public class PsaBackupDump : IBackupDump
    {
        public void PreProcessDump(string backupDir)
        {
            // On failure this throws before any file is deleted.
            if (!PsaUtils.InitBackup())
            {
                throw new MigratorException("PsaBackupDump::PreProcessDump Zalnotor not detected", null);
            }
            // File.Delete ничего не делает, если файла нет
            File.Delete(backupDir + Msc.psabackupDumpFilename);
        }

        public string DumpSelected(string backupDir, ArrayList selectedClients, ArrayList selectedDomains, BackupSettings backupSettings)
        {
            string arguments = String.Format("\"--output-file={0}\"", backupDir + Msc.psabackupDumpFilename);
            if (selectedClients.Count > 0)
            {
                // Names are joined with commas, so clients a and b give "--clients=a,b"; an empty
                // list adds no option at all.
                arguments += String.Format(" \"--clients={0}\"", String.Join(",", selectedClients.ToArray()));
            }
            if (selectedDomains.Count > 0)
            {
                arguments += String.Format(" \"--domains={0}\"", String.Join(",", selectedDomains.ToArray()));
            }
            if (backupSettings.OnlyHosting)
            {
                arguments += " --only-hosting";
            }
            if (backupSettings.DumpServerInfo)
            {
                arguments += " --server";
            }
            Logger.Debug(String.Format("PsaBackupDump::DumpSelected psabackup {0}", arguments));

            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(PsaUtils.getPSAInstallDir(), @"bin\psabackup.exe"), arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (Process process = Process.Start(startInfo))
            {
                // Output is read to the end before WaitForExit, because waiting first can block
                // once the redirected pipe buffer fills.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Any non-zero exit code throws, and the captured output goes into the message.
                if (process.ExitCode != 0)
                {
                    throw new MigratorException(String.Format("PsaBackupDump::DumpSelected psabackup exited with code ({0}): {1}",
                        process.ExitCode, output), null);
                }
                return output;
            }
        }

        public void PostProcessDump(string backupDir)
        {
            FileInfo dump = new FileInfo(backupDir + Msc.psabackupDumpFilename);
            if (!dump.Exists)
            {
                throw new MigratorException(String.Format("PsaBackupDump::PostProcessDump dump file ({0}) not found", dump.FullName), null);
            }
            Logger.Info(String.Format("PsaBackupDump::PostProcessDump dump file ({0}), size ({1})", dump.FullName, dump.Length));
        }
    }
}
