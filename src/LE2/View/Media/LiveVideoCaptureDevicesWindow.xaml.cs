/*
 * Shows a dialog for choosing a DirectShow video capture device, one of its resolutions and a
 * crossbar input. The constructor lists the device names in the combo. Each time the window
 * becomes visible, it selects the device whose moniker matches VideoDeviceMoniker, or else the
 * first device. A selection change creates a VideoCaptureDevice and refills the resolution and
 * input combos from it, preselecting entries that match CaptureSize and VideoInput. On OK, the
 * chosen moniker, resolution and input are written back to those properties and to the device, and
 * DialogResult is set true.
 */
namespace LE2.View.Media {
    using AForge.Video.DirectShow;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    /// <summary>
    /// Interaction logic for LiveVideoCaptureDevicesWindow.xaml
    /// </summary>
    public partial class LiveVideoCaptureDevicesWindow : Window {
        /// <summary>
        /// Filled once in the constructor; device names are added to devicesCombo in the same
        /// order, so a combo index is also an index into this collection.
        /// </summary>
        private FilterInfoCollection videoDevices;
        private VideoCaptureDevice videoDevice;        
        /// <summary>
        /// Crossbar inputs of the current device; entry i is shown as videoInputsCombo item i + 1
        /// because item 0 is "Default".
        /// </summary>
        private VideoInput[] availableVideoInputs;
        /// <summary>
        /// Maps each resolution label shown in the combo to its capability, so OK can look the
        /// choice up by the selected text; for duplicate labels only the first capability is kept.
        /// </summary>
        private Dictionary<string, VideoCapabilities> videoCapabilitiesDictionary = new Dictionary<string, VideoCapabilities>();        
        private Dictionary<string, VideoCapabilities> snapshotCapabilitiesDictionary = new Dictionary<string, VideoCapabilities>();        
        private bool configureSnapshots = false;
        private string videoDeviceMoniker = string.Empty;
        /// <summary>
        /// While this stays 0x0, a capability is preselected only if it reports a 0x0 frame size;
        /// otherwise the "Default" entry stays selected.
        /// </summary>
        private System.Drawing.Size captureSize = new System.Drawing.Size(0, 0);
        private System.Drawing.Size snapshotSize = new System.Drawing.Size(0, 0);
        private VideoInput videoInput = VideoInput.Default;

        public LiveVideoCaptureDevicesWindow() {
            this.InitializeComponent();

            // CenterOwner needs an owner, so the main window is assigned on the next line.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = System.Windows.Application.Current.MainWindow;

            okBtn.Click += OkBtn_Click;
            try {
                videoDevices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
                if (videoDevices.Count == 0) {
                    // Jumps to the catch below, which shows a placeholder entry and disables the
                    // combo and OK; the selection and visibility handlers are then never attached.
                    throw new ApplicationException("No devices detected.");
                }
                // add all devices to combo                
                foreach (FilterInfo device in videoDevices) {
                    this.devicesCombo.Items.Add(device.Name);
                }
                // Attached only when devices exist, so these handlers always index into a
                // non-empty device list.
                devicesCombo.SelectionChanged += DevicesCombo_SelectionChanged;
                IsVisibleChanged += LiveVideoCaptureDevicesWindow_IsVisibleChanged;
            } catch (ApplicationException) {
                this.devicesCombo.Items.Add("No local capture devices");
                this.devicesCombo.IsEnabled = false;                
                okBtn.IsEnabled = false;
            }
        }

        /// <summary>
        /// An empty or unmatched moniker falls back to index 0. On the first show SelectedIndex
        /// moves from -1, so SelectionChanged fires and creates the device; when a later show sets
        /// the same index again, WPF raises no SelectionChanged and the existing device and combos
        /// are kept.
        /// </summary>
        private void LiveVideoCaptureDevicesWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (!IsVisible) {
                return;
            }
            int index = 0;
            for (int i = 0; i < videoDevices.Count; ++i) {
                if (this.videoDeviceMoniker == videoDevices[i].MonikerString) {
                    index = i;
                    break;
                }
            }                       
            
            this.devicesCombo.SelectedIndex = index;  
        }

        /// <summary>
        /// Returns the opened Video Device.
        /// </summary>
        public VideoCaptureDevice VideoDevice {
            get { return this.videoDevice; }
        }

        /// <summary>
        /// Gets or sets the video device moniker string.
        /// </summary>
        /// <value>The video device moniker string.</value>
        public string VideoDeviceMoniker {
            get { return this.videoDeviceMoniker; }
            set { this.videoDeviceMoniker = value; }
        }

        public System.Drawing.Size CaptureSize {
            get { return this.captureSize; }
            set { this.captureSize = value; }
        }

        public System.Drawing.Size SnapshotSize {
            get { return this.snapshotSize; }
            set { this.snapshotSize = value; }
        }

