/*
 * Picks one concrete DMX output for the preferred device type (the Pro writer, the Open writer or
 * the COM serial writer) and keeps it running, reopening in the background when the preference
 * changes or the current output fails. open() sets m_needToOpen and starts a background thread.
 * That thread re-enumerates devices of the preferred family about once a second, matches the
 * remembered preferred device by serial and description, and tries the matching writer until one
 * becomes m_curWriter. sendFrame forwards frames to m_curWriter, or drops it and calls open() when
 * it is missing or reports errors. stop() ends the open loop by clearing m_needToOpen before it
 * stops the current writer.
 */
using System;
using System.IO.Ports;
using System.Security;
using System.Xml;
using System.Management;
using System.Collections.Generic;
using EnttecDMXUsbProLib;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
namespace LE.Model.DmxDevice
{
    public class AutoEnttecDmxWriter : IDMXWriter
    {
        public AutoEnttecDmxWriter()
        {
            // An empty preferred device (blank serial and description) is what openThread reads as
            // nothing preferred, so it then opens the first enumerated device.
            m_preferredDevice = new DeviceInfo();
        }

        /// <summary>
        /// Writes the raw description and serial fields rather than the display properties, so
        /// blank values are saved blank and not as 'Unknown' or 'N/A'. The type is stored as its
        /// integer enum value.
        /// </summary>
        public void savePreferences(XmlNode node)
        {
            XmlNode preferred = XmlHelpers.createChild(node, "preferredDevice");
            XmlHelpers.setAttribute(preferred, "type", (int)m_preferredDeviceType);
            XmlHelpers.setAttribute(preferred, "index", m_preferredDevice.index);
            XmlHelpers.setAttribute(preferred, "name", m_preferredDevice.description);
            XmlHelpers.setAttribute(preferred, "serial", m_preferredDevice.serial);
        }

        /// <summary>
        /// When the child is absent the current preference is kept. The fields are assigned
        /// directly, so unlike PreferredType and setPreferredDevice this raises no NameChange and
        /// triggers no reopen.
        /// </summary>
        public void loadPreferences(XmlNode node)
        {
            XmlNode preferred = XmlHelpers.getOptionalChild(node, "preferredDevice");
            if (preferred != null)
            {
                m_preferredDeviceType = (DEVICE_TYPE)XmlHelpers.getMandatoryAttributeAsInt(preferred, "type");
                m_preferredDevice.index = XmlHelpers.getMandatoryAttributeAsInt(preferred, "index");
                m_preferredDevice.description = XmlHelpers.getMandatoryAttributeAsString(preferred, "name");
                m_preferredDevice.serial = XmlHelpers.getMandatoryAttributeAsString(preferred, "serial");
            }
        }


        /// <summary>
        /// Saved preferences store these values as integers, so reordering or inserting members
        /// changes what stored files mean.
        /// </summary>
        public enum DEVICE_TYPE
        {
            EnttecUsbPro,
            EnttecUsbOpen,
            COM_Serial
        }

        /// <summary>
        /// One enumerated interface. The capitalised properties raise PropertyChanged for binding,
        /// while the lowercase public fields are written directly by enumeration and raise nothing.
        /// </summary>
        public class DeviceInfo : INotifyPropertyChanged
        {
            /// <summary>
            /// Position in the enumerated list. It is passed to the Pro and Open writers as the
            /// device index, and Equals uses it to tell apart devices whose serials are both blank.
            /// </summary>
            public int index;
            public bool isConnected;
            public bool isPreferred;
            public bool IsCOMPort;
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Description, Serial, IsConnected and IsPreferred are copied through their setters so
            /// listeners are notified. index, IsCOMPort and COMName are plain fields and raise no
            /// event.
            /// </summary>
            public void copy(DeviceInfo device)
            {
                Description = device.description;
                Serial = device.serial;
                index = device.index;
                IsConnected = device.IsConnected;
                IsPreferred = device.IsPreferred;
                IsCOMPort = device.IsCOMPort;
                COMName = device.COMName;
            }


            public string Description
            {
                get
                {
                    // This fallback is for display only; the stored field stays empty.
                    return description == string.Empty ? "Unknown" : description;
                }
                set
                {
                    description = value;
                    OnPropertyChanged("Description");
                }
            }

