/*
 * Packs each info, warning or error report, with a string or exception as details, into an
 * ApplicationEventDesc carrying the matching level, then raises Event with it. When nothing is
 * subscribed to Event the report is dropped.
 */
using LE.Model.EventHandling;
using System;
namespace LE.Model
{
    class ConsoleEventHandler : ApplicationEventHandler
    {
        public event ApplicationEventListener Event;

        public void onInfo(string title, string details)
        {
            onEvent(new ApplicationEventDesc(ApplicationEventDesc.EventLevel.Info, title, details));
        }

        public void onWarning(string title, Exception details)
        {
            onEvent(new ApplicationEventDesc(ApplicationEventDesc.EventLevel.Warning, title, details));
        }

        public void onWarning(string title, string details)
        {
            onEvent(new ApplicationEventDesc(ApplicationEventDesc.EventLevel.Warning, title, details));
        }

        public void onError(string title, string details)
        {
            onEvent(new ApplicationEventDesc(ApplicationEventDesc.EventLevel.Error, title, details));
        }

        public void onError(string title, Exception details)
        {
            onEvent(new ApplicationEventDesc(ApplicationEventDesc.EventLevel.Error, title, details));
        }

        /// <summary>
        /// The null check is needed because invoking an event with no subscribers would throw.
        /// </summary>
        private void onEvent(ApplicationEventDesc desc)
        {
            if (this.Event != null)
            {
                Event(desc);
            }
        }
    }
}
