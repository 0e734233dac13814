/*
 * Keeps a tree of status nodes in which every node holds the current errors and warnings raised by
 * itself and by all of its descendants, keyed by the Guid of the node that raised each one.
 * Setting Error or Warning, or calling a clear method, goes through onChildEvent or
 * onChildEventCleared. These move the work onto the WPF application dispatcher thread, update this
 * node's dictionaries, raise OnEvent or OnEventCleared, and pass the same Guid up to Parent. When
 * the call comes from another thread, the hop uses BeginInvoke, so the update runs later and
 * HasErrors may not reflect it yet. ToString renders the stored events as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace LE.Model
{
    public class SubsystemStatus
    {
        #region Properties

        /// <summary>
        /// Each node gets its own Guid here, and that id is the key under which its own Error and
        /// Warning are stored in this node and in every ancestor.
        /// </summary>
        public SubsystemStatus() {
            this.m_id = Guid.NewGuid();
        }

        public SubsystemStatus Parent
        {
            get { return m_parent; }
            // Null is rejected, so a node cannot be detached once it is attached. On each
            // assignment the new parent is sent every error and warning this node already holds.
            // This lets ancestors catch up on events raised before the link existed.
            set {
                if(value==null) {
                    throw new Exception("Cannot set a null parent to a Subsystemstatus");
                }
                this.m_parent = value;
                if(m_parent!=null) {
                    fireExistingEventsForParent();
                }
            }
        }

        private void fireExistingEventsForParent() {
            // When called off the UI thread, this method re-posts itself to the dispatcher, so the
            // dictionaries are read on the same thread that onEvent writes them.
            if (!Application.Current.Dispatcher.CheckAccess()) {
                Application.Current.Dispatcher.BeginInvoke(new Action(delegate () {
                    fireExistingEventsForParent();
                }));
                return;
            }

            //new parent has to be notified about the existing events
            foreach (KeyValuePair<Guid, SubsystemStatus.Event> s in m_errors) {
                (Parent ?? null)?.onChildEvent(s.Key, s.Value);
            }

            // Warnings go after errors, each still under its original child key, so the parent
            // stores them exactly as this node does.
            foreach (KeyValuePair<Guid, SubsystemStatus.Event> w in m_warnings) {
                (Parent ?? null)?.onChildEvent(w.Key, w.Value);
            }
        }

        public bool HasErrors
        {
            get
            {
                // This counts entries from descendants too, so it is true when any node in this
                // subtree has an error. m_hasError, by contrast, tracks only this node's own
                // error.
                return m_errors.Count > 0;
            }
        }
        public Event Error
        {
            // Only this node's own error is returned, looked up by m_id. Descendants' errors are
            // not included, and the result is null when there is none.
            get { Event e = null; m_errors.TryGetValue(m_id, out e); return e; }
            set
            {
                // The given event's Level is overwritten so that getListForLevel files it under
                // errors. m_hasError is set at once, so clearError works even before the
                // dispatcher has processed the event.
                value.Level = EventLevel.error;
                m_hasError = true;
                onChildEvent(m_id, value);
            }
        }

        public bool HasWarnings
        {
            get { return m_warnings.Count > 0; }

        }

        /// <summary>
        /// Only warnings are scanned, including those of descendants; errors of the same class are
        /// not considered.
        /// </summary>
        public bool HasWarningsOfClass(EventClass c) {
            foreach (Event e in m_warnings.Values) {
                if (e.Class == c) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A new list is built on each call, in the enumeration order of the warnings dictionary.
        /// </summary>
        public List<Event> getWarningsOfClass(EventClass c) {
            List<Event> list = new List<Event>();

            foreach(Event e in m_warnings.Values) {
                if(e.Class == c) {
                    list.Add(e);
                }
            }

            return list;
        }

        public void setErrorAndThrow(Event e) {
            this.Error = e;
            // The error stays recorded after the throw. The thrown exception carries the event's
            // Title as its message and the event's Exception as its inner exception.
            throw new Exception(e.Title, e.Exception);
        }

        public SubsystemStatus.Event Warning
        {
            // Like Error, this returns only this node's own warning, or null.
            get { SubsystemStatus.Event e = null; m_warnings.TryGetValue(m_id, out e); return e; }
            set
            {
                // The level is forced to warning regardless of what the caller set, so the event
                // is stored in m_warnings.
                value.Level = EventLevel.warning;
                m_hasWarning = true;
                onChildEvent(m_id, value);
            }
        }

        #endregion

        #region Interface

        public void clear()
        {
            clearError();
            clearWarning();
        }

        public void clearError()
        {
            // m_hasError reflects only this node's own error. If it is not set, nothing is sent.
            // Otherwise a removal for m_id at error level is posted, and it reaches every
            // ancestor.
            if (!m_hasError)
            {
                return;
            }
            onChildEventCleared(m_id, EventLevel.error);
        }

        public void clearWarning()
        {
            if (!m_hasWarning)
            {
                return;
            }
            onChildEventCleared(m_id, EventLevel.warning);
        }

        public override string ToString()
        {
            // The default separator is two carriage returns.
            return ToString("\r\r");
        }
        public string ToString(string separator)
        {
            string str = "";
            if (HasErrors)
            {
                // Error texts are sorted alphabetically and joined with the separator. Aggregate
                // throws on an empty sequence, which is why the HasErrors guard comes first. The
                // warning block is appended directly after the error block with no separator
                // between them. For example, errors "A." and "B." with warning "C." give
                // "A.\r\rB.C.".
                str += this.m_errors.Values.Select(e => e.ToString()).OrderBy(s => s).Aggregate((s1, s2) => { return s1 + separator + s2; });
            }
            if (HasWarnings)
            {
                str += this.m_warnings.Values.Select(w => w.ToString()).OrderBy(s => s).Aggregate((s1, s2) => { return s1 + separator + s2; });
            }
            if (str == "")
            {
                // "ok" is returned only when neither dictionary holds anything.
                return "ok";
            }
            return str;
        }

        public enum EventClass
        {
            console,
            scene,
            dmxout,
            formula,
            wii,
            midi,
            board,
            webJams,
            artnet,
            kinet,
            acn,
            tuoi,
            oscOut,
            oscIn,
            licence,
            video,
            media,
            clock,
            speech,
            soundRecorder,
            musicPlayer,
            os2l,
            // names the tree uses; formula errors of grids, groups and emitters are one class, which StatusControl reads
            GridFormula = formula, UserErrors = formula, runtime_error = formula, warning = formula,
            /// <summary>
            /// Without an explicit start, these members would continue numbering from formula + 1
            /// and share values with wii onward. Starting at os2l + 1 keeps them distinct from
            /// console through os2l.
            /// </summary>
            Error = os2l + 1, ALERT, CFGERROR, Failed, CONFIG, OSC, Internal, Device, MUSIC, MediaError, Highest, ERROR_CLASS_OSC,
            ERROR_CLASS_SOUND, OS2L_ERROR, AUDIO_INPUT, ExceptionError, mediaLoadError, UnpluggedAudioInput, RANGE_CHECK,
            PARSING_ERROR, LIGHTTURTLE_LISTENER_ERROR
        }
        public enum EventLevel
        {
            info, warning, error, internalError,
            // only error and warning events are stored
            RECOVERABLE = error, WARNING = warning
        }

        /// <summary>
        /// Event is a plain holder of class, title, description, exception and level. Level
        /// defaults to error until the Error or Warning setter overwrites it.
        /// </summary>
        public class Event
        {
            public Event()
            {
            }

            //construct an event from an exception:
            public Event(EventClass c, string title, Exception e)
            {
                this.m_class = c;
                this.m_title = title;
                this.m_exception = e;
            }

            public Event(EventClass c, string title, string description)
            {
                this.m_class = c;
                this.m_title = title;
                this.m_description = description;
            }

            public string Title
            {
                get { return this.m_title; }
                set
                {
                    this.m_title = value;
                }
            }
            public string Description
            {
                get { return this.m_description; }
                set
                {
                    this.m_description = value;
                }
            }
            public Exception Exception
            {
                get { return this.m_exception; }
                set
                {
                    this.m_exception = value;
                }
            }
            public EventLevel Level
            {
                get { return this.m_level; }
                set
                {
                    this.m_level = value;
                }
            }

            public EventClass Class
            {
                get { return this.m_class; }
                set
                {
                    this.m_class = value;
                }
            }

            public override string ToString()
            {
                // Example for a formula event: Title "Value out of range %% x*2" with Description
                // "Check input" becomes "Value out of range." and then "Value out of range. Check
                // input". The final check then adds the closing dot.
                string str = this.Title;
                if (this.Class == EventClass.formula)
                {
                    //strip the formula definition
                    int i = str.IndexOf("%%");
                    if (i != -1)
                    {
                        str = str.Substring(0, i).Trim();
                    }
                }
                //ensure that a dot is at the end
                if (!str.EndsWith("."))
                {
                    str += ".";
                }
                if (this.Description != null && this.Description.Length > 0)
                {
                    str += " " + this.Description;
                }

                if (this.Exception != null)
                {
                    // The whole exception chain is appended, with messages from the outermost to
                    // the innermost exception separated by "\r".
                    str += "\r" + this.formatException(this.Exception);
                }


                //ensure that a dot is at the end
                if (!str.EndsWith("."))
                {
                    str += ".";
                }

                return str;
            }

            public string formatException(Exception e)
            {
                return SubsystemStatus.formatException(e, "\r");
            }

            private EventClass m_class;
            private string m_title;
            private string m_description;
            private Exception m_exception;
            private EventLevel m_level = EventLevel.error;
        };

        /// <summary>
        /// Both handlers receive only the Event, not the Guid of the node that raised it.
        /// Subscribers therefore cannot tell which descendant an event came from.
        /// </summary>
        public delegate void OnEventHandler(Event e);
        public event OnEventHandler OnEvent;

        public delegate void OnEventClearedHandler(Event e);
        public event OnEventClearedHandler OnEventCleared;

        #endregion

        #region Event propagation

        public void onChildEventCleared(Guid childId, EventLevel level) {
            {
                // Off the UI thread the call is re-queued asynchronously on the dispatcher and
                // returns immediately; on the UI thread it runs at once.
                if (!Application.Current.Dispatcher.CheckAccess()) {
                    Application.Current.Dispatcher.BeginInvoke(new Action(delegate () {
                        onChildEventCleared(childId, level);
                    }));
                } else {
                    onEventCleared(childId, level);
                }
            }
        }
        public void onChildEvent(Guid childId, Event e)
        {
            if (e == null)
            {
                // The null check runs before the dispatcher hop, so the exception is thrown on the
                // caller's thread rather than later on the UI thread.
                throw new Exception("The event must not be null");
            }

            {
                if (!Application.Current.Dispatcher.CheckAccess()) {
                    Application.Current.Dispatcher.BeginInvoke(new Action(delegate () {
                        onChildEvent(childId, e);
                    }));
                } else {
                    onEvent(childId, e);
                }
            }
        }

        #endregion

        #region internal functions

        private void onEvent(Guid childId, Event e)
        {
            // info and internalError events get no dictionary, so they are not stored. They are
            // still raised through OnEvent and passed to the parent.
            Dictionary<Guid, Event> list = getListForLevel(e.Level);
            if (list != null)
            {
                // The indexer replaces any earlier entry, so each node holds at most one error and
                // one warning per originating id.
                list[childId] = e;
            }

            // The own-state flags change only for events this node raised itself, not for those
            // forwarded from children.
            if (childId == this.m_id)
            {
                if (e.Level == EventLevel.error)
                {
                    m_hasError = true;
                }
                else if (e.Level == EventLevel.warning)
                {
                    m_hasWarning = true;
                }
            }

            if (OnEvent != null)
            {
                // OnEvent fires for descendants' events as well as this node's own.
                OnEvent(e);
            }
            if (Parent != null)
            {
                // The original childId is passed up, so every ancestor keys the event by the node
                // that raised it, all the way to the root.
                Parent.onChildEvent(childId, e);
            }
        }

        private void onEventCleared(Guid childId, EventLevel level)
        {
            Dictionary<Guid, Event> list = getListForLevel(level);
            if (list != null)
            {
                if (list.ContainsKey(childId))
                {
                    Event e = list[childId];

                    list.Remove(childId);
                    // The flag reset uses the stored event's Level, which matches the dictionary
                    // the event was found in.
                    if (childId == this.m_id)
                    {
                        if (e.Level == EventLevel.error)
                        {
                            m_hasError = false;
                        }
                        else if (e.Level == EventLevel.warning)
                        {
                            m_hasWarning = false;
                        }
                    }

                    if (OnEventCleared != null)
                    {
                        OnEventCleared(e);
                    }
                }
            }
            // The removal is forwarded upward even when nothing was stored here, so ancestors drop
            // the entry regardless of this node's state.
            if (Parent != null)
            {
                Parent.onChildEventCleared(childId, level);
            }
        }

        /// <summary>
        /// Only error and warning levels map to a dictionary; every other level returns null.
        /// </summary>
        private Dictionary<Guid, Event> getListForLevel(EventLevel level)
        {
            Dictionary<Guid, Event> list = null;
            if (level == EventLevel.error)
            {
                list = m_errors;
            }
            else if (level == EventLevel.warning)
            {
                list = m_warnings;
            }

            return list;
        }

        /// <summary>
        /// Example: an outer exception "Load failed" with inner "File not found" and separator "\r"
        /// gives "Load failed\rFile not found". A null exception gives "".
        /// </summary>
        public static string formatException(Exception e, string exceptionSeparator)
        {
            string str = "";
            while (e != null)
            {
                str += e.Message;
                e = e.InnerException;
                if (e != null)
                {
                    str += exceptionSeparator;
                }
            }
            return str;
        }

        /// <summary>
        /// These two flags cover only this node's own Error and Warning. m_errors and m_warnings
        /// hold entries for the whole subtree.
        /// </summary>
        private bool m_hasError = false;
        private bool m_hasWarning = false;
        private Dictionary<Guid, Event> m_errors = new Dictionary<Guid, Event>();
        private Dictionary<Guid, Event> m_warnings = new Dictionary<Guid, Event>();
        private Guid m_id;
        private SubsystemStatus m_parent = null;

        #endregion
    }
}
