/*
 * Runs as a worker job that reads a fixed-name XML release list from a folder given as a file path
 * or HTTP URI. Each Release whose first attribute equals FormMain.ProductLine becomes a
 * ThreadResultFirmwareUpdate, which gets the remote file's date and is fired to the parent. If the
 * result reports itself new, the binary is downloaded with progress events, saved beside the
 * executable under a timestamped name, and read back for target, configuration and version. A
 * closing message says whether anything was downloaded. Any uncaught exception ends the job with
 * an error message; cleanup closes readers and deletes a downloaded copy of the list.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Xml;
using System.Globalization;

namespace Linear.AccessBase.FirmwareUpdate
{
    public class ThreadJobCheckForNewFirmware : ThreadJob      // Must Inherit ThreadJob
    {
        // variables specific to ThreadJobCheckForNewFirmware should go here
        private string _strURI;

        /// <summary>
        /// Registers with the parent as the check-for-updates job; strURI is the folder holding the
        /// list, not the list file.
        /// </summary>
        public ThreadJobCheckForNewFirmware(WorkerThread workerParent, string strURI) :
                                            base(workerParent, WorkerThread.THREAD_JOBS.JOB_CHECK_FOR_FIRMWARE_UPDATES)
        {
            _strURI = strURI;
        }
        public override void ExecuteJob()       // Must override with definition of Job
        {
            // Set once any new file starts downloading; it chooses the closing message.
            bool bFoundNewUpdate = false;
            _workerParent.FireResultEvent(new ThreadResultString("Checking " + _strURI + " for firmware updates...", ThreadResultString.Action.AddNewLine));

            // Find firmware update description XML file
            if (_strURI[ _strURI.Length - 1] != '\\' && _strURI[_strURI.Length - 1] != '/')
            {
                // Without a trailing separator, a file path gets '\' and anything else gets '/',
                // so the list name and release paths append as children of the folder.
                Uri uri = new Uri(_strURI);
                if (uri.IsFile)
                    _strURI = _strURI + '\\';
                else
                    _strURI = _strURI + '/';
            }
            Uri xmlFileUri = new Uri(_strURI + "LinearFirmwareUpdates.xml");
            XmlTextReader xml = null;
            string strXmlFile = null;
            BinaryReader brFile = null;
            try
            {
                // For HTTP this is a temporary download that the finally block deletes; for a file
                // URI it is the source path itself.
                strXmlFile = GetFile(xmlFileUri);
                xml = new XmlTextReader(strXmlFile);
                // With no resolver, external references in the list are not fetched.
                xml.XmlResolver = null;
                xml.WhitespaceHandling = WhitespaceHandling.None;
                // Moves to the root element; the loop then advances node by node, with each case
                // calling Read or ReadElementString to move forward.
                xml.MoveToContent();
                do
                {
                    switch (xml.NodeType)
                    {
                        case XmlNodeType.Element:      // Checks to see if the node is a Element Node. 
                            switch (xml.Name)
                            {
                                case ("FirmwareReleases"):
                                    xml.Read();
                                    break;
                                case ("Release"):
                                    // The product line is compared with the Release's first
                                    // attribute, whatever its name. A non-matching release gets
                                    // one Read, and the outer loop then steps through its
                                    // children, which fall to the default Read.
                                    xml.MoveToFirstAttribute();
                                    if (xml.Value != FormMain.ProductLine)   // Only match product line specified
                                    {
                                        xml.Read();
                                        break;
                                    }
                                    ThreadResultFirmwareUpdate result = new ThreadResultFirmwareUpdate();
                                    // For each release, create and fill in firmware update object
                                    while (xml.NodeType != XmlNodeType.EndElement)
                                    {
                                        switch (xml.NodeType)
                                        {
                                            case (XmlNodeType.Element):      // Checks to see if the node is a Element Node. 
                                                switch (xml.Name)
                                                {
                                                    case ("Compressed"):
                                                        result.Compressed = xml.ReadElementString("Compressed");
                                                        break;
                                                    case ("Format"):
                                                        result.Format = xml.ReadElementString("Format");
                                                        break;
                                                    case ("FileUri"):
                                                        result.RemoteFileUri = xml.ReadElementString("FileUri");
                                                        break;
                                                    default:
                                                        xml.Read();
                                                        break;
                                                }
                                                break;
                                            default:
                                                // Ignore everything else
                                                xml.Read();
                                                break;
                                        }
                                    }   // End While (for each release)
                                    // Get issue date of this firmware update
                                    Uri uRemoteFile = new Uri(_strURI + result.RemoteFileUri);
                                    try
                                    {
                                        // FileUri is taken relative to the base folder. If the
                                        // date can't be read, continue skips this release,
                                        // re-tests xml.EOF, and resumes from the reader's current
                                        // position.
                                        result.Date = GetFileAccessTime(uRemoteFile);
                                    }
                                    catch (Exception)
                                    {
                                        continue;
                                    }
                                    // Show status in status window
                                    _workerParent.FireResultEvent(result);
                                    // Is this a new firmware update?
                                    if (!result.IsNew)
                                        break;
                                    // Get new firmware update

                                    string strLocalFileName = Path.GetDirectoryName(Application.ExecutablePath) + "\\Firmware " + DateTime.Now.ToString("MM-dd-yyyy HH-mm-ss-fff") + ".bin";
                                    // Only releases whose result reports IsNew get here. The name
                                    // carries the time down to milliseconds, and
                                    // FileMode.CreateNew later throws if that name already exists.
                                    Uri uriLocalFile = new Uri(strLocalFileName);
                                    brFile = null;
                                    FileStream fileToSave = null;
                                    WebClient webClient = new WebClient();      // Used only for Uri.Scheme.Http
                                    try
                                    {
                                        // File URIs open from disk and HTTP opens a download
                                        // stream; any other scheme leaves brFile null. A failure
                                        // while opening skips this release.
                                        if (uRemoteFile.Scheme == Uri.UriSchemeFile)
                                        {
                                            fileToSave = new FileStream(uRemoteFile.LocalPath, FileMode.Open, FileAccess.Read);
                                            brFile = new BinaryReader(fileToSave);
                                        }
                                        else if (uRemoteFile.Scheme == Uri.UriSchemeHttp)
                                            brFile = new BinaryReader(webClient.OpenRead(uRemoteFile.AbsoluteUri));
                                    }
                                    catch (Exception)
                                    {
                                        continue;
                                    }
                                    // For HTTP this is a separate request that reads the
                                    // Content-Length header.
                                    int nSize = GetFileLength(uRemoteFile);
                                    ThreadResultProgress progressResult = new ThreadResultProgress(0, "Getting new update from " + result.Date.ToString(FormMain.TimeFormat) + "...");
                                    _workerParent.FireResultEvent(progressResult);
                                    bFoundNewUpdate = true;
                                    // The 5120 spare bytes let every Read ask for a full 5120 at
                                    // any offset below nSize without passing the array end; for
                                    // example, nSize 10000 gives 15120 bytes, and a read starting
                                    // at 9999 ends by 15119.
                                    byte[] buf = new byte[nSize + 5120];
                                    int nBytesRead = 0;
                                    while (nBytesRead < nSize)
                                    {
                                        int nRead = brFile.Read(buf, nBytesRead, 5120);
                                        if (nRead == 0)
                                            throw new EndOfStreamException();   // the transfer ended short of its length
                                        nBytesRead += nRead;
                                        // Integer percent of bytes received, so 5120 of 10000
                                        // reports 51; when nSize is 0 the loop body never runs and
                                        // nothing is divided.
                                        progressResult.Progress = nBytesRead * 100 / nSize;
                                        _workerParent.FireResultEvent(progressResult);
                                    }
                                    brFile.Close();
                                    progressResult.Progress = 100;
                                    _workerParent.FireResultEvent(progressResult);
                                    // Write  file
                                    fileToSave = new FileStream(uriLocalFile.LocalPath, FileMode.CreateNew);
                                    BinaryWriter writetoBinary = new BinaryWriter(fileToSave);
                                    writetoBinary.Write(buf, 0, nBytesRead);
                                    writetoBinary.Close();
                                    // Get controller information from firmware file
                                    FileUpdateInfo fwUpdateInfo = new FileUpdateInfo(strLocalFileName);
                                    result.Target = fwUpdateInfo.Target;
                                    result.Configuration = fwUpdateInfo.Configuration;
                                    result.Version = fwUpdateInfo.Version;

                                    result.LocalFileUri = strLocalFileName;
                                    result.FileSize = GetFileLength(uRemoteFile);
                                    result.IsDownloaded = true;
                                    // Show status in status window
                                    _workerParent.FireResultEvent(result);
                    
                                    // The same result object was fired earlier; this second event
                                    // carries the local path, size and downloaded flag.
                                    break;
                                default:
                                    xml.Read();
                                    break;
                            }
                            break; // End case Element
                        default:
                            // Ignore everything else
                            xml.Read();
                            break;
                    }   // End switch for NodeType
                }
                while (!xml.EOF);
                if (!bFoundNewUpdate)
                    _workerParent.FireResultEvent(new ThreadResultString("No new updates avaible.", ThreadResultString.Action.AddNewLine));
                else
                    _workerParent.FireResultEvent(new ThreadResultString("New updates downloaded.", ThreadResultString.Action.AddNewLine));
            }
            catch (Exception ex)
            {
                // An exception from any one release stops the scan of the releases after it.
                _workerParent.FireResultEvent(new ThreadResultString("Error: " + ex.Message, ThreadResultString.Action.AddNewLine));
                return;
            }
            finally
            {
                if (xml != null)
                    xml.Close();
                if (brFile != null)
                    brFile.Close();
                // Only the HTTP path made a temporary copy; a file-scheme list is the source
                // itself and stays in place.
                if (xmlFileUri.Scheme == Uri.UriSchemeHttp && strXmlFile != null)
                    File.Delete(strXmlFile);    // the downloaded copy of the release list

            }

        }   // End ExecuteJob()
        /// <summary>
        /// HTTP downloads to a new temp file and returns its path; a file URI returns its local
        /// path unchanged; any other scheme, https included, returns null.
        /// </summary>
        private string GetFile(Uri uriFileToGet)
        {
            if (uriFileToGet.Scheme == Uri.UriSchemeHttp)
            {
                string strTempFile = Path.GetTempFileName();
                WebClient webClient = new WebClient();
                webClient.DownloadFile(uriFileToGet.AbsoluteUri, strTempFile);
                return strTempFile;
            }
            else if (uriFileToGet.Scheme == Uri.UriSchemeFile)
                return uriFileToGet.LocalPath;
            else
                return null;
        }

        /// <summary>
        /// File URIs give the last write time, round-tripped through FormMain.TimeFormat text so
        /// its precision matches that format. HTTP gives the Last-Modified header after opening and
        /// closing a stream, and a missing header throws, which the caller treats as a skipped
        /// release. Other schemes give the current time.
        /// </summary>
        private DateTime GetFileAccessTime(Uri uriFileToGet)
        {
            FileInfo fileInfo;
            if (uriFileToGet.Scheme == Uri.UriSchemeFile)
            {
                fileInfo = new FileInfo(uriFileToGet.LocalPath);
                return DateTime.Parse(fileInfo.LastWriteTime.ToString(FormMain.TimeFormat, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            }
            else if (uriFileToGet.Scheme == Uri.UriSchemeHttp)
            {
                WebClient webClient = new WebClient();
                Stream stream = webClient.OpenRead(uriFileToGet.AbsoluteUri);
                stream.Close();
                String time = webClient.ResponseHeaders.Get("Last-Modified").ToString();
                return DateTime.Parse(time);
            }
            else
                return DateTime.Now;
        }
        /// <summary>
        /// Returns a local file's length cast to int, or the HTTP Content-Length header; other
        /// schemes return 0, which leaves the download loop with nothing to read.
        /// </summary>
        private int GetFileLength(Uri uriFileToGet)
        {
            if (uriFileToGet.Scheme == Uri.UriSchemeFile)
            {
                FileInfo fileInfo = new FileInfo(uriFileToGet.LocalPath);
                return (int)(fileInfo.Length);
            }
            else if (uriFileToGet.Scheme == Uri.UriSchemeHttp)
            {
                WebClient webClient = new WebClient();
                Stream stream = webClient.OpenRead(uriFileToGet.AbsoluteUri);
                stream.Close();
                string strLength = webClient.ResponseHeaders.Get("Content-Length").ToString();
                return (int.Parse(strLength));
            }
            else
                return 0;
        }
    }   // End of ThreadJobCheckForNewFirmware
}   // End of namespace
