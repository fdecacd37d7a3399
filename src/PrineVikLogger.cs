/*
 * Configures log4net from a named XML file. It looks first in a LogConfig folder under the common
 * application data folder, then in a LogConfig folder next to the application directory.
 * InitLogger returns true once either location configures the logger and false when neither does.
 */
using System;
using System.IO;

using BelsaTra.Utils;

using log4net.Config;

namespace PrineVik
{
    public class PrineVikLogger
    {
        public static bool InitLogger(String logConfigFileName)
        {
            String logConfigFile = GenUtils.GetSpecialFolder(
                Environment.SpecialFolder.CommonApplicationData, true, "LogConfig");
            logConfigFile = Path.Combine(logConfigFile, logConfigFileName);

            if (ConfigureLogger(logConfigFile))
                return true;
            else
            {
                logConfigFile = Path.Combine(Path.Combine(GenUtils.GetAppDir(), "..\\LogConfig"), logConfigFileName);
                return ConfigureLogger(logConfigFile);
            }
        }

        private static bool ConfigureLogger(string logConfigFilePath)
        {
            FileInfo logConfigFile = new FileInfo(logConfigFilePath);

            if (!logConfigFile.Exists)
                return false;

            // A read-only file counts as unusable, so InitLogger falls through to the second
            // location.
            if (logConfigFile.IsReadOnly)
                return false;

            XmlConfigurator.Configure(logConfigFile);

            return true;
        }
    }
}