            public string Serial
            {
                get
                {
                    return serial == string.Empty ? "N/A" : serial;
                }
                set
                {
                    serial = value;
                    OnPropertyChanged("Serial");
                    // HasSerial is computed from serial, so it is announced together with it.
                    OnPropertyChanged("HasSerial");
                }
            }

            public bool HasSerial
            {
                get
                {
                    return serial != string.Empty;
                }
            }

            public bool IsConnected
            {
                get
                {
                    return isConnected;
                }
                set
                {
                    isConnected = value;
                    OnPropertyChanged("IsConnected");
                }
            }

            public bool IsPreferred
            {
                get
                {
                    return isPreferred;
                }
                set
                {
                    isPreferred = value;
                    OnPropertyChanged("IsPreferred");
                }
            }

            /// <summary>
            /// Decides whether two entries are the same device, for the connected and preferred
            /// flags and for setPreferredDevice's reopen check. Descriptions must match; then
            /// serials are compared, unless both are blank, in which case enumeration indexes are
            /// compared. Example: two serial-less devices with the same description at indexes 0
            /// and 1 differ, while two entries with serial 'A1' are equal whatever their index.
            /// </summary>
            public override bool Equals(object obj)
            {
                DeviceInfo other = obj as DeviceInfo;
                if (other == null)
                {
                    return false;
                }
                bool bothSerialEmpty = serial == "" && other.serial == "";
                return description == other.description &&
                       (bothSerialEmpty ? index == other.index : serial == other.serial);
            }

            public override string ToString()
            {
                return description;
            }

            protected void OnPropertyChanged(String name)
            {
                // Copying the handler to a local first means an unsubscribe between the null check
                // and the call cannot leave a null delegate to invoke.
                PropertyChangedEventHandler ev = PropertyChanged;
                if (null != ev)
                {
                    ev(this, new PropertyChangedEventArgs(name));
                }
            }

            /// <summary>
            /// Empty string means unknown. Equals, HasSerial and openThread test these raw fields,
            /// not the display properties.
            /// </summary>
            public string description = "";
            public string serial = "";
            public string COMName = "";

        }

        /// <summary>
        /// The writer that actually receives frames. It stays null until an open attempt succeeds,
        /// and openThread keeps looping while it is null.
        /// </summary>
        private IDMXWriter m_curWriter;
        /// <summary>
        /// One writer per type is created up front and reused on every attempt, so each one's
        /// Status holds the result of its last attempt; openThread quotes that text in its error.
        /// </summary>
        private EnttecOpenUsbDmxWriter m_openWriter = new EnttecOpenUsbDmxWriter();
        private EnttecUsbProDmxWriter m_proWriter = new EnttecUsbProDmxWriter();
        private SerialCOMUsbDmxWriter m_serialCOMWriter = new SerialCOMUsbDmxWriter();
        /// <summary>
        /// Set whenever openThread tries a device, even if that attempt does not open it.
        /// enumerateDevices compares entries against it to set isConnected.
        /// </summary>
        private DeviceInfo m_openedDevice;
        private DeviceInfo m_preferredDevice;
        private DEVICE_TYPE m_preferredDeviceType;


        private SubsystemStatus m_status = new SubsystemStatus();
        private Thread m_openThread;
        /// <summary>
        /// True while an output is wanted. open sets it, stopOpenThread clears it, and the open
        /// loop exits once it is false.
        /// </summary>
        private bool m_needToOpen;

        public event Constants.DMXWriterNameChangeHandler NameChange;
        /// <summary>
        /// The name follows the preferred type, not the writer currently open. For example,
        /// COM_Serial gives 'USB-COM/Serial'.
        /// </summary>
        public string Name
        {
            get
            {
                string typeName = "";
                switch (m_preferredDeviceType)
                {
                    case DEVICE_TYPE.EnttecUsbPro:
                        typeName = "PRO";
                        break;
                    case DEVICE_TYPE.EnttecUsbOpen:
                        typeName = "Open";
                        break;
                    case DEVICE_TYPE.COM_Serial:
                        typeName = "COM/Serial";
                        break;

                }
                return "USB-" + typeName;
            }
        }

        public virtual string Group
        {
            get
            {
                return "";
            }
        }

