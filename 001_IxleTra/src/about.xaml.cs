/*
 * Shows the about window with the built-in version and checks a server for a newer release each
 * time the window becomes visible. Becoming visible calls QueryNewVersion, which starts a
 * background worker. The worker resolves a redirect with a HEAD request, downloads the JSON it
 * points to and parses it into UpgradeInfo. On completion, a strictly newer server version is
 * shown and its Url replaces the stored one, which the link handler later opens. Any network or
 * parse failure leaves the result null, so nothing changes. Pressing the left button anywhere on
 * the window drags it, and closing only hides it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Navigation;

namespace IxleTra
{
    /// <summary>
    /// Interaction logic for about.xaml
    /// </summary>
    public partial class About : Window
    {
        #region Fields
        #region Constants

        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HT_CAPTION makes Windows treat the press as one on the
        /// title bar, so OnMouseDown can start a window move.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;

        #endregion

        #region Win32 API
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        #endregion

        /// <summary>
        /// _httpWorker runs the version query off the UI thread. _upgradeInfo holds the local
        /// version and the download address the link opens, and it is updated when the server
        /// reports a newer version.
        /// </summary>
        private BackgroundWorker _httpWorker;
        private UpgradeInfo _upgradeInfo;

        #endregion

        #region Constructor
        public About()
        {
            InitializeComponent();
            // The built-in version is the value compared against the server. Its Url stays as the
            // link target when no newer version is found.
            _upgradeInfo = new UpgradeInfo
            {
                Version = "1.0",
                Url = "http://www.vendor.example/product/camera/info#downloads"
            };

            Version.Content = "Version: " + _upgradeInfo.Version;

            // The check runs on every show, not once, because the same window is hidden and shown
            // again.
            IsVisibleChanged += About_IsVisibleChanged;
            PrepareHttpWorker();
        }
        #endregion

        #region Events
        /// <summary>
        /// Fires on both show and hide; only the change to visible starts a query.
        /// </summary>
        private void About_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                QueryNewVersion();
            }
        }
        
        /// <summary>
        /// Hiding instead of closing keeps this instance usable, since a closed WPF window cannot
        /// be shown again.
        /// </summary>
        private void OnCloseButtonClicked(object sender, RoutedEventArgs e)
        {
            Hide();
        }
        #endregion

        #region Methods
        private void PrepareHttpWorker()
        {
            _httpWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
            _httpWorker.DoWork += HttpWorker_Do;
            _httpWorker.RunWorkerCompleted += HttpWorker_Completed;
        }

        /// <summary>
        /// Clears any earlier result first. A query that is already running is left to finish,
        /// because RunWorkerAsync throws while the worker is busy.
        /// </summary>
        public void QueryNewVersion()
        {
            NewVersionText.Text = "";
            if (!_httpWorker.IsBusy)
            {
                _httpWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Sends a HEAD request that does not follow redirects and times out after 5 seconds, and
        /// returns the absolute target of a 3xx response. A relative Location such as /info.json
        /// resolves against the request's host. Any other status, a missing or non-web Location, a
        /// timeout or any other exception gives an empty string.
        /// </summary>
        public string GetRedirectUrl(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.AllowAutoRedirect = false;
            req.Timeout = 5000;
            req.Method = "HEAD";

            var newUrl = "";
            try
            {
                using (var response = (HttpWebResponse) req.GetResponse())
                {
                    // check for the redirect http status codes.
                    if ((int)response.StatusCode >= 300 && (int)response.StatusCode <= 399)
                    {
                        // a relative Location stands beside the request's address; only http and https are followed
                        if (Uri.TryCreate(req.RequestUri, response.Headers["Location"], out Uri location) && IsWebAddress(location))
                        {
                            newUrl = location.AbsoluteUri;
                        }
                        // Logs the target, which is empty when the Location was rejected.
                        Console.WriteLine("Redirect to {0}", newUrl);
                        response.Close();
                    }
                }
            }
            catch (Exception)
            {
            }
            return newUrl;
        }

        /// <summary>
        /// Compares the scheme only, so file, ftp or any other scheme is refused.
        /// </summary>
        private static bool IsWebAddress(Uri uri)
        {
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        }

        protected void OnVisibleChanged(EventArgs e)
        {

        }

        #region http_worker
        /// <summary>
        /// Runs on the worker thread and touches no controls; it only sets e.Result, which
        /// HttpWorker_Completed reads on the UI thread. An empty redirect target or any exception
        /// returns with Result left null.
        /// </summary>
        private void HttpWorker_Do(object sender, DoWorkEventArgs e)
        {
            var url = "http://upgrade.vendor.example/redirect/links/CameraExporter_windows";

            // The fixed address is only a redirect; its target is the JSON document that is
            // fetched next.
            var jsonUrl = GetRedirectUrl(url);
            if (jsonUrl.Length == 0)
            {
                return;
            }

            var req = (HttpWebRequest) WebRequest.Create(jsonUrl);
            req.AllowAutoRedirect = false;
            req.Timeout = 5000;
            req.Method = "GET";

            try
            {
                using (var response = (HttpWebResponse)req.GetResponse())
                {
                    Stream receiveStream = response.GetResponseStream();
                    if (receiveStream != null)
                    {
                        var readStream = new StreamReader(receiveStream);
                        // The body is read as text and then re-encoded as UTF-8 bytes, because
                        // DataContractJsonSerializer reads from a stream.
                        var str = readStream.ReadToEnd();
                        using (var jsonStream = new MemoryStream(Encoding.UTF8.GetBytes(str)))
                        {
                            try
                            {
                                var ser = new DataContractJsonSerializer(typeof(UpgradeInfo));

                                // The JSON keys Date, Version and Url fill the UpgradeInfo
                                // properties of the same names. Invalid JSON is caught below and
                                // leaves Result null.
                                var info = (UpgradeInfo)ser.ReadObject(jsonStream);
                                e.Result = info;

                            }
                            catch (SerializationException)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                
            }
            
        }

        /// <summary>
        /// Returns a positive number when serverVer is newer, zero when they are equal and a
        /// negative number when it is older. It compares major, minor, build and revision in turn,
        /// counting a missing build or revision as 0. Example: local 1.0 against server 1.2.3
        /// returns 2, from the minor parts. Both strings need at least two numeric dot-separated
        /// parts, or the indexing or Convert throws.
        /// </summary>
        private int CompareVersion(string localVer, string serverVer)
        {
            // An empty or zero local version counts as older than any server version.
            if (localVer == "" || localVer == "0")
            {
                return 1;
            }

            var localArr = localVer.Split('.');
            var serverArr = serverVer.Split('.');
            var localMajorCode = Convert.ToInt32(localArr[0]);
            var localMinorCode = Convert.ToInt32(localArr[1]);
            var serverMajorCode = Convert.ToInt32(serverArr[0]);
            var serverMinorCode = Convert.ToInt32(serverArr[1]);
            var localBuildCode = localArr.Length > 2 ? Convert.ToInt32(localArr[2]) : 0;
            var localRevisionCode = localArr.Length > 3 ? Convert.ToInt32(localArr[3]) : 0;
            var serverBuildCode = serverArr.Length > 2 ? Convert.ToInt32(serverArr[2]) : 0;
            var serverRevisionCode = serverArr.Length > 3 ? Convert.ToInt32(serverArr[3]) : 0;

            if (serverMajorCode != localMajorCode)
            {
                return serverMajorCode - localMajorCode;
            }

            if (serverMinorCode != localMinorCode)
            {
                return serverMinorCode - localMinorCode;
            }

            if (serverBuildCode != localBuildCode)
            {
                return serverBuildCode - localBuildCode;
            }

            if (serverRevisionCode != localRevisionCode)
            {
                return serverRevisionCode - localRevisionCode;
            }

            return 0;
        }

        /// <summary>
        /// Runs on the UI thread, so it can set the text and the stored Url. A null result means
        /// the query failed, and nothing changes.
        /// </summary>
        private void HttpWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            var res = (UpgradeInfo) e.Result;
            if (res != null)
            {
                // Only a strictly newer version is announced; an equal or older one keeps the
                // built-in Url.
                if (CompareVersion(_upgradeInfo.Version, res.Version) > 0)
                {
                    NewVersionText.Text = "New Version: " + res.Version;
                    _upgradeInfo.Url = res.Url;
                }
            }
        }
        #endregion

        #endregion

        #region Mouse Event
        /// <summary>
        /// ReleaseCapture drops WPF's mouse capture so the simulated caption press can begin a
        /// system move of the window.
        /// </summary>
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Start Move Drag
                ReleaseCapture();
                WindowInteropHelper helper = new WindowInteropHelper(this);
                SendMessage(helper.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }
        #endregion

        /// <summary>
        /// Opens the stored _upgradeInfo.Url rather than the link's own target, and ignores any
        /// failure from Process.Start.
        /// </summary>
        private void NewVersionLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // open the hyperlink, only when it is an http or https address
            try
            {
                if (Uri.TryCreate(_upgradeInfo.Url, UriKind.Absolute, out Uri uri) && IsWebAddress(uri))
                {
                    Process.Start(uri.AbsoluteUri);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Contract for the server's JSON, also used for the local version record.
    /// </summary>
    [DataContract]
    internal class UpgradeInfo
    {
        [DataMember]
        public string Date { get; set; }
        [DataMember]
        public string Version { get; set; }
        [DataMember]
        public string Url { get; set; }
    }
}
