using System;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;
using System.Security;
using Ionic.Zip;
using System.Security.Principal;

using FenvoRo.WindowsForms.ErrorReporting;

namespace Upgrade_Utility
{
    internal class FileInterface
    {
        /// <summary>
        /// Extract applies this to every archive it opens, both the outer .mdu and the inner .mup.
        /// </summary>
        private const string PASSWORD = "ZIP_PASSWORD_PLACEHOLDER";

        /// <summary>
        /// Holds bare file names, not paths, and is null rather than empty when the last successful
        /// scan found no matching archive.
        /// </summary>
        private static string[] _upgradeList;
        internal static string[] UpgradeList
        {
            get { return _upgradeList; }
        }

        /// <summary>
        /// Only GetUpgradeDetails lowers this flag, and only EmptyDeviceDetails raises it again.
        /// </summary>
        private static bool _downloadKernel = true;
        internal static bool DownloadKernel
        {
            get { return _downloadKernel; }
        }

        private static string _upgradeVersionKeyword = string.Empty;
        internal static string UpgradeVersionKeyword
        {
            get { return _upgradeVersionKeyword; }
        }

        private static string _upgradeVersionNumber = string.Empty;
        internal static string UpgradeVersionNumber
        {
            get { return _upgradeVersionNumber; }
        }

        private static DateTime _upgradeVersionDate = new DateTime();
        internal static DateTime UpgradeVersionDate
        {
            get { return _upgradeVersionDate; }
        }