        public DEVICE_TYPE PreferredType
        {
            get
            {
                return m_preferredDeviceType;
            }
            // Name depends on the type, so NameChange is raised. If an output is wanted, stop and
            // open restart the search so that the next enumeration looks at the new device family.
            set
            {
                if (m_preferredDeviceType != value)
                {
                    m_preferredDeviceType = value;
                    NameChange?.Invoke(this, this.Name);

                    if (m_needToOpen)
                    {
                        stop();
                        open();
                    }
                }
            }
        }

        /// <summary>
        /// The comparison uses DeviceInfo.Equals, so a device with the same description and serial
        /// (or the same index when both serials are blank) counts as unchanged and causes no
        /// reopen. The values are copied into the existing preferred object, so later edits to the
        /// caller's instance do not change the preference.
        /// </summary>
        public void setPreferredDevice(DeviceInfo device)
        {
            if (!m_preferredDevice.Equals(device))
            {
                m_preferredDevice.copy(device);
                if (m_needToOpen)
                {
                    stop();
                    open();
                }
            }
        }

        /// <summary>
        /// Returns at once. A new thread starts only when none is running, which matters because
        /// sendFrame calls this on every frame while no usable writer exists.
        /// </summary>
        public void open()
        {
            m_needToOpen = true;
            if (m_openThread == null)
            {
                m_openThread = new Thread(() => { openThread(); });
                m_openThread.IsBackground = true;
                m_openThread.Start();
            }
        }

