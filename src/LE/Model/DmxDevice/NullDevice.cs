/*
 * A writer that does nothing, identified only by the id passed to its constructor. open, stop and
 * sendFrame ignore their input, it always claims it can send at a fixed 40 frames per second, and
 * it never sets its own status.
 */
using System;

namespace LE.Model.DmxDevice
{
    public class NullDMXWriter : IDMXWriter
    {
        private string m_id;
        private SubsystemStatus m_status = new SubsystemStatus();

        public NullDMXWriter(string id)
        {
            // The id is returned unchanged as Name and nothing here changes it, so NameChange is
            // never raised.
            m_id = id;
        }

        public event Constants.DMXWriterNameChangeHandler NameChange;

        public string Name
        {
            get
            {
                return m_id;
            }
        }

        public virtual string Group
        {
            get
            {
                return "";
            }
        }



        public void open()
        {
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

        public void sendFrame(Byte[] buffer)
        {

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

        public void stop()
        { }
    }
}
