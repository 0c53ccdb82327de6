using System;
using System.IO;
using System.Collections;
using System.Security;
using ForeignMigratorCore.Logger;
using ForeignMigratorCore;

namespace DraveVio
{
    // Интерфейс для получения quickinfo и прочей информации от агента
    public interface IAgentQuickInfo
    {
        // Возвращает quickinfo в формате XML
        // Если что-то пошло не так - выбрасывает исключение с описанием ошибки
        string GetQuickInfoXml();
        // Возвращает IP-адреса клиентов в формате XML для указанных доменов в elmList
        // Если что-то пошло не так - выбрасывает исключение с описанием ошибки
        string GetIPAddressesXml(string selectedAccounts);
        void getAllClientsAndDomains(out ArrayList selectedClients, out ArrayList selectedDomains);
        void parseClientsAndDomains(string selectedAccounts, out ArrayList selectedClients, out ArrayList selectedDomains, out BackupSettings backupSettings);
    }

    // Интерфейс, поддерживающий стандартные этапы резервного копирования настроек ПО.
    public interface IBackupDump
    {
        // Подготовительные действия перед сбором настроек.
        // директория, в которую будет производится выгрузка настроек назначения
        void PreProcessDump(string backupDir);

        // Действия для завершения процесса резервного копирования настроек
        // директория, в которую будет производится выгрузка настроек назначения
        void PostProcessDump(string backupDir);

        // Непосредственная выгрузка настроек
        // backupDir директория, в которую производится выгрузка настроек назначения
        // selectedClients клиенты, необходимые к дампу
        // selectedDomains домены, необходимые к дампу
        // return строка с результатом выгрузки настроек
        string DumpSelected(string backupDir, ArrayList selectedClients, ArrayList selectedDomains, BackupSettings backupSettings);
    }
    
    // Модуль для записи бекапа панели
    public class DumpWriter
    {
        IAgentQuickInfo m_quickInfoEngine;
        IBackupDump m_backupDump;
        // описание параметров бекапа
        private DumpDescription m_dumpDesc;
        // Путь к основной dump-директории
        private string m_backupDirectory;
        
        public DumpWriter(IAgentQuickInfo quickInfoEngine, IBackupDump backupDump)
        {
            m_quickInfoEngine = quickInfoEngine;
            m_backupDump = backupDump;
        }

        // Создаем директории для бекапа
        private string createDumpDirectories()
        {
            string dir = m_dumpDesc.m_RemoteNativeDumpDirectory;
            // Appends "/" unless the path already ends with a slash or backslash: "C:\dump"
            // becomes "C:\dump/", while "C:\dump\" is kept as is.
            m_backupDirectory = dir + (dir.EndsWith("/") || dir.EndsWith("\\") ? "" : "/");
            try
            {
                FileUtils.CreateDirectory(m_backupDirectory, true);
            }
            catch (Exception e)
            {
                throw new MigratorException(string.Format("Could not create dump directory ({0})",
                    m_backupDirectory), e);
            }

            return m_backupDirectory;
        }
        
        /// <summary>
        /// dumpDesc must not be null. Each call overwrites m_dumpDesc and m_backupDirectory.
        /// </summary>
        public DumpDescription GetDump(DumpDescription dumpDesc, string accountsInfo)
        {
            if (dumpDesc == null)
            {
                throw new ArgumentNullException("dumpDesc");
            }

            Logger.Debug(string.Format("DumpWriter::GetDump started. accountsInfo ({0})", accountsInfo));

            m_dumpDesc = dumpDesc;
            // The directory is created before PreProcessDump, so every stage receives an existing
            // path that ends with a separator.
            string backupDir = createDumpDirectories();
            // Подготавливаем площадку для дампа платформы 
            m_backupDump.PreProcessDump(backupDir);

            // Перечень клиентов, требуемых к экспорту
            ArrayList selectedClients;
            // Перечень доменов, требуемых к экспорту
            ArrayList selectedDomains;
            BackupSettings backupSettings;
            // Only null means "everything with default settings". Any other string, including an
            // empty one, goes to parseClientsAndDomains, which also supplies the settings.
            if (null == accountsInfo)
            {
                backupSettings = new BackupSettings();
                m_quickInfoEngine.getAllClientsAndDomains(out selectedClients, out selectedDomains);
            }
            else
            {
                m_quickInfoEngine.parseClientsAndDomains(accountsInfo, out selectedClients, out selectedDomains, out backupSettings);
            }

            // The result string returned by DumpSelected is discarded.
            m_backupDump.DumpSelected(backupDir, selectedClients, selectedDomains, backupSettings);

            // Завершаем процесс выгрузки настроек
            m_backupDump.PostProcessDump(backupDir);

            Logger.Debug("DumpWriter::GetDump successfully finished");

            // Returns the same description object that was passed in.
            return m_dumpDesc;
        }
    }
}
