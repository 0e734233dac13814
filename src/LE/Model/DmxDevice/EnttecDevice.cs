/*
 * Drives an FTDI-based Open USB DMX interface directly through FTD2XX.dll and produces the DMX
 * timing in software. open() tears down any previous output, opens the stored FTDI index,
 * configures the line and starts a high-priority background thread. That thread sends a break
 * followed by the 513-byte frame, a zero start code and then the channels, with each pass taking
 * at least 40 ms. Callers only copy channel values into the shared buffer under a lock, so frames
 * go out at the thread's pace whatever rate the caller sends at.
 */
using System;
using System.Runtime.InteropServices;
using EnttecDMXUsbProLib;
using System.Diagnostics;
using System.Threading;
namespace LE.Model.DmxDevice
{
    //
    // This class handmake the Enttec device, instead of using its managed C# wrapper.
    //
    internal class EnttecOpenUsbDmxWriter : EnttecDmxWriter<IntPtr>
    {
        /// <summary>
        /// FTDIのライブラリが吐き出すエラーコードをC#向けにそのまま記述したもの
        /// </summary>
        public enum FT_STATUS : int
        {
            /// <summary>
            /// The members take their values implicitly from 0 in this order, which must match the
            /// status codes the native calls return.
            /// </summary>
            FT_OK = 0, //	OK
            FT_INVALID_HANDLE, //	Invalid handle
            FT_DEVICE_NOT_FOUND, //	Device not found
            FT_DEVICE_NOT_OPENED, //	Device not opened
            FT_IO_ERROR, //	IO error
            FT_INSUFFICIENT_RESOURCES,	//Insufficient resources
            FT_INVALID_PARAMETER, //	Invalid parameter
            FT_INVALID_BAUD_RATE, //	Invalid baud rate
            FT_DEVICE_NOT_OPENED_FOR_ERASE, //	Device not opened for erase

            FT_DEVICE_NOT_OPENED_FOR_WRITE, //	Device not opened for write
            FT_FAILED_TO_WRITE_DEVICE, //	Failed to write device
            FT_EEPROM_READ_FAILED, //	EEPROM read failed
            FT_EEPROM_WRITE_FAILED, //	EEPROM write failed
            FT_EEPROM_ERASE_FAILED, //	EEPROM erase failed
            FT_EEPROM_NOT_PRESENT, //	EEPROM not present
            FT_EEPROM_NOT_PROGRAMMED, //	EEPROM not programmed
            FT_INVALID_ARGS, //	Invalid arguments
            FT_OTHER_ERROR, //	Other error
        }

        /// <summary>
        /// These signatures must match the native exports, because the status codes and handles are
        /// marshalled as declared.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_Open(UInt32 uiPort, ref IntPtr ftHandle);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_Close(IntPtr ftHandle);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_ClrRts(IntPtr ftHandle);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_Read(IntPtr ftHandle, IntPtr lpBuffer, UInt32 dwBytesToRead, ref UInt32 lpdwBytesReturned);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_Write(IntPtr ftHandle, IntPtr lpBuffer, UInt32 dwBytesToWrite, ref UInt32 lpdwBytesWritten);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetDataCharacteristics(IntPtr ftHandle, Byte uWordLength, Byte uStopBits, Byte uParity);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetFlowControl(IntPtr ftHandle, Char usFlowControl, Byte uXon, Byte uXoff);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_GetModemStatus(IntPtr ftHandle, ref UInt32 lpdwModemStatus);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_Purge(IntPtr ftHandle, UInt32 dwMask);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetBreakOn(IntPtr ftHandle);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetBreakOff(IntPtr ftHandle);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_GetStatus(IntPtr ftHandle, ref UInt32 lpdwAmountInRxQueue, ref UInt32 lpdwAmountInTxQueue, ref UInt32 lpdwEventStatus);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_ResetDevice(IntPtr ftHandle);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetDivisor(IntPtr ftHandle, char usDivisor);

        /// <summary>
        /// Set by open(int) and reused by the parameterless open() when the base class reopens
        /// after an error.
        /// </summary>
        private int m_deviceIndex;
        /// <summary>
        /// Native copy of m_buffer handed to FT_Write. It is allocated once, with the same length,
        /// in the constructor.
        /// </summary>
        private IntPtr m_unmanagedBuffer;

