/*
 * Shared base for the Enttec-family writers, parameterised by the device handle type. Subclasses
 * supply opening, closing and the per-frame transfer, while the base holds the status, the rate
 * field and automatic reopening on send. setError records the error, closes the device and
 * timestamps the failure. sendFrame on a closed device then retries open() only after
 * AUTOREOPEN_TIME has passed since that timestamp.
 */
using System;
using EnttecDMXUsbProLib;
using System.IO.Ports;
namespace LE.Model.DmxDevice
{
    public abstract class EnttecDmxWriter<DEVICE> : IDMXWriter
    {
        protected DEVICE m_device;
        private SubsystemStatus m_status = new SubsystemStatus();
        private DateTime m_errorTime;

        /// <summary>
        /// Milliseconds to wait after the last error before reopening. m_errorTime starts at
        /// DateTime.MinValue, so the first send on a never-opened writer opens immediately.
        /// </summary>
        private const int AUTOREOPEN_TIME = 1500;

        /// <summary>
        /// Subclasses set this in their constructors.
        /// </summary>
        protected int m_maxFramesPerSecond = 40;

        public abstract bool IsOpen { get; }
        protected abstract void setAllChannels(Byte[] buffer);
        public abstract void stop();
        public abstract void closeDevice();
        public abstract void open();
        public abstract void open(int deviceIndex);

        //
        // standard implementation
        //
        public event Constants.DMXWriterNameChangeHandler NameChange;
        public virtual string Name
        {
            get
            {
                return "USB";
            }
        }

        public virtual string Group
        {
            get
            {
                return "";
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
        /// Closing here makes IsOpen false, which is what sends the next frames into sendFrame's
        /// reopen path.
        /// </summary>
        protected void setError(SubsystemStatus.Event error)
        {
            Status.Error = error;
            closeDevice();
            m_errorTime = DateTime.Now;
        }

        public int MaxFramesPerSecond
        {
            get
            {
                return m_maxFramesPerSecond;
            }
        }

        public virtual int FramesPerSecond
        {
            get
            {
                return m_maxFramesPerSecond;
            }
            set
            {
                if (!IsOpen)
                {
                    return;
                }
                else
                {
                    if (value > MaxFramesPerSecond)
                        value = MaxFramesPerSecond;
                }
            }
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
        /// Example: after an error at t=0, sends up to t=1.5 s are dropped. The first send after
        /// that calls open() and still drops its own frame; frames are passed on only once IsOpen
        /// is true.
        /// </summary>
        public void sendFrame(Byte[] buffer)
        {
            if (!IsOpen)
            {
                if ((DateTime.Now - m_errorTime).TotalMilliseconds > AUTOREOPEN_TIME)
                {
                    open();
                }
                return;
            }
            setAllChannels(buffer);
        }


    }
}
