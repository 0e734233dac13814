/*
 * Contract for a sink that records one application event description per call.
 */
namespace LE.Model.EventHandling
{
    public interface ApplicationEventLog
    {
        void log(ApplicationEventDesc desc);
    }
}
