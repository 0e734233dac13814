/*
 * Generic undoable command that sets one value on a list of emitters. Subclasses supply
 * internalExecute, which applies the value to one emitter and returns the value it replaced, and
 * internalUndo, which puts an old value back. execute records the old values in list order, so
 * undo can pair each one with its emitter by index.
 */
using System;
using System.Collections.Generic;
using LE.Model;
using LE.View;
using LE.Controller.SwitchController;
using LE.Controller.Commands;
using LE2.Model.Grid;

namespace LE2.Controller.Command
{
    public abstract class ChangeEmittersCommand<T> : Command
    {
        private List<Emitter> m_emitters;
        private T m_value;
        private List<T> m_initialValues;

        protected abstract T internalExecute(Emitter emitter, T newValue);
        protected abstract void internalUndo(Emitter emitter, T oldValue);

        public ChangeEmittersCommand(List<Emitter> emitters, T newValue)
        {
            m_value = newValue;
            // Copied from the caller's list, so later changes to that list do not affect undo or
            // redo.
            m_emitters = new List<Emitter>(emitters);
        }

        public bool execute()
        {           
            bool changed = false;
            // Rebuilt on each execute, and undo only walks as far as this list reaches.
            m_initialValues = new List<T>(m_emitters.Count);
            try
            {
                foreach (var emitter in m_emitters)
                {
                    var oldValue = internalExecute(emitter, m_value);
                    m_initialValues.Add(oldValue);
                    // changed becomes true if any emitter held a different value; if all already
                    // matched, execute returns false.
                    if (!oldValue.Equals(m_value))
                        changed = true;
                }
            }
            catch (Exception)
            {
                // On a partial failure, emitters that were already changed are restored before the
                // exception goes on. The failing emitter's old value was never recorded, so that
                // emitter is not restored.
                undo();
                throw;
            }

            return changed;
        }

        /// <summary>
        /// By default, redo simply reapplies the value through internalExecute and ignores the
        /// returned old value.
        /// </summary>
        protected virtual void internalRedo(Emitter emitter, T newValue)
        {
            internalExecute(emitter, newValue);
        }

        public void undo()
        {
            for (int idx = 0; idx < m_initialValues.Count; idx++)
            {
                internalUndo(m_emitters[idx], m_initialValues[idx]);
            }
        }

        public void redo()
        {
            foreach (var emitter in m_emitters)
            {
                internalRedo(emitter, m_value);
            }
        }

        public string Name { get { return "Change source"; } }
    }
}
