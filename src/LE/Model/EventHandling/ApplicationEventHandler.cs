/*
 * Contract for reporting info, warning and error messages by title with text or exception details,
 * plus an Event that hands subscribers an ApplicationEventDesc.
 */
using System;

namespace LE.Model.EventHandling
{
    public interface ApplicationEventHandler
    {
        void onInfo(String title, String details);

        void onWarning(String title, Exception details);
        void onWarning(String title, String details);

        void onError(String title, String details);
        void onError(String title, Exception details);

        event ApplicationEventListener Event;
    }
    public delegate void ApplicationEventListener(ApplicationEventDesc desc);
}