        public VideoInput VideoInput {
            get { return videoInput; }
            set { videoInput = value; }
        }

        // On "Ok" button click
        private void OkBtn_Click(object sender, EventArgs e) {            
            // videoDevice was created by DevicesCombo_SelectionChanged; OK is enabled only when
            // devices were found. Source returns the moniker the device was built from.
            this.videoDeviceMoniker = videoDevice.Source;
            
            VideoCapabilities resolution;
            // The "Default" label has no dictionary entry, so TryGetValue fails and both the
            // device resolution and captureSize keep their previous values.
            if (this.videoCapabilitiesDictionary.Count != 0 && this.videoCapabilitiesDictionary.TryGetValue((string)this.videoResolutionsCombo.SelectedItem, out resolution)) {
                this.videoDevice.VideoResolution = resolution;
                this.captureSize = resolution.FrameSize;
            }

            // Subtracts one for the leading "Default" item: item 2 selects
            // availableVideoInputs[1], while "Default" gives -1 and leaves videoInput and the
            // crossbar input untouched.
            int inputSourceIndex = this.videoInputsCombo.SelectedIndex - 1;
            if (inputSourceIndex >= 0) {
                this.videoInput = this.availableVideoInputs[inputSourceIndex];
                this.videoDevice.CrossbarVideoInput = this.videoInput;
            }            
            

            this.DialogResult = true;
            this.Close();
        }        

        // On new video source device selected
        private void DevicesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (videoDevices.Count != 0) { 
                // create video device
                this.videoDevice = new VideoCaptureDevice(videoDevices[devicesCombo.SelectedIndex].MonikerString);
                EnumeratedSupportedFrameSizes(this.videoDevice);               
            }
        }

        // Collect supported video capabilities
        private void EnumeratedSupportedFrameSizes(VideoCaptureDevice videoDevice) {
            // Shows a wait cursor during enumeration; the finally block restores it even if
            // querying the device throws.
            Mouse.OverrideCursor = Cursors.Wait;

            videoResolutionsCombo.Items.Clear();
            videoInputsCombo.Items.Clear();
            this.videoCapabilitiesDictionary.Clear();
            this.snapshotCapabilitiesDictionary.Clear();

            try {
                VideoCapabilities[] videoCapabilities = videoDevice.VideoCapabilities;
                int currentCaptureIndex = 0;

                // Item 0 means "keep the device's own resolution"; OK treats it that way because
                // it has no dictionary key.
                videoResolutionsCombo.Items.Add("Default");

                // fill resolution combobox
                foreach (VideoCapabilities capabilty in videoCapabilities) {
                    // Width 640, Height 480, BitCount 16, AverageFrameRate 30 give "640x480 @ 30
                    // fps <subtype> 16-bit"; note the argument order {3}, {4}, {2}.
                    string s = string.Format("{0}x{1} @ {3} fps {4} {2}-bit", capabilty.FrameSize.Width, capabilty.FrameSize.Height, capabilty.BitCount, capabilty.AverageFrameRate, capabilty.SubTypeName);
                    // Identical labels are shown once, keeping combo items and dictionary keys
                    // one-to-one.
                    if (!videoResolutionsCombo.Items.Contains(s)) {
                        if (this.captureSize == capabilty.FrameSize) {
                            // Read before Add, so this equals the new item's position; when
                            // several entries share the stored frame size, the last one is
                            // selected.
                            currentCaptureIndex = videoResolutionsCombo.Items.Count;
                        }
                        videoResolutionsCombo.Items.Add(s);
                    }
                    if (!this.videoCapabilitiesDictionary.ContainsKey(s)) {
                        this.videoCapabilitiesDictionary.Add(s, capabilty);
                    }
                }
                this.videoResolutionsCombo.SelectedIndex = currentCaptureIndex;

                // fill input source list
                videoInputsCombo.Items.Add("Default");
                this.availableVideoInputs = videoDevice.AvailableCrossbarVideoInputs;
                int currentVideoInputIndex = 0;
                foreach (VideoInput videoInput in this.availableVideoInputs) {
                    // Shown 1-based: an input with Index 0 appears as "1: <Type>".
                    string s = string.Format("{0}: {1}", videoInput.Index + 1, videoInput.Type);
                    // Matches the stored input by both Index and Type; if nothing matches,
                    // "Default" (item 0) stays selected.
                    if (videoInput.Index == this.videoInput.Index && videoInput.Type == this.videoInput.Type) {
                        currentVideoInputIndex = videoInputsCombo.Items.Count;
                    }
                    videoInputsCombo.Items.Add(s);
                }
                this.videoInputsCombo.SelectedIndex = currentVideoInputIndex;
            } finally {
                Mouse.OverrideCursor = null;
            }
        }


    }
}
