/*
 * A WPF window that steps a user through finding an Evdera speaker over Bluetooth, connecting to
 * it, choosing firmware files, downloading them and uploading them to the speaker. The uiPage
 * field is the wizard step: each click handler sets it and calls Redraw, which shows the matching
 * named page and fills in its text. Slow Bluetooth work runs on Task.Run, and the handlers
 * continue on the UI thread after each await. Search fills FoundSpeakers, connecting sets
 * ConnectedSpeaker, FirmwareDownloader and FirmwareFilesSetup, and updating sets ServerFirmware
 * and UploadResult. Later steps read what earlier steps set, and the restart handler clears all of
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Navigation;
using Microsoft.ApplicationInsights;
using ValdaRo.Properties;

namespace ValdaRo
{
    /// <summary>
    /// Chooses which firmware data file describes the available firmware, based on the connected
    /// speaker's bootloader.
    /// </summary>
    public class MainWindowSettings
    {
        public static string FirmwareServerDataFileAcapella = "acapella.json";
        public static string FirmwareServerDataFileBrie = "brie.json";

        /// <summary>
        /// Returns the brie file when the bootloader reports IsBrie, and the acapella file
        /// otherwise.
        /// </summary>
        public static string FirmwareServerDataFileName(BootloaderInfo bootloader) 
        { 
            if (!bootloader.IsBrie)
            {
                return FirmwareServerDataFileAcapella;
            }
            else { 
                return FirmwareServerDataFileBrie; 
            }
        }
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Maps an element name to its page element; CreatePageMap fills it, and ShowPage throws
        /// KeyNotFoundException for a name that is not present.
        /// </summary>
        public Dictionary<string, FrameworkElement> pageMap = new Dictionary<string, FrameworkElement>();

        /// <summary>
        /// Current wizard step; Redraw reads it, so handlers assign it before calling Redraw.
        /// </summary>
        public UIPage uiPage;

        /// <summary>
        /// Replaced with the download result before uploading; a null Motherboard or LowLatency
        /// part is skipped in both the upload and the progress text.
        /// </summary>
        public FirmwareGroup ServerFirmware = new FirmwareGroup();
        public bool useLocalFirmware = false;
        public FirmwareDownload FirmwareDownloader;
        public FirmwareFilesSetup FirmwareFilesSetup;
        /// <summary>
        /// Only the first entry is ever used, so the connect pages need a non-empty list, which the
        /// search handler ensures before moving to them.
        /// </summary>
        public List<InTheHand.Net.Sockets.BluetoothDeviceInfo> FoundSpeakers = new List<InTheHand.Net.Sockets.BluetoothDeviceInfo>();
        public ConnectedSpeakerInfo ConnectedSpeaker;
        public UploadResult UploadResult = new UploadResult();
        public EvderaTelemetry Telemetry;

        public TelemetryClient TC;
        public Version ApplicationVersion;

        /// <summary>
        /// InitializeComponent must run before CreatePageMap so the named children exist, and
        /// Telemetry must exist before Redraw because Redraw reports each shown page. Paired
        /// bootloader devices are removed at startup, and the count is logged.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            CreatePageMap();

            ApplicationVersion = GetApplicationVersion();
            Title += $"  -  {this.ApplicationVersion}";

            Telemetry = new EvderaTelemetry(ApplicationVersion);
            int removedSBOTS = Bluetooth.RemovePairedEvderaBootloaders();
            Console.WriteLine($"Found and removed {removedSBOTS} SBOTS");
            Redraw();
        }

        /// <summary>
        /// Prefers the ClickOnce deployment version; when the app was not deployed that way,
        /// CurrentDeployment throws and the executing assembly's version is used instead.
        /// </summary>
        private Version GetApplicationVersion()
        {
            try
            {
                return System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion;
            }
            catch (Exception e)
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        /// <summary>
        /// Only direct children of UiContainer whose names end in "Page" are collected; two
        /// children with the same name would make ToDictionary throw.
        /// </summary>
        private void CreatePageMap()
        {
            pageMap = UiContainer.Children
                .OfType<FrameworkElement>()
                .Where(g => g.Name.EndsWith("Page"))
                .ToDictionary(g => g.Name, g => g);
        }
        private void ShowPage(string pageName)
        {
            pageMap[pageName].Visibility = Visibility.Visible;
        }

        private void HideAllPages()
        {
            foreach (FrameworkElement page in pageMap.Values)
            {
                page.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Hides every page and the file selector, then shows only the page for uiPage. This keeps
        /// a single page visible no matter which step came before.
        /// </summary>
        private void Redraw()
        {
            HideAllPages();
            FileSelect.Visibility = Visibility.Hidden;

            this.Telemetry.TrackShowPage(this.uiPage.ToString());

            switch (this.uiPage)
            {
                case UIPage.FIND_SPEAKER:
                    ShowPage("FindSpeakerPage");
                    SetHeader("Find your Evdera speaker");
                    break;
                case UIPage.FINDING_SPEAKER:
                    ShowPage("FindingSpeakerPage");
                    SetHeader("Searching for speaker");

                    break;
                case UIPage.NO_SPEAKER_FOUND_TRYAGAIN:
                    Console.WriteLine("Speaker not found page showing");
                    ShowPage("NoSpeakerFoundPage");
                    SetHeader("No speaker found");
                    break;
                case UIPage.CONNECT_TO_SPEAKER:
                    Console.WriteLine("Connect to speaker page showing");
                    ShowPage("ConnectToSpeakerPage");
                    SetHeader("Evdera speaker found");
                    // FoundSpeakers[0] is present here because this step is set only after a
                    // search that found at least one speaker.
                    FoundSpeakerInfo.Text = this.FoundSpeakers[0].DeviceName ?? "";
                    ConnectionErrorText.Visibility = Visibility.Hidden;
                    break;
                case UIPage.CONNECT_TO_SPEAKER_ERROR_TRYAGAIN:
                    Console.WriteLine("Connect to speaker page showing");
                    ShowPage("ConnectToSpeakerPage");
                    SetHeader("Error while connecting.");
                    FoundSpeakerInfo.Text = this.FoundSpeakers[0].DeviceName ?? "";
                    this.ConnectionErrorText.Visibility = Visibility.Visible;
                    break;
                case UIPage.CONNECTING_TO_SPEAKER:
                    ShowPage("ConnectingToSpeakerPage");
                    break;
                case UIPage.UPDATE_FIRMWARE:
                    ShowPage("UpdateFirmwarePage");
                    SetHeader("Ready to update firmware");
                    // ConnectedSpeaker and FirmwareFilesSetup are both set by the connect handler
                    // before it switches to this step, and InitFirmwareComboBoxes depends on the
                    // latter.
                    var speakerVersion = this.ConnectedSpeaker.speakerVersionInfo;
                    this.FoundSpeakerInfoOnUpdatePage.Text = $"{this.FoundSpeakers[0].DeviceName}";
                    this.ConnectedSpeakerInfo.Text = "Bootloader: " + speakerVersion.BootloaderVersionName
                        + " - Main: " + speakerVersion.MainFirmwareVersion
                        + " - LowLatency: " + speakerVersion.LowLatencyVersion;
                    this.InitFirmwareComboBoxes();
                    Console.WriteLine($"Bootloader={speakerVersion.BootloaderVersionName} → {speakerVersion.MainFirmwareVersion} → {speakerVersion.LowLatencyVersion} → Offset: {speakerVersion.FlashAddressOffset}");
                    break;
                case UIPage.DOWNLOADING_FIRMWARE:
                    ShowPage("DownloadingFirmwarePage");
                    SetHeader("Downloading newest firmware");
                    break;
                case UIPage.UPDATING_FIRMWARE:
                    // Clears the Topmost flag set after connecting, so the window stops staying
                    // above other windows during the upload.
                    Topmost = false;
                    ShowPage("UpdatingFirmwarePage");
                    SetHeader("Update firmware");
                    break;
                case UIPage.UPLOAD_COMPLETE:
                    ShowPage("UploadCompletePage");
                    break;
                case UIPage.UPLOAD_FAILED_TRYAGAIN:
                    ShowPage("UploadFailedPage");
                    break;
                default:
                    break;
            }
        }

        private void SetHeader(string header)
        {
            Header.Content = header;
        }

        private FirmwareDownload CreateDownloader(string firmwareSetupFileName)
        {
            return new FirmwareDownloadFromEmbedded(firmwareSetupFileName);
        }

        /// <summary>
        /// Main firmware needs an explicit choice, so its box starts on Skip; the low-latency box
        /// preselects its first file.
        /// </summary>
        private void InitFirmwareComboBoxes()
        { 
            this.InitFirmwareComboBox(SelectMainFirmwareBox, this.FirmwareFilesSetup.Motherboard, true);
            this.InitFirmwareComboBox(SelectLowLatencyFirmwareBox, this.FirmwareFilesSetup.LowLatency);
        }

        /// <summary>
        /// Item 0 is always the Skip entry, so file i sits at item i+1, which
        /// StartDownloadingFirmware undoes by subtracting 1. For example, files [A, B] without
        /// requireExplicitChoice give items Skip, "A (Recommended)", B with A selected. With
        /// requireExplicitChoice, no file gets the Recommended label and Skip stays selected.
        /// </summary>
        private void InitFirmwareComboBox(System.Windows.Controls.ComboBox box, List<FirmwareFileInfo> files, bool requireExplicitChoice = false) {
            box.Items.Clear();
            box.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = ":: Skip update ::" });
            int i = 0;
            foreach (FirmwareFileInfo fileInfo in files)
            {
                string addition = (i == 0 && !requireExplicitChoice) ? " (Recommended)" : "";
                box.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = fileInfo.Version + addition });
                i++;
            }
            box.SelectedIndex = requireExplicitChoice ? 0 : 1;
        }

        /// <summary>
        /// Turns each box selection back into a file name, with index 0 (Skip) giving null. For
        /// example, SelectedIndex 2 picks Motherboard[1]. The downloader's result replaces
        /// ServerFirmware, and the upload step reads it.
        /// </summary>
        private async Task StartDownloadingFirmware()
        {
            string mainFileName = this.SelectMainFirmwareBox.SelectedIndex > 0 ? this.FirmwareFilesSetup.Motherboard[this.SelectMainFirmwareBox.SelectedIndex - 1].FileName : null;
            string lowLatencyFileName = this.SelectLowLatencyFirmwareBox.SelectedIndex > 0 ? this.FirmwareFilesSetup.LowLatency[this.SelectLowLatencyFirmwareBox.SelectedIndex - 1].FileName : null;
            Console.WriteLine($"Which should be: {mainFileName} and {lowLatencyFileName}");
            this.ServerFirmware  = await FirmwareDownloader.Start(mainFileName, lowLatencyFileName);
        }

        /// <summary>
        /// The search runs on the thread pool so the "Searching" page stays responsive. After the
        /// await, execution returns to the UI thread, so setting FoundSpeakers and calling Redraw
        /// there touches the controls safely.
        /// </summary>
        private async void btnFindSpeaker_click(object sender, RoutedEventArgs e)
        {
            uiPage = UIPage.FINDING_SPEAKER;
            this.Redraw();

            var speakers = await Task.Run(() =>
            {
                Bluetooth b = new Bluetooth();
                return b.FindEvderaSpeakers();
            });
            this.Telemetry.TrackSpeakerSearchComplete(speakers);
            Console.WriteLine($"Got speakers: {speakers.Count}");
            this.FoundSpeakers = speakers;
            if (speakers.Count == 0)
            {
                uiPage = UIPage.NO_SPEAKER_FOUND_TRYAGAIN;
            }
            else
            {
                uiPage = UIPage.CONNECT_TO_SPEAKER;
            }
            this.Redraw();
        }

        /// <summary>
        /// The heading is chosen by priority: low-latency Erasing first, then Validating on either
        /// part, and otherwise Uploading. A percentage line is added only for parts present in
        /// ServerFirmware. P0 multiplies by 100 and rounds, so 0.456 shows as about 46 %, while the
        /// console line keeps two decimals.
        /// </summary>
        private void UpdateProgress(UploadProgress mainProgress, UploadProgress lowLatencyProgress)
        {
            List<string> progressText = new List<string>();
            if(lowLatencyProgress.State == UploadProgressState.Erasing)
            {
                progressText.Add("Preparing upload...");
            }
            else if (mainProgress.State == UploadProgressState.Validating || lowLatencyProgress.State == UploadProgressState.Validating)
            {
                progressText.Add("Validating upload...");
            }
            else {
                progressText.Add("Uploading...");
            }
            
            if (this.ServerFirmware.Motherboard != null)
            {
                progressText.Add(string.Format("Evdera firmware upload: {0:P0}", mainProgress.PercentageComplete));
            }
            if (this.ServerFirmware.LowLatency != null)
            {
                progressText.Add(string.Format("Evdera Link firmware upload: {0:P0}", lowLatencyProgress.PercentageComplete));
            }
            Console.WriteLine(string.Format("Updating progress: {0:P2} and {1:P2}", mainProgress.PercentageComplete, lowLatencyProgress.PercentageComplete));
            this.UploadProgress.Content = string.Join("\n", progressText);
        }

        /// <summary>
        /// Always connects to the first found speaker. After connecting, the window is brought to
        /// the front, the data file is chosen from the speaker's bootloader, and the list of
        /// available files is fetched. An exception from any of these steps, including the file
        /// list fetch, ends on the connection error page.
        /// </summary>
        private async void ConnectToSpeaker_Click(object sender, RoutedEventArgs e)
        {
            uiPage = UIPage.CONNECTING_TO_SPEAKER;
            Redraw();
            // The device is copied to a local before the Task.Run lambda, so the worker uses this
            // exact device even if the list changes.
            var speakerToConnectTo = this.FoundSpeakers[0];
            Console.WriteLine("About to connect to speaker: {0} - {1}", FoundSpeakers[0].DeviceName, FoundSpeakers[0].DeviceAddress);
            try {
                var speaker = await Task.Run(() =>
                {
                    Bluetooth b = new Bluetooth();
                    return b.ConnectToSpeaker(speakerToConnectTo);
                });

                this.ConnectedSpeaker = new ConnectedSpeakerInfo(speakerToConnectTo, speaker);
                this.Telemetry.TrackSpeakerConnected(speaker);
                this.WindowState = WindowState.Normal;
                this.Activate();
                this.Topmost = true;
                this.Focus();

                // The data file depends on the bootloader, so the downloader can only be created
                // after connecting.
                string FirmwareServerDataFileName = MainWindowSettings.FirmwareServerDataFileName(this.ConnectedSpeaker.speakerVersionInfo.BootloaderInfo);
                this.FirmwareDownloader = this.CreateDownloader(FirmwareServerDataFileName);
                this.FirmwareFilesSetup = await this.FirmwareDownloader.GetDataOnLatestFiles();
                uiPage = UIPage.UPDATE_FIRMWARE;
                Redraw();
            }
            catch (Exception err) {
                Console.WriteLine($"Got connection error: {err}");
                this.Telemetry.TrackSpeakerConnectionError(err, speakerToConnectTo);
                uiPage = UIPage.CONNECT_TO_SPEAKER_ERROR_TRYAGAIN;
                Redraw();
                return;
            }
        }

        private async void UpdateFirmwareBtn_Click(object sender, RoutedEventArgs e)
        {
            this.uiPage = UIPage.DOWNLOADING_FIRMWARE;
            Redraw();
            // A failed download or upload lands on the upload failed page.
            try
            {
                await this.StartDownloadingFirmware();

                uiPage = UIPage.UPDATING_FIRMWARE;
                Redraw();

                // The upload reports progress from a worker thread. Dispatcher.Invoke runs each
                // update on the UI thread and blocks the worker until it finishes. Both lambdas
                // capture the same two locals, so each callback stores its own part's progress and
                // redraws together with the latest value of the other part.
                UploadProgress mainProgress = new UploadProgress();
                UploadProgress lowLatencyProgress = new UploadProgress();
                Action<UploadProgress> updateMainProgress = (p) =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        mainProgress = p;
                        this.UpdateProgress(mainProgress, lowLatencyProgress);
                    });
                };
                Action<UploadProgress> updateLowLatencyProgress = (p) =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        lowLatencyProgress = p;
                        this.UpdateProgress(mainProgress, lowLatencyProgress);
                    });
                };

                Stopwatch timer = new Stopwatch();
                timer.Start();
                // The main firmware is uploaded before the low-latency firmware, one after the
                // other on one worker. A part that is not present leaves its result null.
                UploadResult result = await Task.Run(() =>
                {
                    Bluetooth bluetooth = new Bluetooth();

                    UploadResult localResult = new UploadResult();
                    if (ServerFirmware.Motherboard != null)
                    {
                        localResult.MainUploadResult = bluetooth.UpdateFirmware(this.ConnectedSpeaker, ServerFirmware.Motherboard, updateMainProgress);
                    }
                    if (ServerFirmware.LowLatency != null)
                    {
                        localResult.LowLatencyResult = bluetooth.UpdateLowLatencyFirmware(this.ConnectedSpeaker, ServerFirmware.LowLatency, updateLowLatencyProgress);
                    }
                    return localResult;
                });
                timer.Stop();

                // The null-conditional operator is needed because a skipped part has no result.
                Console.WriteLine("Upload complete.\n"
                    + $"With acks: {result.MainUploadResult?.WriteAckType} and " 
                    + $"{result.LowLatencyResult?.WriteAckType}" 
                    + $"Time to update: {timer.Elapsed}"
                );
                this.Telemetry.TrackUpdateComplete(result, timer);
                this.UploadResult = result;
                // IsSuccess treats a skipped (null) part as successful, so an update that skips
                // one part can still end on the complete page.
                this.uiPage = this.UploadResult.IsSuccess ? UIPage.UPLOAD_COMPLETE : UIPage.UPLOAD_FAILED_TRYAGAIN;
                Redraw();
            }
            catch (Exception err)
            {
                Console.WriteLine($"Got update error: {err}");
                this.uiPage = UIPage.UPLOAD_FAILED_TRYAGAIN;
                Redraw();
            }
        }

        /// <summary>
        /// Returns to the first step and drops every value earlier steps set, so the next search
        /// and connect start fresh. UploadResult stays null until the next update finishes.
        /// </summary>
        private void RestartButton_Click(object sender, EventArgs e)
        {
            uiPage = UIPage.FIND_SPEAKER;
            this.ServerFirmware = new FirmwareGroup();
            this.FirmwareDownloader = null;
            this.FirmwareFilesSetup = null;
            this.FoundSpeakers = new List<InTheHand.Net.Sockets.BluetoothDeviceInfo>();
            this.ConnectedSpeaker = null;
            this.UploadResult = null;
            this.SelectMainFirmwareBox.Items.Clear();
            this.SelectLowLatencyFirmwareBox.Items.Clear();
            Redraw();
        }

        /// <summary>
        /// Process.Start on a URI string opens it through the shell with the default handler.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.ToString());
        }
    }
}
