/*
 * Wraps the library's DMXUsbPro object as a writer. open() closes any existing device, opens the
 * stored device index and reads its frame rate and serial. Each frame is then passed straight to
 * the library's setAllChannels. A frame rate below 1 is read as a disconnect and goes through
 * setError, which closes the device and lets the base class retry open() after its delay.
 */
using System;
using EnttecDMXUsbProLib;
namespace LE.Model.DmxDevice
{
    public class EnttecUsbProDmxWriter : EnttecDmxWriter<EnttecDMXUsbProLib.DMXUsbPro>
    {
        private int m_deviceIndex;

        public EnttecUsbProDmxWriter()
        {
            m_maxFramesPerSecond = 40;
        }


        public override bool IsOpen
        {
            get
            {
                return m_device != null;
            }
        }

        /// <summary>
        /// The frame rate is checked before every frame so that an unplugged device is noticed on
        /// the next send.
        /// </summary>
        protected override void setAllChannels(Byte[] buffer)
        {
            if (m_device.getFrameRate() < 1)
            {
                setError(new SubsystemStatus.Event(SubsystemStatus.EventClass.CFGERROR, "Device disconnected", ""));
                return;
            }

            m_device.setAllChannels(buffer);
        }

        /// <summary>
        /// Entirely stop and close.
        /// Does not return until completely stopped.
        /// </summary>
        public override void stop()
        {
            Status.clearError();
            internalStop();
        }

        /// <summary>
        /// An all-zero 512-channel frame is sent before closing, so the outputs are left at 0. Both
        /// calls swallow exceptions, so a device that is already gone still ends with m_device set
        /// to null.
        /// </summary>
        public override void closeDevice()
        {
            if (m_device != null)
            {
                try
                {
                    Byte[] buffer = new Byte[512];
                    m_device.setAllChannels(buffer);
                }
                catch
                {
                }

                try
                {
                    m_device.close();
                }
                catch
                {
                }
                m_device = null;
            }
        }


        /// <summary>
        /// Closing is all this writer needs, since it runs no thread of its own.
        /// </summary>
        private void internalStop()
        {
            closeDevice();
        }

        public override void open(int deviceIndex)
        {
            m_deviceIndex = deviceIndex;
            open();
        }

        public override void open()
        {
            try
            {
                internalStop();
                openDevice(m_deviceIndex);
                // Reached only if openDevice did not throw; a thrown error goes to setError
                // instead.
                Status.clearError();
            }
            catch (Exception e)
            {
                setError(new SubsystemStatus.Event(SubsystemStatus.EventClass.CFGERROR, "Error opening the Enttec Pro device.", e));
            }
        }

        private string m_serial = "N/A";

        private bool openDevice(int number)
        {
            try
            {
                var usb = new EnttecDMXUsbProLib.DMXUsbPro();
                //DMX連動用USBデバイスを開く
                usb.open(number);

                //Set USB->DMX
                m_device = usb;

                int frate = usb.getFrameRate();
                //DMxデバイスのシリアルを取得
                int serial = usb.getSerial();

                // The cast to uint makes the shifts logical, so a negative serial does not
                // sign-extend into the top group.
                uint usbbits = (uint)serial;
                m_serial = String.Format("{0:x}.{1:x2}.{2:x2}.{3:x2}", usbbits >> 24, (usbbits >> 16) & 0xff, (usbbits >> 8) & 0xff, (usbbits) & 0xff);
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
