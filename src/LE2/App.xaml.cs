using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace LE2
{
    public class App : Application
    {
        private Exception m_lastHandledException;

        public App()
        {
            Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            if (m_lastHandledException == ex)
            {
                return;
            }
            m_lastHandledException = ex;
            MessageBox.Show(View.FatalErrorWindow.formatException(ex), "Oops! The application is badly hurt. Really sorry.", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            m_lastHandledException = e.Exception;
            if (e.Exception.Source == "PresentationFramework")
            {
                Console.WriteLine(View.FatalErrorWindow.formatException(e.Exception));
                e.Handled = true;
                return;
            }
            try
            {
                View.FatalErrorWindow fatalErrorWindow = new View.FatalErrorWindow("", e.Exception);
                if (fatalErrorWindow.show() == System.Windows.Forms.DialogResult.Abort)
                {
                    e.Handled = false;
                    Current.Shutdown();
                    return;
                }
                e.Handled = true;
            }
            catch
            {
                MessageBox.Show(View.FatalErrorWindow.formatException(e.Exception), "Oops! The application is badly hurt. Really sorry.", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            StartupUri = new Uri("MainForm.xaml", UriKind.Relative);
            Uri resourceLocator = new Uri("/Jalromex;component/app.xaml", UriKind.Relative);
            LoadComponent(this, resourceLocator);
        }

        [STAThread]
        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            SplashScreen splashScreen = new SplashScreen("images/splashscreen.png");
            splashScreen.Show(true);
            App app = new App();
            app.InitializeComponent();
            app.Run();
        }

        private bool _contentLoaded;
    }
}
