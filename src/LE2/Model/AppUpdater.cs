/*
 * Checks a remote version list for a newer build and, on request, downloads the matching 32- or
 * 64-bit update archive, unpacks it and launches its setup program. checkForUpdateAsync runs
 * checkForUpdate on a background thread and reports through CheckForUpdateResult. downloadUpdate
 * starts an asynchronous download whose completion and cancel callbacks lead to
 * onDownloadCompleted, then installUpdate. The download path keeps its state in fields (client,
 * progress, install file), so one download is expected at a time. NeedToCloseApp tells the caller
 * whether setup was started.
 */
using LE.Model;
using LE.Model.EventHandling;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;

namespace LE2.Model
{
    public class AppUpdater
    {
        /// <summary>
        /// Non-null while a check runs, so a second checkForUpdateAsync call returns without
        /// starting another thread.
        /// </summary>
        private Thread m_checkForUpdateThread;
        public delegate void CheckForUpdateResultHandler(bool isUpdateAvailable, Exception error);
        public event CheckForUpdateResultHandler CheckForUpdateResult;
        private bool m_needToCloseApp;
        private ApplicationEventHandler m_eventHandler;
        private WebClient m_client;
        private SystemInfo m_info;
        private string m_installFile;
        private WorkProgress m_progress;
        public const string SETUPFILE = "setup.exe";
        public const string UPDATEURL = "https://www.jalromex.example/app/";

        public AppUpdater(SystemInfo info, ApplicationEventHandler eventHandler)
        {
            m_info = info;
            m_eventHandler = eventHandler;
        }

        public void checkForUpdateAsync()
        {
            if (m_checkForUpdateThread != null)
            {
                return;
            }
            // The thread is background so an unfinished check does not keep the process alive at
            // exit.
            m_checkForUpdateThread = new Thread(() =>
            {
                checkForUpdateThread();
            });
            m_checkForUpdateThread.IsBackground = true;
            m_checkForUpdateThread.Start();
        }

        private void checkForUpdateThread()
        {
            bool isUpdateAvailable = false;
            Exception resError = null;
            try
            {
                isUpdateAvailable = checkForUpdate();
            }
            catch (Exception e)
            {
                resError = e;
            }
            // Cleared before the event is raised, so a handler can start a new check; the event
            // fires on this worker thread, not the caller's.
            m_checkForUpdateThread = null;
            if (CheckForUpdateResult != null)
            {
                CheckForUpdateResult(isUpdateAvailable, resError);
            }
        }

        public bool checkForUpdate()
        {
            try
            {
                WebClient client = new WebClient();
                string xml = client.DownloadString(UPDATEURL + "versions.xml");
                XmlDocument doc = new XmlDocument();
                // With no resolver, LoadXml does not fetch external entities or DTDs named in the
                // downloaded document.
                doc.XmlResolver = null;
                doc.LoadXml(xml);

                XmlNode node = doc.getMandatoryChild("Jalromex").getMandatoryChild("versions");
                string attributeName = "v32bits";
                // The attribute read matches this process's bitness, e.g. a 64-bit process
                // compares against v64bits.
                if (SystemInfo.Is64BitsApp)
                {
                    attributeName = "v64bits";
                }
                Version newversion = new Version(node.getMandatoryAttributeAsString(attributeName));
                // Version compares component by component, e.g. 2.10 is newer than 2.9; equal
                // versions give false.
                return newversion > m_info.AppVersion;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public void downloadUpdate(WorkProgress progress)
        {
            try
            {
                // Reset per download so a failed or cancelled run reports false.
                m_needToCloseApp = false;
                m_progress = progress;
                m_client = null;
                string url = UPDATEURL;
                if (SystemInfo.Is64BitsApp)
                {
                    url += "jalromex64.zip";
                }
                else
                {
                    url += "jalromex32.zip";
                }
                string file = Path.Combine(Constants.getDataDirectory(), "Updates/install.zip");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                m_installFile = file;
                // Any archive left from an earlier run is removed before the new one is written to
                // the same path.
                if (File.Exists(m_installFile))
                {
                    File.Delete(m_installFile);
                }

                // Cancelling the progress cancels the web client; all three handlers are detached
                // again in onDownloadCompleted.
                progress.Cancelled += progress_Cancelled;
                m_client = new WebClient();
                m_client.DownloadProgressChanged += client_DownloadProgressChanged;
                m_client.DownloadFileCompleted += client_DownloadFileCompleted;
                m_client.DownloadFileAsync(new Uri(url), file);
                m_progress.Title = "Downloading update...";
            }
            catch (Exception e)
            {
                m_eventHandler.onError("Error downloading updates", e);
                // Ends the progress when the download could not even start, since no completion
                // event will follow.
                onDownloadCompleted(false);
            }
        }

        public bool NeedToCloseApp { get { return m_needToCloseApp; } }

        private void onDownloadCompleted(bool success)
        {
            try
            {
                // Installs only for a finished download that was not cancelled through the
                // progress meanwhile.
                if (success && !m_progress.IsCancelled)
                {
                    m_progress.Title = "Extracting files...";
                    m_progress.Percent = 100;
                    installUpdate();
                }
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                // m_client is null if setup failed before it was created.
                if (m_client != null)
                {
                    m_client.DownloadProgressChanged -= client_DownloadProgressChanged;
                    m_client.DownloadFileCompleted -= client_DownloadFileCompleted;
                }
                m_progress.Cancelled -= progress_Cancelled;
                m_progress.end();
            }
        }

        private void progress_Cancelled()
        {
            m_client.CancelAsync();
        }

        private void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // A cancelled download is not reported as an error.
            if (e.Error != null && !e.Cancelled)
            {
                m_eventHandler.onError("Error downloading update", e.Error);
            }
            onDownloadCompleted(!e.Cancelled && e.Error == null);
        }

        private void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            m_progress.Percent = e.ProgressPercentage;
        }

        private void installUpdate()
        {
            try
            {
                // Extracts next to the archive, into the same Updates directory, where setup.exe
                // is then looked for.
                ZipUtil.UnZipFiles(m_installFile, Path.GetDirectoryName(m_installFile), "", false);
                string path = Path.Combine(Path.GetDirectoryName(m_installFile), SETUPFILE);
                if (!File.Exists(path))
                {
                    throw new Exception("The setup.exe file is missing. Full path is: " + path);
                }
                executeFileNoWait(path);
                // Set only after setup has launched, signalling the caller to close the app so
                // setup can replace its files.
                m_needToCloseApp = true;
            }
            catch (Exception e)
            {
                m_needToCloseApp = false;
                m_eventHandler.onError("Error installating update", e);
            }
        }

        private void executeFileNoWait(string path)
        {
            if (!System.IO.File.Exists(path))
            {
                throw new Exception("Unable to execute the file " + path + " since it doesn't exist.");
            }
            Process.Start(path);
        }
    }
}
