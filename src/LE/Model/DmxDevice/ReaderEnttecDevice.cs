/*
 * Adds DMX input to the Pro writer through the same open device. A frame rate below 1, or any
 * exception from the library's receive, is reported through setError as a disconnect, which closes
 * the device.
 */
using System;

namespace LE.Model.DmxDevice
{
    public class EnttecUsbProDmxReader : EnttecUsbProDmxWriter, IDMXReader
    {
        public void receive(Byte[] buffer)
        {
            if (m_device.getFrameRate() < 1)
            {
                setError(new SubsystemStatus.Event(SubsystemStatus.EventClass.CFGERROR, "Device disconnected", ""));
                return;
            }

            try
            {
                m_device.receive(buffer);
            }
            catch (Exception e)
            {
                setError(new SubsystemStatus.Event(SubsystemStatus.EventClass.CFGERROR, "Device disconnected", e));
            }
        }
    }
}
