/*
 * Carries user settings over to a new version. When the per-user roaming config for the running
 * version does not exist, it scans the sibling version directories and picks the one with the
 * highest version that holds a user.config. It then copies that file into place and reloads
 * Settings. If the current file exists or no former one is found, nothing changes.
 */
using System;
using System.Reflection;
using log4net;
using DatevClient.Service.Api;
using DatevClient.Service.Properties;
using System.Configuration;
using System.IO;

namespace DatevClient.Service.Bean
{
    internal class ConfigurationService : IConfigurationService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void CheckConfiguration()
        {
            String currentConfigFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoaming).FilePath;

            if (File.Exists(currentConfigFile))
            {
                log.Info("Actual configuration file found.");
                return;
            }

            String currentDirectory = Path.GetDirectoryName(currentConfigFile);
            // Every sibling of the current version directory is treated as a candidate former
            // version; on a profile's first start there is no such directory and no former version.
            String versionsDirectory = Directory.GetParent(currentDirectory).ToString();
            string[] parentsSubdirectories = Directory.Exists(versionsDirectory) ? Directory.GetDirectories(versionsDirectory) : new string[0];

            String newestFormerConfigFile = null;
            String newestFormerVersion = null;
            foreach (string sub in parentsSubdirectories)
            {
                if (!sub.Equals(currentDirectory))
                {
                    String directory = Path.GetFileName(sub);
                    // The first directory holding a user.config is accepted without parsing. Later
                    // directory names are parsed and replace it only when their version is higher,
                    // and a name that is not dotted integers makes int.Parse throw out of
                    // CheckConfiguration.
                    if (newestFormerVersion == null || !IsVersionLessOrEqual(directory, newestFormerVersion))
                    {
                        string path = $"{sub}\\user.config";
                        if (File.Exists(path))
                        {
                            newestFormerConfigFile = path;
                            newestFormerVersion = Path.GetFileName(sub);
                        }
                    }
                }
            }

            if (newestFormerConfigFile == null)
            {
                log.Info("No actual or former configuration file found.");
                return;
            }

            log.Info($"Found former configuration file {newestFormerConfigFile}.");
            // The current version's directory is made only when its settings are first saved.
            Directory.CreateDirectory(currentDirectory);
            // The copy cannot collide, because the method returned earlier if the current file
            // existed; Reload makes Settings read the copied values.
            File.Copy(newestFormerConfigFile, currentConfigFile);
            Settings.Default.Reload();
        }

        /// <summary>
        /// Compares part by part over the shorter length. "1.10" against "1.9" is false at 10 &gt;
        /// 9, while "1.2.3" against "1.2" is true because equal leading parts count as less or
        /// equal.
        /// </summary>
        private bool IsVersionLessOrEqual(String version, String maxVersion)
        {
            int[] intVersion = VersionStringToArray(version);
            int[] intMaxVersion = VersionStringToArray(maxVersion);

            int maxRange = intVersion.Length > intMaxVersion.Length ? intMaxVersion.Length : intVersion.Length;
            for (int i = 0; i < maxRange; i++)
            {
                if (intVersion[i] > intMaxVersion[i])
                {
                    return false;
                }
                else if (intVersion[i] < intMaxVersion[i])
                {
                    return true;
                }
            }
            return true;
        }

        private int[] VersionStringToArray(String version)
        {
            String[] versionValues = version.Split('.');
            int[] returnArray = new int[versionValues.Length];

            for (int i = 0; i < versionValues.Length; i++)
            {
                returnArray[i] = int.Parse(versionValues[i]);
            }

            return returnArray;
        }
    }
}