        /// <summary>
        /// Enumeration runs both from the open thread and from public callers, so this lock makes
        /// them take turns.
        /// </summary>
        private object enumerateLock = new object();
        /// <summary>
        /// Lists only the preferred family. COM ports are listed when the type is COM_Serial;
        /// otherwise the devices reported by the library's DMXUsbPro enumeration are listed, and
        /// the same list serves both Pro and Open. Every entry gets its connected and preferred
        /// flags through DeviceInfo.Equals.
        /// </summary>
        public List<DeviceInfo> enumerateDevices()
        {
            lock (enumerateLock)
            {
                List<DeviceInfo> devices = new List<DeviceInfo>();


                //Serial Port Devices
                if (m_preferredDeviceType == DEVICE_TYPE.COM_Serial)
                {
                    // WMI query for Plug and Play entities whose caption contains '(COM'. It is
                    // used only to find friendly names for the port names.
                    using (var search = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
                    {
                        // SerialPort.GetPortNames() might gives all ports including bluetooth one. The one we want has 
                        // Win32_PnPEntity Caption like !%Standard%Serial%over%Bluetooth%Link
                        var serialPorts = SerialPort.GetPortNames().Distinct();

                        // in order to get a name like `Sattelite 1.2SX Series DFU Mode (COM5)` from a PnPEntity that itself
                        // matches `(COM%`. Magic string would be "(" + port + ")"
                        IEnumerable<string> serialPortsDescriptions = search
                            .Get()
                            .Cast<ManagementBaseObject>()
                            .ToList()
                            .Select(p => p["Caption"].ToString());

                        // Only names returned by GetPortNames become entries. Each description is
                        // the first caption that contains the port name, or the bare port name if
                        // none does. Serial stays empty, so Equals compares COM entries by
                        // description and list position.
                        foreach (var port in serialPorts)
                        {
                            DeviceInfo info = new DeviceInfo();
                            info.COMName = port;
                            info.description = serialPortsDescriptions.FirstOrDefault(s => s.Contains(port)) ?? port;
                            info.index = devices.Count;
                            info.IsCOMPort = true;
                            info.isConnected = m_openedDevice != null ? m_openedDevice.Equals(info) : false;
                            info.isPreferred = m_preferredDevice.Equals(info);
                            devices.Add(info);
                        }
                    }
                    return devices;
                }


                // USB to DMX devices
                var usb = new EnttecDMXUsbProLib.DMXUsbPro();
                // The index i is the value that openProWriter and openOpenWriter later pass to the
                // writers' open(deviceIndex).
                int count = usb.getNbDevices();
                for (int i = 0; i < count; ++i)
                {
                    DeviceInfo info = new DeviceInfo();
                    // The out arguments write straight into the description and serial fields, so
                    // no change notification is raised.
                    usb.getDeviceInfo(i, out info.description, out info.serial);
                    info.index = i;
                    info.isConnected = m_openedDevice != null ? m_openedDevice.Equals(info) : false;
                    info.isPreferred = m_preferredDevice.Equals(info);
                    devices.Add(info);
                }

                return devices;
            }
        }

        /// <summary>
        /// Opens the port with a temporary writer and waits 200 ms. It then copies any non-empty
        /// serial number and pretty name into info through the notifying setters, and the using
        /// block closes the temporary writer. Once a serial is set, Equals compares that entry by
        /// serial instead of by index. Every exception is swallowed, so info keeps its old values
        /// when the port cannot be opened.
        /// </summary>
        public async Task fillCOMSerialDeviceInfo(DeviceInfo info)
        {
            try
            {
                using (var device = new SerialCOMUsbDmxWriter())
                {
                    device.open(info.COMName);
                    await Task.Delay(200);

                    if (device.SerialNumber != string.Empty)
                    {
                        info.Serial = device.SerialNumber;
                    }

                    if (device.PrettyName != string.Empty)
                    {
                        info.Description = device.PrettyName;
                    }
                }
            }
            catch
            { }

        }


        /// <summary>
        /// Each pass re-enumerates, so interfaces plugged in later are found on a later pass.
        /// Failures are reported through Status.Error and never thrown to the caller.
        /// </summary>
        private void openThread()
        {
            try
            {
                while (m_needToOpen && m_curWriter == null)
                {
                    try
                    {
                        List<DeviceInfo> devices = enumerateDevices();

                        //
                        // find the preferred one
                        //
                        int openIndex = -1;
                        // The preferred device is identified by serial and description together;
                        // the saved index is used only to choose among several identical matches.
                        if (m_preferredDevice.serial != string.Empty || m_preferredDevice.description != string.Empty)
                        {
                            var matchingList = devices.FindAll(x => x.serial == m_preferredDevice.serial && x.description == m_preferredDevice.description);
                            if (matchingList.Count == 1)
                            {
                                openIndex = matchingList.First().index;
                            }
                            else if (matchingList.Count == 0)
                            {
                                // No match leaves openIndex at -1, so this pass opens nothing and
                                // the loop retries after its pause.
                                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.CFGERROR,
                                    "Cannot find the USB-DMX interface named '" + m_preferredDevice.description + "' with serial '" + m_preferredDevice.serial + "'",
                                    "Plug this interface or connect to another one.");
                            }
                            else
                            {
                                //more than one, try preferred index
                                if (m_preferredDevice.index < devices.Count)
                                {
                                    // Example: with three matches and saved index 1, entry 1 of
                                    // the list is opened. A saved index at or past the list length
                                    // leaves openIndex at -1.
                                    openIndex = m_preferredDevice.index;
                                }
                            }
                        }
                        else
                        {
                            //nothing preferred, take first
                            openIndex = 0;
                        }


                        bool deviceDescriptionFound = false;
                        //
                        // open it
                        //
                        if (devices.Count > 0)
                        {
                            // An entry with an empty description is never opened. openIndex
                            // indexes the enumerated list, which for both families equals each
                            // entry's index field.
                            if (openIndex != -1 && devices[openIndex].description != string.Empty)
                            {
                                deviceDescriptionFound = true;
                                if (m_preferredDeviceType == DEVICE_TYPE.EnttecUsbPro)
                                {
                                    openProWriter(openIndex);
                                }
                                else if (m_preferredDeviceType == DEVICE_TYPE.COM_Serial)
                                {
                                    // COM devices are opened by port name, not by index.
                                    openCOMWriter(devices[openIndex].COMName);
                                }
                                else
                                {
                                    // This branch covers EnttecUsbOpen, the only type left after
                                    // Pro and COM_Serial.
                                    openOpenWriter(openIndex);
                                }
                                m_openedDevice = devices[openIndex];
                            }
                        }
                        else
                        {
                            // The enum name goes into the text, for example 'No EnttecUsbPro
                            // interface detected'.
                            Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.CFGERROR, "No " + m_preferredDeviceType.ToString() + " interface detected",
                                "Plug a compatible usb interface");
                        }
                        //
                        // report error if device connection fails
                        //
                        if (m_curWriter == null)
                        {
                            // This is reported only when a device was actually tried; the 'not
                            // found' and 'none detected' cases have already set their own errors
                            // above. The failed writer's Status text is appended as detail.
                            if (deviceDescriptionFound)
                            {
                                string err = "Error connecting to " + m_preferredDeviceType.ToString() + " interface.";
                                string more = "";
                                if (m_preferredDeviceType == DEVICE_TYPE.COM_Serial)
                                {
                                    more += m_serialCOMWriter.Status.ToString();
                                }
                                else if (m_preferredDeviceType == DEVICE_TYPE.EnttecUsbPro)
                                {
                                    more += m_proWriter.Status.ToString();
                                }
                                else
                                {
                                    more += m_openWriter.Status.ToString();
                                }
                                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.CFGERROR, err, more);
                            }

                        }
                    }
                    catch (ThreadAbortException)
                    {
                        // Rethrown so that an abort reaches the outer handler and ends the thread.
                        throw;
                    }
                    catch (Exception e)
                    {
                        Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.CFGERROR, "Internal error opening Enttec device.", e);
                    }

