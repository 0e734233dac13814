namespace LE2.View.Config.OSC
{
    using LE.View;
    using LE2.Model.OSC;

    using System.Windows.Controls;

    /// <summary>
    /// Logica di interazione per OSCMappingControl.xaml
    /// </summary>
    public partial class OSCMappingControl : UserControl
    {
        private OSCInputManager m_manager;

        /// <summary>
        /// Costruttore
        /// </summary>
        public OSCMappingControl()
        {
            // Builds mappedControl and ignoredControl from the XAML, so init and release depend on
            // this having run first.
            InitializeComponent();
        }

        /// <summary>
        /// Assegna il gestore
        /// </summary>
        /// <param name="manager"></param>
        /// <param name="mainView"></param>
        public void init(OSCInputManager manager, IMainView mainView)
        {
            this.m_manager = manager;
            // Both child controls share the same manager; only the mapped control also receives
            // the main view.
            this.mappedControl.init(manager, mainView);
            this.ignoredControl.init(manager);
        }

        /// <summary>
        /// Rilascia i contolli
        /// </summary>
        public void release()
        {
            this.mappedControl.release();
            this.ignoredControl.release();
        }
    }
}
