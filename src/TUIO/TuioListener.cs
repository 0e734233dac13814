namespace TUIO
{
    /// <summary> 
    /// The TuioListener class is the basic TUIO callback
    /// back-end interface for TUIO applications.
    /// </summary>
    public interface TuioListener
    {
        /// <summary>
        /// Objects and cursors each get add, update and remove callbacks; refresh receives the
        /// frame time.
        /// </summary>
        void addTuioObject(TuioObject tobj);
        void updateTuioObject(TuioObject tobj);
        void removeTuioObject(TuioObject tobj);

        void addTuioCursor(TuioCursor tcur);
        void updateTuioCursor(TuioCursor tcur);
        void removeTuioCursor(TuioCursor tcur);

        void refresh(TuioTime ftime);
    }
}
