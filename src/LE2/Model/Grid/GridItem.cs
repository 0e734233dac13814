using LE.Model;

namespace LE2.Model.Grid {
    /// <summary>
    /// Every objects that have the ability to be displayed in the grid implement this
    /// </summary>
    public abstract class GridItem {
        /// <summary>
        /// Never null: it is created here, and afterwards only its fields are overwritten.
        /// </summary>
        private LE.Model.IntPoint m_initialDragPosition = new LE.Model.IntPoint();

        /// <summary>
        /// Current grid position of this element
        /// </summary>
        public abstract LE.Model.IntPoint Position {
            get;
            set;
        }

        public IntPoint InitialDragPosition {
            get {
                return m_initialDragPosition;
            }
            // Copies X and Y into the held point, so later changes to the assigned point do not
            // move the stored drag origin.
            set {
                m_initialDragPosition.X = value.X;
                m_initialDragPosition.Y = value.Y;
            }
        }

        /// <summary>
        /// Used by the UI to know if the X position can be changed manually
        /// </summary>
        public abstract bool CanManuallyChangePositionX {
            get;
        }

        /// <summary>
        /// Used by the UI to know if the Y position can be changed manually
        /// </summary>
        public abstract bool CanManuallyChangePositionY {
            get;
        }

        public abstract bool IsSelected {
            get;
            set;
        }
    }
}
