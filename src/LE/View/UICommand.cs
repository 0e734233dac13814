/*
 * Base for WPF commands: CanExecuteChanged forwards to CommandManager.RequerySuggested, commands
 * are executable by default, and there is no key gesture unless a subclass overrides it.
 */
using System.Windows.Input;

namespace LE.View
{
    public abstract class UICommand : ICommand
    {
		public event System.EventHandler CanExecuteChanged
		{
			add { CommandManager.RequerySuggested += value; }
			remove { CommandManager.RequerySuggested -= value; }
		}

		public abstract void Execute( object parameter );
		
		public virtual bool CanExecute( object parameter )
		{ 
			return true;
		}

		public virtual KeyGesture KeyGesture
		{
			get { return null; }
		}

        public string OwnerID { get; set; }

    }
}