                    if (m_curWriter == null)
                    {
                        // The pause is skipped once a writer is open, so the loop exits at once.
                        Thread.Sleep(1000);
                    }
                }
                // Clearing m_openThread lets a later open() start a fresh thread.
                Status.clearError();
                m_openThread = null;
            }
            catch (ThreadAbortException)
            { }
            catch (Exception)
            { }
        }


        /// <summary>
        /// Makes up to three attempts 300 ms apart. The writer becomes m_curWriter only when it
        /// reports open with no status errors. openThread ignores the return value and checks
        /// m_curWriter instead.
        /// </summary>
        private bool openProWriter(int deviceIndex)
        {
            //try to open it a couple of times
            for (int i = 0; i < 3; ++i)
            {
                m_proWriter.open(deviceIndex);
                if (m_proWriter.IsOpen && !m_proWriter.Status.HasErrors)
                {
                    m_curWriter = m_proWriter;
                    return true;
                }
                else
                {
                    Thread.Sleep(300);
                }
            }
            return false;
        }

        /// <summary>
        /// A single attempt. A successful open also starts that writer's own output thread.
        /// </summary>
        private bool openOpenWriter(int deviceIndex)
        {
            m_openWriter.open(deviceIndex);
            if (m_openWriter.IsOpen && !m_openWriter.Status.HasErrors)
            {
                m_curWriter = m_openWriter;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A single attempt, addressed by COM port name.
        /// </summary>
        private bool openCOMWriter(string name)
        {
            m_serialCOMWriter.open(name);
            if (m_serialCOMWriter.IsOpen && !m_serialCOMWriter.Status.HasErrors)
            {
                m_curWriter = m_serialCOMWriter;
                return true;
            }

            return false;
        }


        public bool CanSendFrame
        {
            get
            {
                return true;
            }
        }

        public bool AlwaysSend
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// When there is no writer or it reports errors, the writer is dropped and a background
        /// reopen is requested, and that call's frame is discarded. Dropping it matters because
        /// openThread loops only while m_curWriter is null.
        /// </summary>
        public void sendFrame(Byte[] buffer)
        {
            if (m_curWriter == null || m_curWriter.Status.HasErrors)
            {
                m_curWriter = null;
                open();
            }
            else
            {
                m_curWriter.sendFrame(buffer);
            }
        }

        public int MaxFramesPerSecond
        {
            get
            {
                return 40;
            }
        }

        public int FramesPerSecond
        {
            get
            {
                return 40;
            }
            // The rate is fixed at 40, and assigned values are ignored.
            set
            {
            }
        }

        public SubsystemStatus Status
        {
            get
            {
                return m_status;
            }
        }

        /// <summary>
        /// Entirely stop and close.
        /// Does not return until completely stopped.
        /// </summary>
        public void stop()
        {
            // The open thread is stopped first so it stops trying to install a writer while the
            // current one is being torn down.
            stopOpenThread();

            if (m_curWriter != null)
            {
                m_curWriter.stop();
                m_curWriter = null;
            }

            Status.clearError();
        }

        /// <summary>
        /// Stops the loop cooperatively: Join waits up to 5 s, which is longer than one pass with
        /// its 1 s pause. m_openThread is cleared whether or not the join finished.
        /// </summary>
        private void stopOpenThread()
        {
            if (m_openThread != null)
            {
                try
                {
                    m_needToOpen = false;
                    // Thread.Abort throws on .NET 5+: m_needToOpen ends the loop
                    m_openThread.Join(5000);
                }
                catch
                {
                    //rien à faire
                }
                m_openThread = null;
            }
            else
            {
                // Clearing the flag here too means preference changes made after stop() do not
                // restart output.
                m_needToOpen = false;
            }
        }



    }

}
