/*
 * Runs one background worker thread that evaluates the grids in its Grids list each time evaluate
 * is called, and sets DoneWaitHandle when that pass ends. The owner fills Grids, calls evaluate
 * and waits on the handle. Grids must not change until the handle is set, because the worker
 * iterates it without locking. stop signals the end and waits at most 400 ms for the thread.
 */
using LE.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace LE2.Model.Grid
{
    public class GridsEvaluator
    {
        /// <summary>
        /// Holds the error from the last failed pass; a pass that succeeds clears it.
        /// </summary>
        private SubsystemStatus m_status = new SubsystemStatus();
        public SubsystemStatus Status
        {
            get { return m_status; }
        }

        private Thread m_thread;
        //----------------------------------------------------------------------
        public WaitHandle DoneWaitHandle { get => m_doneEvent; }
        //----------------------------------------------------------------------
        public void start()
        {
            m_thread = new Thread(this.doWork);
            // A background thread does not keep the process alive if stop's bounded join gives up.
            m_thread.IsBackground = true;
            m_thread.Priority = ThreadPriority.Highest;
            m_thread.Name = "GridEvaluator";
            m_thread.Start();
        }
        //----------------------------------------------------------------------
        public void stop()
        {
            m_end = true;
            m_endEvent.Set();
            // that's enough
            m_thread.Join(400);
        }
        //----------------------------------------------------------------------
        public List<GridSimulation> Grids { get => m_grids; }
        private List<GridSimulation> m_grids = new List<GridSimulation>();
        private AutoResetEvent m_workToDoEvent = new AutoResetEvent(false);
        private ManualResetEvent m_endEvent = new ManualResetEvent(false);
        private ManualResetEvent m_doneEvent = new ManualResetEvent(false);
        private volatile bool m_end;

        //----------------------------------------------------------------------
        public void evaluate()
        {
            // With no grids, done is set without waking the worker, so an owner waiting on all
            // handles is not blocked.
            if (Grids.Count == 0)
            {
                m_doneEvent.Set();
                return;
            }
            // Reset before waking the worker so the owner cannot see the previous pass's done
            // signal.
            m_doneEvent.Reset();
            m_workToDoEvent.Set();
        }

        //----------------------------------------------------------------------
        private void doWork()
        {
            WaitHandle[] waitHandles = new WaitHandle[]
            {
                m_workToDoEvent,
                m_endEvent
            };
            while (!m_end)
            {
                // Index 0 is the work signal and index 1 is the end signal; after an end signal
                // the loop exits through m_end.
                int handledEventIndex = WaitHandle.WaitAny(waitHandles);
                if (handledEventIndex == 0)
                {
                    // new work to do
                    try
                    {
                        foreach (GridSimulation grid in Grids)
                        {
                            grid.Group.evaluateGrid(grid);
                        }
                        Status.clearError();
                    }
                    catch (Exception e)
                    {
                        // Done is still set after an error, so the waiting owner is released
                        // either way.
                        Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.ALERT, "Error evaluating grids", e);
                    }
                    m_doneEvent.Set();
                }
            }
        }

    }
}
