// Stand-in for the TUIO C# client library (reference lib not served): receives TUIO 1.1 /tuio/2Dcur and /tuio/2Dobj
// bundles over UDP (through the OSC.NET stand-in) and calls the TuioListeners frame by frame. Only the members called.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using OSC.NET;

namespace TUIO
{
    public class TuioTime
    {
        private static readonly DateTime s_start = DateTime.Now;
        public readonly TimeSpan Elapsed;
        public TuioTime(TimeSpan elapsed) { Elapsed = elapsed; }
        public static TuioTime getSessionTime() { return new TuioTime(DateTime.Now - s_start); }
    }

    public class TuioCursor
    {
        internal float x, y;
        internal readonly long sessionId;
        internal readonly int cursorId;
        internal TuioCursor(long sessionId, int cursorId) { this.sessionId = sessionId; this.cursorId = cursorId; }
        public long getSessionID() { return sessionId; }
        /// <summary>Compact id given by the client: the lowest one free when the cursor appeared.</summary>
        public int getCursorID() { return cursorId; }
        public float getX() { return x; }
        public float getY() { return y; }
    }

    public class TuioObject
    {
        internal float x, y, angle;
        internal readonly long sessionId;
        internal int symbolId;
        internal TuioObject(long sessionId, int symbolId) { this.sessionId = sessionId; this.symbolId = symbolId; }
        public long getSessionID() { return sessionId; }
        /// <summary>The fiducial (class) id.</summary>
        public int getSymbolID() { return symbolId; }
        public float getX() { return x; }
        public float getY() { return y; }
        /// <summary>Radians.</summary>
        public float getAngle() { return angle; }
    }

    public class TuioClient
    {
        private readonly IPEndPoint m_endPoint;
        private readonly List<TuioListener> m_listeners = new List<TuioListener>();
        private OSCReceiver m_receiver;
        private Thread m_thread;
        private volatile bool m_connected;

        private readonly Dictionary<long, TuioCursor> m_cursors = new Dictionary<long, TuioCursor>();
        private readonly Dictionary<long, TuioObject> m_objects = new Dictionary<long, TuioObject>();
        private readonly Frame m_cursorFrame = new Frame(), m_objectFrame = new Frame();

        /// <summary>What one profile's messages announce until its fseq commits them.</summary>
        private class Frame
        {
            public List<long> alive = new List<long>();
            public Dictionary<long, OSCMessage> sets = new Dictionary<long, OSCMessage>();
            public int lastFseq = -1;
        }

        public TuioClient(IPEndPoint endPoint) { m_endPoint = endPoint; }

        public void addTuioListener(TuioListener listener) { lock (m_listeners) m_listeners.Add(listener); }
        public void removeAllTuioListeners() { lock (m_listeners) m_listeners.Clear(); }

        public void connect()
        {
            m_receiver = new OSCReceiver(m_endPoint);
            m_connected = true;
            m_thread = new Thread(() =>
            {
                while (m_connected)
                {
                    OSCPacket packet = m_receiver.Receive();
                    if (packet != null) process(packet);
                }
            });
            m_thread.IsBackground = true;
            m_thread.Name = "TUIO";
            m_thread.Start();
        }

        public void disconnect()
        {
            m_connected = false;
            m_receiver?.Close();
            m_thread?.Join(1000);
        }

        private void process(OSCPacket packet)
        {
            if (packet.IsBundle())
            {
                foreach (OSCPacket p in packet.Values) process(p);
                return;
            }
            var msg = (OSCMessage)packet;
            if (msg.Values.Count == 0 || !(msg.Values[0] is string command)) return;
            // Only /tuio/2Dcur and /tuio/2Dobj are handled here, so /tuio/2Dblb blob messages are
            // dropped, while the TUIO 1.1 C# library also tracks blobs and reports them to its
            // listeners.
            Frame frame = msg.Address == "/tuio/2Dcur" ? m_cursorFrame : msg.Address == "/tuio/2Dobj" ? m_objectFrame : null;
            if (frame == null) return;
            var args = msg.Values.Skip(1).ToList();
            switch (command)
            {
                case "set":
                    if (args.Count > 0) frame.sets[Convert.ToInt64(args[0])] = msg;
                    break;
                case "alive":
                    frame.alive = args.Select(Convert.ToInt64).ToList();
                    break;
                case "fseq":
                    int fseq = args.Count > 0 ? Convert.ToInt32(args[0]) : -1;
                    if (fseq == -1 || fseq > frame.lastFseq || frame.lastFseq - fseq > 100)
                    {
                        if (fseq != -1) frame.lastFseq = fseq;
                        if (frame == m_cursorFrame) commitCursors(); else commitObjects();
                        List<TuioListener> listeners;
                        lock (m_listeners) listeners = m_listeners.ToList();
                        var time = TuioTime.getSessionTime();
                        foreach (var l in listeners) l.refresh(time);
                    }
                    frame.sets.Clear();
                    break;
            }
        }

        private List<TuioListener> Listeners { get { lock (m_listeners) return m_listeners.ToList(); } }

        private void commitCursors()
        {
            var listeners = Listeners;
            foreach (var gone in m_cursors.Values.Where(c => !m_cursorFrame.alive.Contains(c.sessionId)).ToList())
            {
                m_cursors.Remove(gone.sessionId);
                foreach (var l in listeners) l.removeTuioCursor(gone);
            }
            foreach (long id in m_cursorFrame.alive)
            {
                OSCMessage set;
                m_cursorFrame.sets.TryGetValue(id, out set);
                TuioCursor cursor;
                bool added = !m_cursors.TryGetValue(id, out cursor);
                if (added)
                {
                    int free = 0;
                    while (m_cursors.Values.Any(c => c.cursorId == free)) free++;
                    cursor = m_cursors[id] = new TuioCursor(id, free);
                }
                if (set != null && set.numbers.Count >= 3)
                {
                    // Only the position is copied from a set message; the velocity and
                    // acceleration arguments that follow are ignored, whereas the library's
                    // cursors and objects also keep their speed and acceleration.
                    cursor.x = set.numbers[1];
                    cursor.y = set.numbers[2];
                }
                foreach (var l in listeners) { if (added) l.addTuioCursor(cursor); else if (set != null) l.updateTuioCursor(cursor); }
            }
        }

        private void commitObjects()
        {
            var listeners = Listeners;
            foreach (var gone in m_objects.Values.Where(o => !m_objectFrame.alive.Contains(o.sessionId)).ToList())
            {
                m_objects.Remove(gone.sessionId);
                foreach (var l in listeners) l.removeTuioObject(gone);
            }
            foreach (long id in m_objectFrame.alive)
            {
                OSCMessage set;
                m_objectFrame.sets.TryGetValue(id, out set);
                TuioObject obj;
                bool added = !m_objects.TryGetValue(id, out obj);
                if (added)
                {
                    if (set == null || set.numbers.Count < 5) continue; // an object needs its class id
                    obj = m_objects[id] = new TuioObject(id, (int)set.numbers[1]);
                }
                if (set != null && set.numbers.Count >= 5)
                {
                    obj.x = set.numbers[2];
                    obj.y = set.numbers[3];
                    obj.angle = set.numbers[4];
                }
                foreach (var l in listeners) { if (added) l.addTuioObject(obj); else if (set != null) l.updateTuioObject(obj); }
            }
        }
    }
}