        private const UInt32 HEADER_SIZE = 1;
        /// <summary>
        /// Slot 0 holds the start code and slots 1 to 512 hold the channels, so channel data is
        /// copied in at offset 1.
        /// </summary>
        private byte[] m_buffer = new byte[513];
        private const byte BITS_8 = 8;
        private const byte STOP_BITS_2 = 2;
        private const byte PARITY_NONE = 0;
        private const UInt16 FLOW_NONE = 0;
        private const byte PURGE_RX = 1;
        private const byte PURGE_TX = 2;
        private const char DMX_BauderateDivisor = (char)12;

        private Thread m_writeThread;
        /// <summary>
        /// Written by the stopping thread and read by the write loop; volatile makes each loop
        /// check see the latest value.
        /// </summary>
        private volatile bool m_end;
        /// <summary>
        /// Guards m_buffer so the write thread never copies out a frame while a caller is half-way
        /// through updating it.
        /// </summary>
        private object m_bufferLock = new object();

        ~EnttecOpenUsbDmxWriter()
        {
            // The native buffer is released only here, when the writer is collected.
            Marshal.FreeHGlobal(m_unmanagedBuffer);
            m_unmanagedBuffer = IntPtr.Zero;
        }

        public EnttecOpenUsbDmxWriter()
        {
            m_maxFramesPerSecond = 40;
            m_unmanagedBuffer = Marshal.AllocHGlobal(m_buffer.Length);

            // Never overwritten, because setAllChannels writes from index 1.
            m_buffer[0] = 0x00; //First byte = 0x00
        }

        public override bool IsOpen
        {
            get
            {
                return m_device != IntPtr.Zero;
            }
        }

        /// <summary>
        /// A 512-byte array fills every channel. A shorter one updates only its leading channels
        /// and keeps the rest from earlier frames. A longer one makes Buffer.BlockCopy throw.
        /// </summary>
        protected override void setAllChannels(Byte[] buffer)
        {
            lock (m_bufferLock)
            {
                Buffer.BlockCopy(buffer, 0, m_buffer, 1, buffer.Length);
            }
        }

        /// <summary>
        /// Entirely stop and close.
        /// Does not return until completely stopped.
        /// </summary>
        public override void stop()
        {
            // The error is cleared before stopping so a stopped writer reports no error.
            Status.clearError();
            internalStop();
        }

        /// <summary>
        /// Exceptions from FT_Close are ignored and the handle is zeroed either way, so IsOpen
        /// turns false even if the close failed.
        /// </summary>
        public override void closeDevice()
        {
            if (m_device != IntPtr.Zero)
            {
                try
                {
                    FT_Close(m_device);
                    m_device = IntPtr.Zero;
                }
                catch
                {

                }

                m_device = IntPtr.Zero;
            }
        }


        /// <summary>
        /// Order matters: setting m_end ends the write loop, and Join waits up to 5 s for it before
        /// the handle is closed underneath it.
        /// </summary>
        private void internalStop()
        {
            m_end = true;
            if (m_writeThread != null)
            {
                m_writeThread.Join(5000);
                m_writeThread = null;
            }
            closeDevice();
        }

        public override void open(int deviceIndex)
        {
            m_deviceIndex = deviceIndex;
            open();
        }

        /// <summary>
        /// FT_DEVICE_NOT_FOUND gets a plug-in hint. Any other non-OK status, and any configuration
        /// failure thrown by prepareWrite, ends in the catch as a generic open error. Every failure
        /// goes through setError, which also closes the handle and starts the base class's reopen
        /// delay.
        /// </summary>
        public override void open()
        {
            try
            {
                internalStop();

                IntPtr hDevice = IntPtr.Zero;

                FT_STATUS status = FT_Open((UInt32)m_deviceIndex, ref hDevice);
                if (status == FT_STATUS.FT_DEVICE_NOT_FOUND)
                {
                    setError(new SubsystemStatus.Event(SubsystemStatus.EventClass.CFGERROR, "No Enttec Open USB device detected.", "Plug the device and wait a couple of seconds."));
                }
                else if (status == FT_STATUS.FT_OK)
                {
                    // The handle is stored before configuration so that a failure in prepareWrite
                    // is closed by setError.
                    m_device = hDevice;
                    prepareWrite(hDevice);

                    // Both m_end and the error state are reset before the thread starts, because
                    // its loop exits on either.
                    m_end = false;
                    Status.clearError();
                    m_writeThread = new Thread(() => { writeThread(); });
                    m_writeThread.IsBackground = true;
                    m_writeThread.Priority = ThreadPriority.Highest;
                    m_writeThread.Start();
                }
                else
                {
                    throw new Exception(getFTErrorMsg(status));
                }
            }
            catch (Exception e)
            {
                setError(new SubsystemStatus.Event(SubsystemStatus.EventClass.CFGERROR, "Error opening Enttec Open USB device", e));
            }


        }



