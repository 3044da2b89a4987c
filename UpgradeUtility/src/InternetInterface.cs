/*
 * Fetches an HTML index of upgrade packages from the address given by
 * UpgradeUtilities.GetInternetURL, picks the .mdu links that suit the configured device, and
 * downloads and unpacks the chosen one. GetInternetUpgradesList starts an STA worker that reads
 * the page, loads it into a WebBrowser through parseHTML, and stores the result in the static
 * UpgradeList (normal mode) or AllUpgrades (development mode), then reports through
 * InternetMessage. GetInternetUpgrade starts a second worker that downloads UpgradeList[0],
 * extracts it twice through FileInterface, and reports through ProgressText and CloseProgressBox.
 * Description text for UpgradeList[0] comes from a matching .mdf file and is cached in a
 * per-instance buffer that AddUpgradeToList clears. Events from the workers are raised on those
 * worker threads, so UI handlers must marshal back themselves.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Collections;
using FenvoRo.WindowsForms.ErrorReporting;

namespace Upgrade_Utility
{
    class InternetInterface
    {
        #region Private Fields
        /// <summary>
        /// Static, so it is shared by every instance: AddUpgradeToList on one instance changes what
        /// DownloadFile and GetInternetUpgradeDescription use on all of them.
        /// </summary>
        private static string[] _upgradeList;
        /// <summary>
        /// Filled only in development mode, where parseHTML returns every .mdu link rather than
        /// just the device's file.
        /// </summary>
        private static string[] _allUpgrades;
        /// <summary>
        /// Cache of the .mdf text for UpgradeList[0]; an empty buffer means "not fetched yet" and
        /// triggers a download in GetInternetUpgradeDescription.
        /// </summary>
        private StringBuilder _descriptionFileText = new StringBuilder();
        /// <summary>
        /// Reset to false at the start of DownloadFile and set true only after both extractions and
        /// GetUpgradeDetails succeed.
        /// </summary>
        private bool _isDownloadSuccessful;
        /// <summary>
        /// Kept so CancelInternetDownload can reach the client used by the running DownloadFile;
        /// set to null again only on a WebException.
        /// </summary>
        private WebClient _wc;
        #endregion

        #region Public Properties
        internal static string[] UpgradeList
        {
            get { return _upgradeList; }
        }
        internal static string[] AllUpgrades
        {
            get { return _allUpgrades; }
        }
        internal bool IsDownloadSuccessful
        {
            get { return _isDownloadSuccessful; }
        }
        #endregion

        #region Events
        /// <summary>
        /// Carries a MessageEventArgs whose text is either "Upgrade Downloaded" or "Upgrade Not
        /// Downloaded"; listeners tell success from failure by that text.
        /// </summary>
        internal event EventHandler<EventArgs> InternetMessage;

        protected virtual void OnInternetMessage(EventArgs e)
        {
            if (InternetMessage != null)
            {
                InternetMessage(this, e);
            }
        }

        internal event EventHandler<EventArgs> ProgressText;

        protected virtual void OnProgressText(EventArgs e)
        {
            if (ProgressText != null)
            {
                ProgressText(this, e);
            }
        }

        /// <summary>
        /// Raised with a null EventArgs, so handlers must not dereference e.
        /// </summary>
        internal event EventHandler<EventArgs> CloseProgressBox;

        protected virtual void OnCloseProgressBox(EventArgs e)
        {
            if (CloseProgressBox != null)
            {
                CloseProgressBox(this, e);
            }
        }
        #endregion

        #region Internal Methods

        internal void GetInternetUpgradesList()
        {
            LogFile.AppendLogFile("GetInternetUpgradesList: Getting Internet upgrade files...");
            try
            {
                // The work runs on a separate thread so the caller returns at once; the result
                // arrives later through InternetMessage.
                Thread thread = new Thread(new ThreadStart(RunDownloadHtml));
                // WebBrowser, created in parseHTML on this thread, needs a single-threaded
                // apartment.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            catch (Exception exc)
            {
                ExceptionReporter.ReportAndLogException(exc.Message, exc);
            }
        }
        #endregion

        #region Private Methods

        private void RunDownloadHtml()
        {
            try
            {
                LogFile.AppendLogFile("RunDownloadHtml: Get the list of internet upgrades");
                WebClient client = new WebClient();
                // Reads the whole index page synchronously on this worker thread.
                Stream strm = client.OpenRead(UpgradeUtilities.GetInternetURL());
                StringBuilder strBuilder = new StringBuilder();
                using (StreamReader sr = new StreamReader(strm))
                {
                    strBuilder.Append(sr.ReadToEnd());
                }
                strm.Close();

                // The mode decides which static array receives the result; parseHTML also filters
                // differently per mode. A null result (browser stayed Uninitialized) is stored as
                // is.
                if (UpgradeUtilityDlg.DevelopmentMode)
                {
                    _allUpgrades = parseHTML(strBuilder.ToString());
                }
                else if (!UpgradeUtilityDlg.DevelopmentMode)
                {
                    //if in non dev mode only get the file that is for the device
                    _upgradeList = parseHTML(strBuilder.ToString());
                }

                // Raised even when parseHTML found no matching files, so "Upgrade Downloaded" only
                // means the page was read and parsed.
                OnInternetMessage(new MessageEventArgs("Upgrade Downloaded"));
            }
            catch (WebException exc)
            {
                // Network failures are logged only, while any other exception is also reported to
                // the user through ReportAndLogException.
                ExceptionReporter.LogException(exc);
                OnInternetMessage(new MessageEventArgs("Upgrade Not Downloaded"));
            }
            catch (Exception e)
            {
                ExceptionReporter.ReportAndLogException(e.Message, e);
                OnInternetMessage(new MessageEventArgs("Upgrade Not Downloaded"));
            }
        }

        /// <summary>
        /// Loads the HTML into an off-screen WebBrowser and returns the .mdu link texts that apply:
        /// the matching file for the current device in normal mode, or every .mdu link in
        /// development mode. Returns null if the browser never leaves Uninitialized.
        /// </summary>
        private string[] parseHTML(string html)
        {
            LogFile.AppendLogFile("parseHTML: Parsing the html file");
            WebBrowser webbrowser = null;
            HtmlDocument document = null;
            DateTime t = DateTime.Now;
            TimeSpan span = DateTime.Now - t;

            using (webbrowser = new WebBrowser())
            {
                // Setting DocumentText loads asynchronously, so the Document is not usable until
                // ReadyState reaches Complete.
                webbrowser.DocumentText = html;
                try
                {
                    t = DateTime.Now;
                    span = DateTime.Now - t;
                    // Polls for up to 60000 ms (60 s), calling UpgradeCtrl.DoEvnts each pass. On
                    // timeout the loop ends without error and the document is used in whatever
                    // state it reached.
                    do
                    {
                        UpgradeCtrl.DoEvnts();
                        span = DateTime.Now - t;
                    }
                    while ((span.TotalMilliseconds < 60000) && webbrowser.ReadyState != WebBrowserReadyState.Complete);
                    // Only the Uninitialized state gives up; Loading or Interactive after the
                    // timeout still go on to read the links.
                    if (webbrowser.ReadyState == WebBrowserReadyState.Uninitialized) { return null; }
                    document = webbrowser.Document;
                }
                catch (Exception e)
                {
                    ExceptionReporter.LogException(new Exception(e.ToString()));
                    throw e;
                }

            ArrayList foundUpgrades = new ArrayList();
            {
                string deviceName = null;
                deviceName = UpgradeUtilities.ConfigureDevName();
                // Renames this one configured device name before matching, so the file searched
                // for is based on "MicroLab Mk8".
                if (deviceName.Equals("MicroLoop Mk8")) deviceName = "MicroLab Mk8";

                if (!UpgradeUtilityDlg.DevelopmentMode)
                {
                    //if device = pt1000 come up with a dlg that gives them the option of 
                    //selecting the internet image.
                    if (deviceName.Equals("pulsetrace 1000"))
                    {
                        deviceName = "pt1000";
                        ArrayList foundFiles = new ArrayList();
                        //look for matching upgrade that is on internet site
                        foreach (HtmlElement link in document.GetElementsByTagName("A"))
                        {
                            // Link text is treated as the file name; the extension must be exactly
                            // lowercase ".mdu", while the name part is lowered before the Contains
                            // test.
                            if (!String.IsNullOrEmpty(link.GetAttribute("HREF")) &&
                                Path.GetFileNameWithoutExtension(link.InnerText).ToLower().Contains(deviceName) &&
                                Path.GetExtension(link.InnerText).Equals(".mdu"))
                            {
                                foundFiles.Add(link.InnerText);
                            }
                        }
                        // One match is taken without asking. Zero matches give an empty array.
                        if (foundFiles.Count == 1) foundUpgrades.Add(foundFiles[0]);
                        // With more matches only the first two are offered in PTDownload; any
                        // further matches are ignored.
                        if (foundFiles.Count > 1)
                        {
                            PTDownload ptDownload = new PTDownload();
                            ptDownload.radioButton1.Text = (string)foundFiles[0];
                            ptDownload.radioButton2.Text = (string)foundFiles[1];
                            ptDownload.radioButton1.Visible = true;
                            ptDownload.radioButton2.Visible = true;
                            ptDownload.ShowDialog();

                            // If the dialog is closed with anything other than OK, nothing is
                            // added and an empty array is returned.
                            if (ptDownload.DialogResult == DialogResult.OK)
                            {
                                deviceName = ptDownload.radioButton1.Checked ? (string)foundFiles[0] : (string)foundFiles[1];
                                foundUpgrades.Add(deviceName);
                            }
                        }
                        return (string[])foundUpgrades.ToArray(typeof(string));
                    }
                    else if (deviceName.Equals("PCA2"))
                    {
                       ArrayList foundFiles = new ArrayList();
                        //look for matching upgrade that is on internet site
                        foreach (HtmlElement link in document.GetElementsByTagName("A"))
                        {
                            if (!String.IsNullOrEmpty(link.GetAttribute("HREF")) &&
                                Path.GetFileNameWithoutExtension(link.InnerText).ToLower().Contains(deviceName.ToLower()) &&
                                Path.GetExtension(link.InnerText).Equals(".mdu"))
                            {
                                foundFiles.Add(link.InnerText);
                            }
                        }
                        if (foundFiles.Count == 1) foundUpgrades.Add(foundFiles[0]);
                        if (foundFiles.Count > 1)
                        {
                            PTDownload ptDownload = new PTDownload();
                            ptDownload.radioButton1.Text = (string)foundFiles[0];
                            ptDownload.radioButton2.Text = (string)foundFiles[1];
                            ptDownload.radioButton1.Visible = true;
                            ptDownload.radioButton2.Visible = true;
                            ptDownload.ShowDialog();

                            if (ptDownload.DialogResult == DialogResult.OK)
                            {
                                deviceName = ptDownload.radioButton1.Checked ? (string)foundFiles[0] : (string)foundFiles[1];
                                foundUpgrades.Add(deviceName);
                            }
                        }
                        return (string[])foundUpgrades.ToArray(typeof(string));
                    }
                }

                // General case: every device except the two above in normal mode, and all devices
                // in development mode.
                foreach (HtmlElement link in document.GetElementsByTagName("A"))
                {
                    if (!String.IsNullOrEmpty(link.GetAttribute("HREF")))
                    {
                        // Spaces become underscores for matching, e.g. "MicroLab Mk8" becomes
                        // "MicroLab_Mk8", which then equals "microlab_mk8.mdu" without its
                        // extension. Repeating this on each link changes nothing after the first
                        // pass.
                        deviceName = deviceName.Replace(' ', '_');
                        // An empty device name skips every link, so the result is an empty array.
                        if (!String.IsNullOrEmpty(deviceName))
                        {
                            if (Path.GetExtension(link.InnerText).Equals(".mdu"))
                            {
                                LogFile.AppendLogFile("Internet upgrade file - " + link.InnerText);
                            }

                            if (!UpgradeUtilityDlg.DevelopmentMode)
                            {
                                // Normal mode needs the whole file name (without extension) to
                                // equal the device name ignoring case, not just contain it.
                                if (Path.GetFileNameWithoutExtension(link.InnerText).Equals(deviceName, StringComparison.InvariantCultureIgnoreCase) &&
                                    Path.GetExtension(link.InnerText).Equals(".mdu"))
                                {
                                    foundUpgrades.Add(link.InnerText);
                                }
                            }
                            else if (UpgradeUtilityDlg.DevelopmentMode)
                            {
                                //in development mode get all upgrades
                                if (Path.GetExtension(link.InnerText).Equals(".mdu"))
                                {
                                    foundUpgrades.Add(link.InnerText);
                                }
                            }
                        }
                    }
                }
                return (string[])foundUpgrades.ToArray(typeof(string));
            }
            }
        }

        /// <summary>
        /// Fetches the .mdf file that shares the upgrade's base name, e.g. "pt1000_v2.mdu" becomes
        /// "&lt;url&gt;/pt1000_v2.mdf", and stores its text in the cache buffer.
        /// </summary>
        internal string DownloadDescriptionFile(string sFileName)
		{
			try
			{
                // The buffer is cleared first; because text is appended only after ReadToEnd
                // completes, a failure leaves it empty, so the next call tries the download again.
                _descriptionFileText.Remove(0, _descriptionFileText.Length);
                sFileName = Path.GetFileNameWithoutExtension(sFileName) + ".mdf";
                WebClient client = new WebClient();
                Stream strm = client.OpenRead(UpgradeUtilities.GetInternetURL() + "/" + sFileName);
                using (StreamReader sr = new StreamReader(strm))
                {
                    _descriptionFileText.Append(sr.ReadToEnd());
                }
			}
			catch(Exception e)
			{
                ExceptionReporter.ReportAndLogException(e.Message, e);
				// Callers cannot tell a failed download from an empty .mdf file; both give an
				// empty string.
				return String.Empty;
			}

            return _descriptionFileText.ToString();
		}

        internal void GetInternetUpgrade()
		{
            try
            {
                // Unlike GetInternetUpgradesList, this thread keeps the default apartment because
                // no WebBrowser is created here.
                Thread thread = new Thread(new ThreadStart(DownloadFile));
                thread.Start();
            }
            catch (Exception exc)
            {
                ExceptionReporter.ReportAndLogException(exc.Message, exc);
                // Only a failure to start the thread lands here; errors inside DownloadFile are
                // reported through the events instead.
                throw exc;
            }
		}

        private void DownloadFile()
        {
            _isDownloadSuccessful = false;

            // Precondition: UpgradeList must hold at least one entry, from RunDownloadHtml in
            // normal mode or from AddUpgradeToList; only the first entry is downloaded.
            String upgradeFile = UpgradeList[0];
            // The file keeps its server name inside the local upgrade directory, e.g.
            // "pt1000_v2.mdu" is saved as "<local dir>\pt1000_v2.mdu".
            String saveFile = UpgradeUtilities.GetLocalDirectoryPath() + Path.DirectorySeparatorChar + Path.GetFileName(upgradeFile);
            LogFile.AppendLogFile("Download from Internet - " + upgradeFile);

            try
            {
                _wc = new WebClient();
                // Synchronous download; it blocks this worker thread until the file is written or
                // an exception is thrown.
                _wc.DownloadFile(UpgradeUtilities.GetInternetURL() + "/" + upgradeFile, saveFile);
            }
            catch (WebException e)
            {
                LogFile.AppendLogFile("Exception: " + e.ToString());
                OnProgressText(new MessageEventArgs(UpgradeUtilities.INTERNET_FILE_DOWNLOAD_ERROR));
                // Sends the WebException status name as a second progress line after the generic
                // error text.
                OnProgressText(new MessageEventArgs(e.Status.ToString()));
                _wc = null;
                ExceptionReporter.LogException(e);
                return;
            }
            catch (Exception exc)
            {
                ExceptionReporter.LogException(new Exception(exc.ToString()));
                OnProgressText(new MessageEventArgs(UpgradeUtilities.INTERNET_FILE_DOWNLOAD_ERROR));
                OnCloseProgressBox(null);
                return;
            }

            OnProgressText(new MessageEventArgs(UpgradeUtilities.DOWNLOADING_UPGRADE_SUCCESSFUL));
            OnProgressText(new MessageEventArgs(Environment.NewLine + UpgradeUtilities.UNZIPPING_UPGRADE_FILE));
            FileInterface fileInterface = new FileInterface();
            fileInterface.RemoveTempUpgradeDirectory();
            string extractDir = UpgradeUtilities.TEMP_DIRECTORY_PATH;
            // First extraction unpacks the downloaded package into the temp directory;
            // GetMupFileName then gives the inner file name found there.
            if (fileInterface.Extract(saveFile, extractDir))
            {
                //get the mup file
                saveFile = fileInterface.GetMupFileName();
                if (String.IsNullOrEmpty(saveFile))
                {
                    // Without an inner file name the method ends here with IsDownloadSuccessful
                    // still false and no further event.
                    return;
                }
                //extract the mup file
                saveFile = Path.Combine(extractDir, saveFile);
                // Second extraction unpacks the inner file into the same temp directory, so its
                // contents sit beside the first-stage files.
                if (fileInterface.Extract(saveFile, UpgradeUtilities.TEMP_DIRECTORY_PATH))
                {
                    // Both extractions can succeed and the download still counts as failed if the
                    // upgrade details can't be read.
                    if (!fileInterface.GetUpgradeDetails())
                    {
                        OnProgressText(new MessageEventArgs(UpgradeUtilities.UNZIPPING_UPGRADE_FILE_ERROR));
                        OnCloseProgressBox(null);
                        return;
                    }
                    _isDownloadSuccessful = true;
                    fileInterface.RemoveOldMupAndMdfFiles();
                    OnProgressText(new MessageEventArgs(UpgradeUtilities.UPGRADE_FILE_SUCCESSFULLY_UNZIPPED));
                    OnCloseProgressBox(null);
                }
                else
                {
                    _isDownloadSuccessful = false;
                    OnProgressText(new MessageEventArgs(UpgradeUtilities.UNZIPPING_UPGRADE_FILE_ERROR));
                    OnCloseProgressBox(null);
                }
            }
            else
            {
                _isDownloadSuccessful = false;
                OnProgressText(new MessageEventArgs(UpgradeUtilities.UNZIPPING_UPGRADE_FILE_ERROR));
                OnCloseProgressBox(null);
            }
        }

        /// <summary>
        /// Replaces the whole static list with this one entry and empties the description cache, so
        /// the next description request downloads the .mdf for the new upgrade.
        /// </summary>
        internal void AddUpgradeToList(String upgrade)
		{
			_upgradeList = new string[]{upgrade};
            _descriptionFileText.Remove(0, _descriptionFileText.Length);
		}

        /// <summary>
        /// Returns the full .mdf text or only its fourth line for UpgradeList[0], downloading the
        /// file on first use and reading from the cache afterwards.
        /// </summary>
        internal string GetInternetUpgradeDescription(bool isLongDescription)
        {
            if (UpgradeList == null)
            {
                return string.Empty;
            }

			if(UpgradeList.Length > 0)
			{
				String description = String.Empty;
				
				//if the downloaded text is null or empty then we need to download the description file
				if(String.IsNullOrEmpty(_descriptionFileText.ToString()))
				{
					if(UpgradeList != null)
					{
						description = DownloadDescriptionFile(UpgradeList[0]);
						if(!isLongDescription)
						{
							// Short form is the fourth CRLF-separated line, e.g.
							// "a\r\nb\r\nc\r\nShort text" gives "Short text"; with three lines or
							// fewer the result is empty. With isLongDescription set, the raw
							// downloaded text is returned below.
							string[] descriptionSplit = Regex.Split(description, "\r\n");
							if(descriptionSplit.Length > 3)
							{
								return descriptionSplit[3];
							}
							else
							{
								return string.Empty;
							}
						}
					}
					else
					{
						return string.Empty;
					}
				}
				else
				{
					description = GetDescription(_descriptionFileText.ToString(), isLongDescription);
				}

				return description;
			}
			return String.Empty;
		}

        /// <summary>
        /// The first parameter is the description text itself, not a file name. It returns that
        /// text unchanged for the full form, or its fourth CRLF-separated line otherwise.
        /// </summary>
        internal String GetDescription(String sFileName, bool isFullDescription)
		{
            UpgradeUtilities.GetLocalDirectoryPath();

			try
			{
				String text = sFileName;
				if(isFullDescription)
				{
					return text;
				}
				
				string[] split = Regex.Split(text, "\r\n");
				if(split.Length > 3)
				{
					return split[3];
				}
				return String.Empty;
			}
			catch(Exception e)
			{
                ExceptionReporter.ReportAndLogException(e.Message, e);
			}
			return String.Empty;
		}

        internal void CancelInternetDownload()
        {
            // Reads the field once into a local, so DownloadFile setting it to null between the
            // check and the call cannot cause a null dereference.
            WebClient wc = _wc;
            if (wc != null)
            {
                wc.CancelAsync();
            }
        }
        #endregion
    }
}
