/*
 * Drives a serial USB-DMX interface through a framed protocol. Every message is start byte 0x7e, a
 * label, a two-byte little-endian length, the data, and end byte 0xe7. Each outgoing frame is
 * written as one such message. Incoming bytes are reassembled by the DataReceived handler and
 * decoded into SerialNumber or PrettyName. open() first closes any previous port, and closing
 * writes an all-zero frame before releasing the port.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace LE.Model.DmxDevice
{
    public class SerialCOMUsbDmxWriter : EnttecDmxWriter<SerialPort>, IDisposable
    {
        private const byte startCode = 0x7e;
        private const byte endCode = 0xe7;
        private const byte labelTxModel = 0x06;
        private const byte labelGetDeviceNameRequest = 0x4e;
        private const byte labelGetDeviceNameRes = 0x4e;
        private const byte labelGetSerialRequest = 0x0a;
        private const byte labelGetSerialRes = 0x0a;
        private const byte dmxStart = 0x00;

        public string PrettyName { get; set; } = string.Empty;

        /// <summary>
        /// Stored as a string, as it might get a 0 prefix
        /// </summary>
        public string SerialNumber { get; set; } = string.Empty;

        private string m_comName = "";

        public SerialCOMUsbDmxWriter()
        {
            m_maxFramesPerSecond = 40;
        }

        public override bool IsOpen => m_device?.IsOpen ?? false;

        protected override void setAllChannels(byte[] buffer) {
            // Only an existing port that has closed is reported as disconnected, and the frame is
            // dropped.
            if (m_device?.IsOpen == false) {
                setError(new SubsystemStatus.Event(SubsystemStatus.EventClass.Failed, "Device disconnected", ""));
                return;
            }

            // The length counts the DMX start code sent in the header: a 512-channel frame gives
            // 513, written as bytes 0x01 then 0x02.
            int dataLength = buffer.Length + 1;

            byte[] header = new byte[]{ startCode, labelTxModel, (byte)(dataLength & 0xff), (byte)((dataLength >> 8) & 0xff), dmxStart };
            m_device.Write(header, 0, header.Length);
            m_device.Write(buffer, 0, buffer.Length);
            m_device.Write(new byte[] { endCode }, 0, 1);
        }

        private void sendRequest(byte label)
        {
            if (m_device?.IsOpen == false) {
                return;
            }

            // A request carries no data, so both length bytes are zero.
            byte[] header = new byte[] { startCode, label, 0x00, 0x00, endCode };
            m_device.Write(header, 0, header.Length);
        }

        public override void stop()
        {
            Status.clearError();
            internalStop();
        }

        public override void closeDevice() {
            if(m_device == null) {
                return;
            }

            try {
                if(m_device?.IsOpen == true) {
                    // All 512 channels are sent at zero, so the interface's last frame before
                    // closing is all zeros.
                    byte[] channels = new byte[512];
                    setAllChannels(channels);
                }
            } catch { }

            try {
				// Handlers are removed so the closed port raises nothing into this writer. Errors
				// are swallowed so that m_device is still cleared afterwards.
				m_device.ErrorReceived -= Serial_ErrorReceived;
				m_device.DataReceived -= Device_DataReceived;
				m_device.Close();
            } catch { }

			m_device = null;
        }

        private void internalStop()
        {
            closeDevice();
        }

        public override void open(int deviceIndex) {
        }

        public void open(string name) {
            // The name is kept so a later open() without arguments reopens the same port.
            m_comName = name;
            open();
        }

        public override void open() {
            try {
                // Any port already held is closed first, which also sends it the zero frame.
                internalStop();
                openDevice(m_comName);
                Status.clearError();
            } catch(Exception e) {
                // Failures are stored in Status instead of being thrown to the caller.
                this.setError(new SubsystemStatus.Event(
                    SubsystemStatus.EventClass.Failed,
                    "Error opening the USB-DMX interface.",
                    e));
            }
        }

        private bool openDevice(string name) {
            // 250000 baud with 8 data bits, no parity and two stop bits is the DMX512 line format.
            const int baudRate = 250000;
            const Parity parity = Parity.None;
            const int dataBits = 8;
            const StopBits stopBits = StopBits.Two;

            try {
                m_comName = name;
                var device = new SerialPort(name, baudRate, parity, dataBits, stopBits);
				device.ErrorReceived += Serial_ErrorReceived;
				device.DataReceived += Device_DataReceived;
				device.WriteBufferSize = 5110;
                device.Open();

                // Assigned only after Open succeeds, so a failed open never leaves the new port in
                // m_device.
                m_device = device;
                return true;
            } catch(Exception) {
                // The new port was never stored, so this only closes whatever m_device still
                // holds. The exception is rethrown so open() can record it.
                closeDevice();
                throw;
            }

        }

        /// <summary>
        /// Parser state lives between DataReceived events, so a message split across several events
        /// is still assembled.
        /// </summary>
        private bool m_isInMessage = false;
        private List<byte> m_currentMessage = new List<byte>();
        private void Device_DataReceived(object sender, SerialDataReceivedEventArgs e) {
            try {
                while (m_device.BytesToRead > 0) {
                    int b = m_device.ReadByte();
                    // A start byte begins a fresh message and drops any partial one.
                    if (b == startCode) {
                        m_isInMessage = true;
                        m_currentMessage.Clear();
                    }
                    else if (b == endCode) {
                        m_isInMessage = false;

                        //Process the message:
                        if (m_currentMessage.Count > 2) {
                            processMessage(m_currentMessage);
                        }
                    }
                    else if(b != -1 && m_isInMessage) {
                        m_currentMessage.Add((byte)b);
                    }
                }
            }
            catch {
            }
        }

        /// <summary>
        /// The message is formatted without the first 0x7e and last 0xe7
        /// </summary>
        /// <param name="message"></param>
        private void processMessage(List<byte> message) {
			// After the framing bytes are removed, the label is at index 0, the length low byte at
			// 1, the high byte at 2, and the data starts at 3.
			byte label = message[0];
			int dataLength = message[1] + (message[2] << 8);

            switch (label) {
				case labelGetSerialRes:
					if (dataLength == 4) { //serial number
						int serial = 0;
						// The four data bytes are read last-first, each as two BCD digits: bytes
						// 0x78 0x56 0x34 0x12 give 12345678.
						foreach (byte b in message.Skip(3).Take(4).Reverse()) {
							serial *= 100;
							serial += 10 * (b >> 4);
							serial += b & 0xf;
						}
						// Padding keeps leading zeros, so 1234567 is stored as "01234567".
						SerialNumber = serial.ToString().PadLeft(8, '0');
					}
                    break;

                case labelGetDeviceNameRes: //device name
                    // The text starts at index 5, after the label, both length bytes and the first
                    // two data bytes, and runs to the end of the message.
                    PrettyName = Encoding.ASCII.GetString(message.ToArray(), 1 + 3 + 1, message.Count - 1 - 3 - 1);
                    break;

                default:
                    break;
            }
        }



        private void Serial_ErrorReceived(object sender, SerialErrorReceivedEventArgs e) {
        }

        void ReadRequestCallback(object state) {
            try {
                if (m_device?.IsOpen == false) {
                    return;
                }
            }
            catch {
            }
        }

        #region IDisposable members
        public void Dispose() {
            // Disposing goes through closeDevice, so an open port also receives the zero frame.
            closeDevice();
        }
        #endregion
    }
}