        /// <summary>
        /// this function is used to populate the _upgradeList with upgrades listed in the Descriptions file
        /// </summary>
        internal bool GetUpgradeFiles()
        {
            LogFile.AppendLogFile("Getting local upgrade files...");
            // The method returns false only when the directory is missing or an exception occurs.
            // Finding no matching archive still returns true.
            string localDirectoryPath = UpgradeUtilities.GetLocalDirectoryPath();
            if (!Directory.Exists(localDirectoryPath))
            {
                return false;
            }

            string zipFileName = null;
            string devName = null;
            ArrayList upgradeList = new ArrayList();

            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(localDirectoryPath);
                foreach (FileInfo fileInfo in dirInfo.GetFiles("*.mdu"))
                {
                    zipFileName = fileInfo.Name;
                    // The device name is lower-cased to match the lower-cased description text, so
                    // the tests below ignore case. An empty device name skips every archive.
                    devName = UpgradeUtilities.ConfigureDevName().ToLower();
                    if (!string.IsNullOrEmpty(devName))
                    {
                        // The .mdf is read from inside the archive without unpacking it to disk.
                        // An unreadable archive yields an empty string and is skipped.
                        string descriptionFile = ExtractDescriptionFile(zipFileName, UpgradeUtilities.GetLocalDirectoryPath(), true).ToLower();
                        if (!string.IsNullOrEmpty(descriptionFile))
                        {
                            string[] tmp = Regex.Split(descriptionFile, "\r\n");
                            if (tmp.Length <= 0)
                            {
                                break;
                            }

                            if (!UpgradeUtilityDlg.DevelopmentMode)
                            {
                                // These are substring tests: device mk8-a is listed for a first
                                // line of mk8-a,mk8-b, and device abc would also match a line
                                // naming abcd. The device name and the first line must both
                                // contain mk8 or both lack it, so a mixed pair is never listed.
                                if (tmp[0].Contains(devName) && tmp[0].Contains("mk8") && devName.Contains("mk8"))
                                {
                                    upgradeList.Add(Path.GetFileName(zipFileName));
                                }
                                else if (!tmp[0].Contains("mk8") && !devName.Contains("mk8") && tmp[0].ToLower().Contains(devName.ToLower()) && Path.GetExtension(zipFileName).Equals(".mdu"))
                                {
                                    upgradeList.Add(Path.GetFileName(zipFileName));
                                }
                            }
                            else if (UpgradeUtilityDlg.DevelopmentMode)
                            {
                                // Development mode lists every archive whose description is
                                // non-empty, whatever the device.
                                upgradeList.Add(Path.GetFileName(zipFileName));
                            }
                        }
                    }
                }

                // The old list is dropped before the new one is published, so a scan with no
                // matches leaves UpgradeList null.
                if (_upgradeList != null)
                {
                    Array.Clear(_upgradeList, 0, _upgradeList.Length);
                    _upgradeList = null;
                }

                if (upgradeList.Count > 0)
                {
                    _upgradeList = (string[])upgradeList.ToArray(typeof(string));
                }
                return true;
            }
            catch (Exception ex)
            {
                // A failure during the scan returns before the list is replaced, so the previous
                // UpgradeList stays as it was.
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
                return false;
            }
        }
        /// <summary>
        /// retrieve the Description section from the file specified by 'sFileName'
        /// </summary>
        internal string FindDescription(string sFileName, bool isFullDescription)
        {
            // Looks for an .mdf file with the same base name in the local directory: a.mdu maps to
            // a.mdf.
            string localDirectoryPath = UpgradeUtilities.GetLocalDirectoryPath();

            if (!Directory.Exists(localDirectoryPath))
            {
                // When the local directory is missing, UPGRADE_DIRECTORY_PATH is created before
                // the lookup continues.
                Directory.CreateDirectory(UpgradeUtilities.UPGRADE_DIRECTORY_PATH);
            }

            // Only the base name is kept, so any directory part or extension in the argument is
            // ignored.
            sFileName = Path.GetFileNameWithoutExtension(sFileName);
            sFileName += ".mdf";
            string sFilePath = string.Format("{0}{1}{2}", localDirectoryPath, Path.DirectorySeparatorChar, sFileName);

            try
            {
                if (File.Exists(sFilePath))
                {
                    string sFileContent = String.Empty;
                    using (StreamReader sr = new StreamReader(sFilePath))
                    {
                        sFileContent = sr.ReadToEnd();
                    }

                    if (isFullDescription)
                    {
                        return sFileContent;
                    }

                    // Line index 3 is the short description. A file with fewer than four lines
                    // returns an empty string, and so do a missing file and a read error.
                    string[] sTokens = Regex.Split(sFileContent, "\r\n");
                    if (sTokens.Length > 3)
                    {
                        return sTokens[3];
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
            }

            return string.Empty;
        }
        /// <summary>
        /// Extract the description file from upgrade zip file
        /// </summary>
        internal string ExtractDescriptionFile(string zipFileName, string upgradeDirectory, bool isFullDescription)
        {
            // Opens the archive at upgradeDirectory/zipFileName and decodes its first .mdf entry
            // as UTF-7 text in memory. Nothing is written to disk.
            if (string.IsNullOrEmpty(upgradeDirectory))
            {
                return string.Empty;
            }

            string zipFilePath = string.Format("{0}{1}{2}", upgradeDirectory, Path.DirectorySeparatorChar, zipFileName);

            System.Text.UTF7Encoding encoding = null;
            byte[] byteOutData = null;

            MemoryStream mem;
            try
            {
                using (ZipFile aZip = ZipFile.Read(zipFilePath))
                {
                    mem = new MemoryStream();
                    foreach (ZipEntry e in aZip)
                    {
                        // Only the first entry with an .mdf extension is read, and this extension
                        // test is case-sensitive.
                        if (Path.GetExtension(e.ToString()).Equals(".mdf"))
                        {
                            e.Extract(mem);
                            break;
                        }
                    }

                    mem.Seek(0, SeekOrigin.Begin);
                    // The entry is copied into a fixed 7168-byte buffer, and the whole buffer is
                    // decoded, so shorter content is followed by NUL characters. An entry longer
                    // than the buffer makes Read throw, and the catch below turns that into an
                    // empty string.
                    byte[] byteData = new byte[7168];

                    while (mem.Read(byteData, 0, (int)mem.Length) > 0) { }

                    byteOutData = new byte[byteData.Length];

                    encoding = new System.Text.UTF7Encoding();
                    System.Buffer.BlockCopy(byteData, 0, byteOutData, 0, byteData.Length);
                }
            }
            catch
            {
                return string.Empty;
            }

            if (isFullDescription)
            {
                return encoding.GetString(byteOutData);
            }

            string[] tokens = Regex.Split(encoding.GetString(byteOutData), "\r\n");
            if (tokens.Length > 3)
            {
                return UpgradeUtilities.FormatString(tokens[3]);
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// function to extract elements from the specified zip file(archive)
        /// </summary>
        internal bool Extract(string zipFileName, string sDestination)
        {
            // Unpacks every entry into sDestination and overwrites existing files. Any failure is
            // logged and reported, and the method returns false.
            try
            {
                LogFile.AppendLogFile("Extracting " + System.IO.Path.GetFileName(zipFileName));
                using (ZipFile zipFile = ZipFile.Read(zipFileName))
                {
                    zipFile.Password = PASSWORD;
                    // An empty destination means the current directory. Resolving it to a full
                    // path lets IsWithinDirectory compare absolute paths.
                    string destinationRoot = Path.GetFullPath(string.IsNullOrEmpty(sDestination) ? "." : sDestination);
                    foreach (ZipEntry entry in zipFile)
                    {
                        // The check runs per entry inside the loop, so entries before a rejected
                        // one have already been written when the exception stops extraction.
                        if (!IsWithinDirectory(destinationRoot, entry.FileName))
                        {
                            throw new IOException("Archive entry '" + entry.FileName + "' lies outside the destination folder");
                        }
                        // Resetting the attributes means the extracted files do not keep read-only
                        // or other attributes stored in the archive.
                        entry.Attributes = System.IO.FileAttributes.Normal;
                        entry.Extract(sDestination, ExtractExistingFileAction.OverwriteSilently);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LogFile.AppendLogFile("Error whilst extracting files");
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
                return false;
            }
        }

        private static bool IsWithinDirectory(string rootFullPath, string entryName)
        {
            // The added separator stops root C:\dest from accepting C:\destination\x. With root
            // C:\dest\, an entry ..\x resolves to C:\x and fails the check.
            string root = rootFullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string target = Path.GetFullPath(Path.Combine(root, entryName));
            // Case is ignored, as Windows path comparison does.
            return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// function to retrieve upgrade details from the description file(.mdf)
        /// </summary>
        internal bool GetUpgradeDetails()
        {
            LogFile.AppendLogFile("GetUpgradeDetails");
            // Reads the .mdf in the temp directory, where GetLocalUpgrade unpacks it, and fills
            // the static kernel and version fields.
            string directory = UpgradeUtilities.TEMP_DIRECTORY_PATH;

            if (!Directory.Exists(directory))
            {
                return false;
            }
            string upgrade = String.Empty;
            DirectoryInfo dirInfo = new DirectoryInfo(directory);

            FileInfo[] fileInfo = null;

            try
            {
                fileInfo = dirInfo.GetFiles("*.mdf");
            }
            catch (SecurityException s)
            {
                LogFile.AppendLogFile("GetUpgradeDetails: The denied permission is: " + s.DenySetInstance.ToString());
                LogFile.AppendLogFile("The demanded permission is: " + s.Demanded.ToString());
                ExceptionReporter.ReportAndLogException(new Exception(s.DenySetInstance.ToString()));
                return false;
            }

            // When there are several .mdf files, only the first one returned is used.
            if (fileInfo.Length > 0)
            {
                upgrade = fileInfo[0].ToString();
            }

            if (string.IsNullOrEmpty(upgrade))
            {
                return false;
            }

            string sFileContent = String.Empty;

            try
            {
                using (StreamReader sr = new StreamReader(Path.Combine(directory, upgrade)))
                {
                    sFileContent = sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
                return false;
            }

            string[] tokens = Regex.Split(sFileContent, "\r\n");
            //check if kernel is in upgradefile and exists
            if (KernelFileExists())
            {
                if (tokens.Length > 1 && tokens[1].Equals("Backup"))
                {
                    _downloadKernel = false;
                }
            }
            else
            {
                _downloadKernel = false;
            }

            if (tokens.Length > 5)
            {
                string[] tmp = tokens[5].Split(',');
                // The keyword is stored before the date is parsed, so a parse failure leaves a new
                // keyword beside the previous date and version number.
                _upgradeVersionKeyword = tmp[0];

                try
                {
                    // NUL characters are trimmed from the time field before parsing.
                    _upgradeVersionDate = DateTime.Parse(tmp[1] + " " + tmp[2].Trim('\0'));
                }
                catch (Exception ex)
                {
                    ExceptionReporter.ReportAndLogException(ex.Message, ex);
                    return false;
                }

                _upgradeVersionNumber = tokens[2];
            }
            else
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// function to remove all upgrade files holded by the local directory
        /// </summary>
        internal void RemoveAllUpgrades()
        {
            // Deletes only .mdu archives from the local directory. A file that fails to delete is
            // reported, and the loop goes on with the rest.
            string localPath = UpgradeUtilities.GetLocalDirectoryPath();
            if (string.IsNullOrEmpty(localPath))
            {
                return;
            }

            if (Directory.Exists(localPath))
            {
                string[] fileEntries = null;

                try
                {
                    fileEntries = Directory.GetFiles(localPath);
                }
                catch (Exception ex)
                {
                    ExceptionReporter.ReportAndLogException(ex.Message, ex);
                    return;
                }

                string fileName = null;
                for (int i = 0; i < fileEntries.Length; i++)
                {
                    fileName = fileEntries[i];
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        try
                        {
                            if (File.Exists(fileName))
                            {
                                if (Path.GetExtension(fileName).Equals(".mdu"))
                                {
                                    File.Delete(fileName);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ExceptionReporter.ReportAndLogException(ex.Message, ex);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// function to remove Description and Upgrade files from the Temp folder
        /// </summary>
        internal void RemoveOldMupAndMdfFiles()
        {
            // Deletes .mup and .mdf files from the temp directory and leaves the other unpacked
            // files in place. The extension tests are case-sensitive, and a failed delete is not
            // caught here.
            string tempDirectory = UpgradeUtilities.TEMP_DIRECTORY_PATH;
            if (!Directory.Exists(tempDirectory))
            {
                return;
            }

            if (Directory.Exists(tempDirectory))
            {
                string[] fileEntries = null;

                try
                {
                    fileEntries = Directory.GetFiles(tempDirectory);
                }
                catch (Exception ex)
                {
                    ExceptionReporter.ReportAndLogException(ex.Message, ex);
                    return;
                }

                string fileName = null;
                for (int i = 0; i < fileEntries.Length; i++)
                {
                    fileName = fileEntries[i];
                    if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
                    {
                        if (Path.GetExtension(fileName).Equals(".mup") || Path.GetExtension(fileName).Equals(".mdf"))
                        {
                            File.Delete(fileName);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// function to remove only .mdf files from the local upgrade directory
        /// </summary>
        internal void RemoveDescriptionFiles()
        {
            // Deletes .mdf files from the local directory. Only the listing step catches errors; a
            // failed delete reaches the caller.
            string localDirectory = UpgradeUtilities.GetLocalDirectoryPath();

            if (Directory.Exists(localDirectory))
            {
                string[] fileEntries = null;

                try
                {
                    fileEntries = Directory.GetFiles(localDirectory);
                }
                catch (Exception ex)
                {
                    ExceptionReporter.ReportAndLogException(ex.Message, ex);
                    return;
                }

                string fileName = null;
                for (int i = 0; i < fileEntries.Length; i++)
                {
                    fileName = fileEntries[i];
                    if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName) && Path.GetExtension(fileName).Equals(".mdf"))
                    {
                        File.Delete(fileName);
                    }
                }
            }
        }

        internal void RemoveTempUpgradeDirectory()
        {
            // Removes the temp directory and everything in it. Failures are reported but not
            // thrown, so the caller carries on with whatever remains.
            try
            {
                if (Directory.Exists(UpgradeUtilities.TEMP_DIRECTORY_PATH))
                {
                    Directory.Delete(UpgradeUtilities.TEMP_DIRECTORY_PATH, true);
                }
            }
            catch (Exception ex)
            {
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
            }
        }

        internal bool GetLocalUpgrade(string sUpgradeFileName)
        {
            // Starting from an empty temp directory keeps an earlier upgrade's .mdf or .cde files
            // from being read as this one's.
            RemoveTempUpgradeDirectory();

            // Only the file name is kept, so the archive is always looked up in the local
            // directory.
            sUpgradeFileName = Path.GetFileName(sUpgradeFileName);
            string sLocalPath = UpgradeUtilities.GetLocalDirectoryPath();
            if (String.IsNullOrEmpty(sLocalPath))
            {
                LogFile.AppendLogFile("GetLocalUpgrade: upgrade directory null or empty");
                return false;
            }

            string sUpgradePath = string.Format("{0}{1}{2}", sLocalPath, Path.DirectorySeparatorChar, sUpgradeFileName);
            string sDestination = UpgradeUtilities.TEMP_DIRECTORY_PATH;

            // This is a two-stage unpack: the .mdu goes into the temp directory, its .mdf names
            // the inner .mup, and that .mup is unpacked into the same directory.
            if (Extract(sUpgradePath, sDestination))
            {
                sUpgradePath = GetMupFileName();
                if (string.IsNullOrEmpty(sUpgradePath))
                {
                    LogFile.AppendLogFile("GetLocalUpgrade: no mup file name");
                    return false;
                }
                if (Extract(UpgradeUtilities.TEMP_DIRECTORY_PATH + Path.DirectorySeparatorChar + sUpgradePath, sDestination))
                {
                    // The details must be read before RemoveOldMupAndMdfFiles deletes the .mdf
                    // they come from.
                    if (!GetUpgradeDetails())
                    {
                        return false;
                    }
                    RemoveOldMupAndMdfFiles();
                }
                else
                {
                    LogFile.AppendLogFile("GetLocalUpgrade: extracting mup failed");
                    return false;
                }
            }
            else
            {
                LogFile.AppendLogFile("GetLocalUpgrade: extracting mdu failed");
                return false;
            }

            return true;
        }

        internal bool CompareUpgrades(string internetDescription)
        {
            // Returns true when there is nothing to compare: no internet description, no internet
            // upgrade list, or an empty list.
            if (string.IsNullOrEmpty(internetDescription))
            {
                return true;
            }

            string localPath = UpgradeUtilities.GetLocalDirectoryPath();
            string localUpgrade = null;

            if (Directory.Exists(localPath))
            {
                string[] fileEntries = null;

                try
                {
                    fileEntries = Directory.GetFiles(localPath);
                }
                catch (Exception ex)
                {
                    ExceptionReporter.ReportAndLogException(ex.Message, ex);
                    return false;
                }

                if (InternetInterface.UpgradeList == null)
                {
                    return true;
                }

                string internetUpgrade = string.Empty;
                if (InternetInterface.UpgradeList.Length > 0)
                {
                    internetUpgrade = InternetInterface.UpgradeList[0];
                }
                else
                {
                    return true;
                }

                for (int i = 0; i < fileEntries.Length; i++)
                {
                    // File names are compared, ignoring case, against the first internet upgrade
                    // name only.
                    if (internetUpgrade.ToLower().Equals(Path.GetFileName(fileEntries[i].ToLower())))
                    {
                        LogFile.AppendLogFile(string.Format("Indentical local upgrade found - {0}", fileEntries[i]));
                        localUpgrade = fileEntries[i];
                        break;
                    }
                }
            }

            // With no matching local file, localUpgrade stays null and the archive path becomes
            // just the directory plus a separator. An empty description returns false.
            string localDescription = ExtractDescriptionFile(Path.GetFileName(localUpgrade), UpgradeUtilities.GetLocalDirectoryPath(), true);
            if (string.IsNullOrEmpty(localDescription))
            {
                return false;
            }

            // string.Compare is culture-sensitive here. The method returns true when the local
            // description sorts equal to or after the internet one; identical texts give 0 and so
            // return true.
            if (string.Compare(localDescription, internetDescription) > -1)
            {
                return true;
            }

            return false;
        }
        internal bool CopyFileToLocalDirectory(string filePath)
        {
            // Copies filePath into the local directory unless a file of that name is already
            // there. Returns false in that case and true after copying.
            bool bFound = false;
            string[] fileEntries = null;

            try
            {
                fileEntries = Directory.GetFiles(UpgradeUtilities.GetLocalDirectoryPath());
            }
            catch (Exception ex)
            {
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
                // Listing errors are reported and rethrown. Copy errors below are rethrown without
                // being reported.
                throw ex;
            }

            foreach (string entry in fileEntries)
            {
                // This name comparison is case-sensitive.
                if (Path.GetFileName(entry).Equals(Path.GetFileName(filePath)))
                {
                    bFound = true;
                    break;
                }
            }

            if (bFound)
            {
                return false;
            }

            //Copy file to local directory
            try
            {
                // File.Copy is called without overwrite, so it never replaces an existing file.
                File.Copy(filePath, UpgradeUtilities.GetLocalDirectoryPath() + Path.DirectorySeparatorChar + Path.GetFileName(filePath));
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return true;
        }

        internal bool CompareUpgradeToDevice(string localUpgrade)
        {
            string localDescription = ExtractDescriptionFile(Path.GetFileName(localUpgrade), UpgradeUtilities.GetLocalDirectoryPath(), true);
            if (string.IsNullOrEmpty(localDescription))
            {
                return false;
            }

            string[] tokens = Regex.Split(localDescription, "\r\n");
            if (tokens.Length > 0)
            {
                foreach (string token in tokens[0].Split(','))
                {
                    if (token.ToLower().Equals(UpgradeUtilities.ConfigureDevName().ToLower()))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        internal string GetMupFileName()
        {
            string directory = UpgradeUtilities.TEMP_DIRECTORY_PATH;

            if (!Directory.Exists(directory))
            {
                return null;
            }

            string upgrade = null;
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(directory);
                FileInfo[] fileInfo = dirInfo.GetFiles("*.mdf");

                if (fileInfo == null)
                {
                    return null;
                }

                // There is one slot per .mdf file, filled only when that file qualifies for the
                // device.
                string[] sUpgradeArray = new string[fileInfo.Length];

                string sDevicename = UpgradeUtilities.ConfigureDevName().ToLower();

                string sFileContent = string.Empty;
                for (int i = 0; i < fileInfo.Length; i++)
                {
                    upgrade = fileInfo[i].ToString();
                    sFileContent = string.Empty;
                    try
                    {
                        using (StreamReader sr = new StreamReader(Path.Combine(directory, upgrade)))
                        {
                            sFileContent = sr.ReadToEnd();
                        }
                    }
                    catch (Exception) { }

                    // An unreadable file is treated as empty text, so outside development mode it
                    // never qualifies.
                    string[] tokens = Regex.Split(sFileContent, "\r\n");
                    if (tokens.Length > 0)
                    {
                        if (UpgradeUtilityDlg.DevelopmentMode)
                        {
                            sUpgradeArray[i] = tokens[4];
                        }
                        else if (tokens[0].ToLower().Contains(sDevicename.ToLower()) && tokens[0].ToLower().Contains("mk8") && sDevicename.ToLower().Contains("mk8"))
                        {
                            sUpgradeArray[i] = tokens[4];
                        }
                        else if (!tokens[0].ToLower().Contains("mk8") && !sDevicename.ToLower().Contains("mk8") && tokens.Length > 4)
                        {
                            sUpgradeArray[i] = tokens[4];
                        }
                    }
                }

                // Only the first slot is returned. It is null if the first .mdf did not qualify,
                // and an empty string is returned when there are no .mdf files.
                if (sUpgradeArray.Length > 0)
                {
                    return sUpgradeArray[0];
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
            }

            return null;
        }

        internal void EmptyDeviceDetails()
        {
            // Restores the initial values so the next GetUpgradeDetails call starts from a kernel
            // download flag of true and empty version details.
            _downloadKernel = true;
            _upgradeVersionDate = new DateTime();
            _upgradeVersionKeyword = String.Empty;
            _upgradeVersionNumber = String.Empty;
        }

        internal bool KernelFileExists()
        {
            // Any .cde file directly in the temp directory counts. A missing directory or a
            // listing error gives false.
            string dir = UpgradeUtilities.TEMP_DIRECTORY_PATH;
            if (Directory.Exists(dir))
            {
                DirectoryInfo dirInfo = new DirectoryInfo(dir);
                FileInfo[] fileInfo = null;
                try
                {
                    fileInfo = dirInfo.GetFiles("*.cde");
                    if (fileInfo.Length > 0)
                    {
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
            }

            return false;
        }
    }
}