        /// <summary>
        /// Each pass times doWrite and sleeps for the rest of 40 ms: a 15 ms write sleeps 25 ms,
        /// and a write of 40 ms or more starts the next pass immediately. The loop ends when m_end
        /// is set or Status reports errors, for example after doWrite calls setError.
        /// </summary>
        private void writeThread()
        {
            Stopwatch sw = new Stopwatch();
            while (!m_end && !Status.HasErrors)
            {
                sw.Restart();
                doWrite();
                sw.Stop();
                if (sw.ElapsedMilliseconds < 40)
                {
                    Thread.Sleep((int)(40 - sw.ElapsedMilliseconds));
                }
            }
        }


        /// <summary>
        /// The break-on/off pair is the DMX break that must precede every frame, and a failure to
        /// set it is treated as a disconnect. The frame is copied to native memory under the lock
        /// but written outside it, so callers are not blocked during the USB write. A short write
        /// of fewer than 513 bytes is also treated as a disconnect.
        /// </summary>
        private void doWrite()
        {
            if (FT_SetBreakOn(m_device) != FT_STATUS.FT_OK)
            {
                setError(new SubsystemStatus.Event(SubsystemStatus.EventClass.CFGERROR, "Device disconnected", ""));
                return;
            }
            FT_SetBreakOff(m_device);

            UInt32 written = 0;
            lock (m_bufferLock)
            {
                Marshal.Copy(m_buffer, 0, m_unmanagedBuffer, m_buffer.Length);
            }
            FT_Write(m_device, m_unmanagedBuffer, (UInt32)m_buffer.Length, ref written);
            if (written != m_buffer.Length)
            {
                setError(new SubsystemStatus.Event(SubsystemStatus.EventClass.CFGERROR, "Device disconnected", ""));
            }
        }

        /// <summary>
        /// Each step goes through execFT, so the first non-OK status stops the sequence with an
        /// exception that open() catches.
        /// </summary>
        private void prepareWrite(IntPtr device)
        {
            execFT(FT_ResetDevice(device));
            execFT(FT_SetDivisor(device, DMX_BauderateDivisor));
            execFT(FT_SetDataCharacteristics(device, BITS_8, STOP_BITS_2, PARITY_NONE));
            execFT(FT_SetFlowControl(device, (char)FLOW_NONE, 0x00, 0x00));   //2013/01/27 ポートのフロー制御を無し指定。フローチャートだと「無し」と書いてあるが、サンプルを見ると"0x00"とか。
            execFT(FT_ClrRts(device));
            execFT(FT_Purge(device, PURGE_TX));
            execFT(FT_Purge(device, PURGE_RX));
        }


        /// <summary>
        /// Turns any non-OK status into an exception carrying a readable message; FT_OK is passed
        /// through unchanged.
        /// </summary>
        private FT_STATUS execFT(FT_STATUS status)
        {
            if (status != FT_STATUS.FT_OK)
            {
                throw new Exception(getFTErrorMsg(status));
            }

            return status;
        }

        /// <summary>
        /// Codes without their own message fall back to the enum name. For example,
        /// FT_EEPROM_READ_FAILED gives 'Error number: FT_EEPROM_READ_FAILED'.
        /// </summary>
        private string getFTErrorMsg(FT_STATUS status)
        {
            switch (status)
            {
                case FT_STATUS.FT_INVALID_HANDLE:
                    return "Invalid device handle";
                case FT_STATUS.FT_DEVICE_NOT_FOUND:
                    return "Device not found";
                case FT_STATUS.FT_DEVICE_NOT_OPENED:
                    return "Device not opened";
                case FT_STATUS.FT_IO_ERROR:
                    return "IO error";
                case FT_STATUS.FT_INSUFFICIENT_RESOURCES:
                    return "Insufficient resources";
                case FT_STATUS.FT_INVALID_PARAMETER:
                    return "Invalid parameter";
                case FT_STATUS.FT_INVALID_BAUD_RATE:
                    return "Invalid baud rate";
                default:
                    return "Error number: " + status.ToString();
            }
        }

    }
}
