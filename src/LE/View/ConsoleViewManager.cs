/*
 * Ties the main window to the console model: it builds the console and licence manager at start,
 * keeps a recent-projects list, application settings and a startup registry entry, and runs new,
 * open, save, import and update flows through modal dialogs. A save writes the project XML to a
 * temporary file, which may become a timestamped backup, and then copies it over the project. A
 * load parses the file on a background thread behind a progress dialog and hands view state back
 * to the UI thread. Two timers share the instance: a 40 ms refresh timer that pauses while the
 * window is minimized, and a licence cooldown timer that pauses the console to show a cooldown
 * window. start must run before onMainWindowLoaded or any project call, because both use the
 * console and settings that init sets up.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using LE.Model;
using LE.Model.Fixtures;
using LE2.Controller.Command;
using LE2.Model;
using LE2.Model.Grid;
using LE2.Model.Licence;
using LE2.Properties;
using LE2.View;
using LE2.View.Console;
using LE2.View.Grid;
using LE2.View.Licence;
using Microsoft.Win32;
using Console = LE.Model.Console;

namespace LE.View
{
	public class ConsoleViewManager
	{
		/// <summary>
		/// Thrown only by saveApplicationSettings when the clock is earlier than the last saved
		/// date, so saveAs and resetView can report it as a licence problem apart from other
		/// failures.
		/// </summary>
		[Serializable()]
		private class LicenceSystemException : Exception
		{
			public LicenceSystemException( string msg ) : base( msg ) { }
		}


		/// <summary>
		/// When true, each save also keeps a copy of the new file as a timestamped .ljpbackup, at
		/// most one per five-minute window.
		/// </summary>
		public bool SaveBackups { get; set; } = true;

		/// <summary>Raised when init makes the Console, before it loads the settings and starts: the main view hears its events from there.</summary>
		public event Action<Console> ConsoleCreated;

		/// <summary>
		/// Only wires the timers and the window-state handler here; the console itself is created
		/// later by start. setProjectPath("") is safe with no console yet because the empty path
		/// skips the branch that uses it, and it sets the title to "New Project".
		/// </summary>
		public ConsoleViewManager( IMainView mainView, OverallControl overallControl )
		{
            m_mainView = mainView;
			m_overallControl = overallControl;

			m_updateTimer = new DispatcherTimer( DispatcherPriority.Render );
			// 40 ms gives about 25 status refreshes per second, at Render priority so they keep
			// pace with drawing.
			m_updateTimer.Interval = new TimeSpan( 0, 0, 0, 0, 40 );
			m_updateTimer.Tick += new EventHandler( m_updateTimer_Tick );

			m_coolDownTimer.Interval = COOLDOWN_TIMER_INTERVAL_MS;
			m_coolDownTimer.Tick += new EventHandler( m_coolDownTimer_Tick );

			m_mainView.MainWindow.StateChanged += new EventHandler( MainWindow_StateChanged );

			setProjectPath( "" );
		}

		public ConsoleViewModel ConsoleViewModel
		{
			get { return m_overallControl.ConsoleViewModel; }
		}

		public void onMainWindowLoaded()
		{
			// m_checkForUpdate comes from the saved settings, so this only honours it when start
			// has already loaded them.
			if ( m_checkForUpdate )
			{
				checkForUpdate( true );
			}

			m_overallControl.afterLoaded();

			try
			{
				// A demo licence shows the cooldown window once at launch; a failure there is
				// reported as a warning and does not stop the app.
				initLicence();
			}
			catch ( Exception exc )
			{
				Console.EventHandler.onWarning( "Error initializing licence.", exc );
			}
		}

		// ------ Public interface --------------------------
		public bool RunAtStartup
		{
			get { return m_runAtStartup; }
			// Turning the option on or off rewrites the registry Run entry with the current mode.
			// If the registry write throws, m_runAtStartup keeps its old value because the
			// assignment comes after the write.
			set
			{
				if ( m_runAtStartup == value )
					return;

				if ( !value )
				{
					m_runAtStartup = false;
				}

				updateRunAtStartupRegistry( value, m_runAtStartupMode );

				m_runAtStartup = value;
			}
		}

		public ERunAtStartupMode RunAtStartupMode
		{
			get { return m_runAtStartupMode; }
			// The mode is always stored, but the registry is rewritten only while run-at-startup
			// is on; enabling it later writes whatever mode is current then.
			set
			{
				if ( m_runAtStartupMode == value )
					return;

				m_runAtStartupMode = value;

				// update registery
				if ( m_runAtStartup )
				{
					updateRunAtStartupRegistry( m_runAtStartup, value );
				}
			}
		}

		/// <summary>
		/// Writes a per-user Run entry whose value is the quoted executable path plus
		/// -loadLastProject, and adds -minimized or -locked for those modes. For example, locked
		/// mode gives "\"&lt;exe&gt;\" -loadLastProject -locked". Disabling deletes the value and
		/// does not throw if it is absent.
		/// </summary>
		void updateRunAtStartupRegistry( bool runAtStartup, ERunAtStartupMode mode )
		{
			try
			{
				using ( RegistryKey subKey = Registry.CurrentUser.OpenSubKey( "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true ) )
				{
					string runKey = "Jalromex";

					if ( runAtStartup )
					{
						// build the command line
						// add the mode if that is not the default option
						string runValue = "\"" + Environment.ProcessPath + "\" -loadLastProject";

						if ( mode == ERunAtStartupMode.minimized )
						{
							runValue += " -minimized";
						}
						else if ( mode == ERunAtStartupMode.locked )
						{
							runValue += " -locked";
						}

						subKey.SetValue( runKey, runValue );
					}
					else
					{
						subKey.DeleteValue( runKey, false );
					}
				}
			}
			catch ( System.Security.SecurityException e )
			{
				// A registry permission failure is rewrapped with a message the caller can show to
				// the user.
				throw new Exception( "Please run Jalromex as an administrator", e );
			}
		}

		public string BackupsDir { get; set; }

		public bool AutoCheckForUpdate
		{
			get { return m_checkForUpdate; }
			set { m_checkForUpdate = value; }
		}

		public void checkForUpdate()
		{
			checkForUpdate( false );
		}

		// -----------------

		private void checkForUpdate( bool silent )
		{
			try
			{
				if ( silent )
				{
					m_updater.CheckForUpdateResult += new AppUpdater.CheckForUpdateResultHandler( m_updater_CheckForUpdateResult );
					m_updater.checkForUpdateAsync();
				}
				else
				{
					var win = new CheckForUpdateWindow( m_updater, MainView );
					if ( win.show() == System.Windows.Forms.DialogResult.OK )
					{
						installUpdate();
					}
				}
			}
			catch ( Exception exc )
			{
				if ( !silent )
					Console.EventHandler.onWarning( "Unable to check for update.", exc );
			}
		}

		private void m_updater_CheckForUpdateResult( bool isUpdateAvailable, Exception error )
		{
			// The handler unsubscribes itself first so repeated silent checks do not stack
			// handlers. It then moves to the UI thread, since the result may arrive on another
			// thread and the windows it opens need the dispatcher.
			m_updater.CheckForUpdateResult -= new AppUpdater.CheckForUpdateResultHandler( m_updater_CheckForUpdateResult );

			MainView.MainWindow.Dispatcher.BeginInvoke( new System.Windows.Forms.MethodInvoker( () =>
			{
				onCheckForUpdateResult( isUpdateAvailable, error );
			} ) );
		}

		private void onCheckForUpdateResult( bool isUpdateAvailable, Exception error )
		{
			if ( isUpdateAvailable )
			{
				var win = new CheckForUpdateWindow( m_updater, m_mainView );
				if ( win.showWhenUpdateIsAvailable() == System.Windows.Forms.DialogResult.OK )
				{
					// When installUpdate closes the app it returns true, and focusing the main
					// window must be skipped then because the window is already closed.
					if ( installUpdate() )
						return;
				}

				m_mainView.MainWindow.Focus();
			}
		}

		/// <summary>
		/// Gives the user a chance to save first, then downloads behind a modal progress form. It
		/// returns true only when the updater asks for the app to close, after the console has been
		/// stopped and the main window closed. A declined save or a download error returns false.
		/// </summary>
		private bool installUpdate()
		{
			if ( !askToSave() )
				return false;

			try
			{
				WorkProgress progress = new WorkProgress();
				var win = new WorkProgressForm( progress );
				m_updater.downloadUpdate( progress );
				win.ShowDialog();

				if ( m_updater.NeedToCloseApp )
				{
					stop();
					MainView.MainWindow.Close();
					return true;
				}
			}
			catch ( Exception exc )
			{
				Console.EventHandler.onWarning( "Error installing update.", exc );
			}

			return false;
		}

		private void initLicence()
		{
			// Demo licences get a non-repeating cooldown window on startup (the false argument);
			// the repeating one comes from m_coolDownTimer_Tick.
			if ( LicenceManager.Licence.Type == Licence.LicenceType.Demo )
			{
				var win = new CoolDownWindow( MainView, false );
				win.ShowDialog();
			}
		}

		public void newProject()
		{
			try
			{
				// resetView asks to save, clears undo history and view state, and saves settings;
				// any refusal or settings failure aborts before the console is touched.
				if ( !resetView() )
					return;

				m_console.newProject();
				setProjectPath( "" );

				Console.EventHandler.onInfo( "New Project Created.", "" );
			}
			catch ( Exception e )
			{
				Console.EventHandler.onError( "New Project Error", e );
			}
		}

		/// <summary>
		/// Returns true when it is fine to close. With no console (never started or already
		/// stopped) there is nothing to confirm. Unsaved writable changes go through the save
		/// prompt; otherwise a plain "leave or stay" confirmation is shown.
		/// </summary>
		public bool quit( bool askConfirmation )
		{
			if ( m_console == null )
				return true;

			if ( askConfirmation )
			{
				if ( CommandKeeper.IsModified && !IsProjectReadOnly )
				{
					if ( !askToSave() )
						return false;
				}
				else
				{
					var win = new DoYouWantToWindow( "You really want to go?", "Go", "Stay" );
					win.Owner = m_mainView.MainWindow;
					if ( win.show() != System.Windows.Forms.DialogResult.Yes )
						return false;
				}
			}

			stop();

			return true;
		}

		public LicenceManager LicenceManager
		{
			get { return m_licenceManager; }
		}

		/// <summary>
		/// Returns false only when the user cancels or picks Yes and the save fails. No, or having
		/// nothing writable to save, returns true and lets the caller go on without saving.
		/// </summary>
		public bool askToSave()
		{
			if ( CommandKeeper.IsModified && !IsProjectReadOnly )
			{
				var win = new DoYouWantToSaveProjectWindow();
				win.Owner = m_mainView.MainWindow;
				var result = win.show();
				if ( result == System.Windows.Forms.DialogResult.Yes )
				{
					if ( save() )
					{
						return true;
					}
					return false;
				}

				if ( result == System.Windows.Forms.DialogResult.Cancel )
				{
					return false;
				}
			}

			return true;
		}

		public string showOpenDialog( string title )
		{
			m_openFileDlg.AddExtension = true;
			m_openFileDlg.DefaultExt = ".ljp";
			m_openFileDlg.Filter = "Project (*.ljp)|*.ljp|Backup (*.ljpbackup)|*.ljpbackup";
			m_openFileDlg.Title = title;

            // A remembered directory that no longer exists is cleared so the dialog falls back to
            // its default location.
            if (!Directory.Exists(m_openFileDlg.InitialDirectory))
                m_openFileDlg.InitialDirectory = "";

			// Cancel returns an empty string, which callers treat as nothing chosen.
			if ( m_openFileDlg.ShowDialog() != System.Windows.Forms.DialogResult.OK )
			{
				MainView.MainWindow.Focus();
				return "";
			}

			// Update save dialog
			m_saveFileDlg.InitialDirectory = Path.GetDirectoryName( m_openFileDlg.FileName );
			return m_openFileDlg.FileName;
		}

		public bool showSaveDialog()
		{
			m_saveFileDlg.AddExtension = true;

			// A new project has no path, so the dialog suggests the name "project"; otherwise it
			// starts from the current full path.
			if ( m_projectPath == "" )
			{
				m_saveFileDlg.FileName = "project";
			}
			else
			{
				m_saveFileDlg.FileName = m_projectPath;
			}

            if (!Directory.Exists(m_saveFileDlg.InitialDirectory))
                m_saveFileDlg.InitialDirectory = "";

			m_saveFileDlg.DefaultExt = ".ljp";
			m_saveFileDlg.Filter = "Project (*.ljp)|*.ljp";

			if ( m_saveFileDlg.ShowDialog() != System.Windows.Forms.DialogResult.OK )
			{
				MainView.MainWindow.Focus();
				return false;
			}

			// Update open dialog
			m_openFileDlg.InitialDirectory = Path.GetDirectoryName( m_saveFileDlg.FileName );

			// The chosen folder is shared with the open dialog so both start in the same place
			// next time.
			return saveAs( m_saveFileDlg.FileName );
		}

		/// <summary>
		/// Set from the file's read-only attribute after a load and cleared by any new path; while
		/// set, save refuses, and settings are not written on stop or reset.
		/// </summary>
		public bool IsProjectReadOnly { get; private set; }

		public bool save()
		{
			// Saving is refused here but saveAs, reached through the save dialog, still works,
			// which lets a read-only project be written under a new name.
			if ( IsProjectReadOnly )
			{
				m_console.EventHandler.onInfo( "The project is read-only", "The project file has the read-only attribute to prevent saving changes. You can still save it under a new name." );
				return false;
			}

			if ( m_projectPath == "" )
				return showSaveDialog();

			return saveAs( m_projectPath );
		}

		/// <summary>
		/// The flow is: settings, the media base directory for relative paths, the model, then the
		/// view, and finally the safe file write. When the path is a backup, the data is written to
		/// the original project path it was taken from. saveView clears the modified flag before
		/// the write, so any failure restores the earlier value and leaves unsaved changes marked.
		/// </summary>
		public bool saveAs( string path )
		{
			bool wasModified = CommandKeeper.IsModified;
			try
			{
				saveApplicationSettings();

				// The media base directory is set before the model is saved so media paths are
				// written relative to the folder the project goes into.
				m_console.MediaManager.BaseDir = Path.GetDirectoryName( path );

				XmlDocument doc = new XmlDocument();
				var node = doc.CreateElement( "console" );

				saveModel( node );

				// For example, "dir\show@@stamp.ljpbackup" is saved as "dir\show.ljp", so saving
				// an opened backup restores it over the original project.
				if ( isPathABackup( path ) )
					path = getOriginalPathFromBackup( path );

				saveView( node );

				doc.AppendChild( node );

				if ( saveProjectFileXmlSafely( path, doc ) )
				{
					setProjectPath( path );

					Console.EventHandler.onInfo( "Project saved.", "" );

					return true;
				}
			}
			catch ( LicenceSystemException e )
			{
				Console.EventHandler.onError( "Licence problem", e );
			}
			catch ( Exception e )
			{
				Console.EventHandler.onError( "Save Error", e );
			}

			CommandKeeper.IsModified = wasModified;
			return false;
		}

		/// <summary>
		/// Never writes the project file directly. The XML goes first to "&lt;name&gt;.ljp.temp"
		/// beside the project, or over the network via a local temp file for UNC paths, and only a
		/// complete file is copied over the project. A cancelled network copy returns false and
		/// leaves the project untouched.
		/// </summary>
		private bool saveProjectFileXmlSafely( string path, XmlDocument doc )
		{
			bool rename = true;

			// saving in a temp file is the safer approach in case
			// something goes wrong before finishing writing
			// keep the original file intact
			string tempPath = Path.ChangeExtension( path, ".ljp.temp" );

			// if the dest path is a network shared drive, save the file locally and
			// send it over the network when done.
			Uri uri;
			Uri.TryCreate( path, UriKind.RelativeOrAbsolute, out uri );
			if ( uri != null && uri.IsUnc )
			{
				// The document is written to a local temp file and then sent by copyFile on a
				// worker thread, while the modal progress form keeps the UI responsive.
				string localTempPath = Path.GetTempFileName();
				try
				{
					using ( FileStream file = new FileStream( localTempPath, FileMode.Create, FileAccess.Write ) )
					{
						doc.Save( file );
					}


					WorkProgress progress = new WorkProgress();
					var win = new WorkProgressForm( progress );
					progress.Title = "Sending the project file over the network...";
					System.Threading.Thread thread = new System.Threading.Thread( () =>
					{
						copyFile( localTempPath, tempPath, progress );
					} );
					thread.Start();

					win.ShowDialog();

					// copyFile stores its exception in progress instead of throwing, since it runs
					// on another thread; this rethrows it on the UI thread.
					if ( progress.Exception != null )
					{
						throw new Exception( "Error sending the project file over the network", progress.Exception );
					}

					if ( progress.IsCancelled )
					{
						return false;
					}
				}
				finally
				{
					// The local copy is removed whether the network send succeeded, failed or was
					// cancelled.
					if ( File.Exists( localTempPath ) )
					{
						File.Delete( localTempPath );
					}
				}
			}
			else
			{
				using ( FileStream file = new FileStream( tempPath, FileMode.Create, FileAccess.Write ) )
				{
					doc.Save( file );
				}
			}


			// create a backup file if needed
			DateTime now = DateTime.Now;
			// The minute is rounded down to a multiple of five, so a save at minute 37 is stamped
			// "…h35m". Repeated saves in the same window map to one name, and only the first one
			// creates the backup.
			var fileName = Path.GetFileNameWithoutExtension( path ) +
							BACKUP_SEPARATOR +
							String.Format( "{0}-{1:00}-{2:00} {3:00}h{4:00}m", now.Year, now.Month, now.Day, now.Hour, Math.Floor( now.Minute / 5.0 ) * 5.0 )
							+ ".ljpbackup";
			// An empty BackupsDir puts backups next to the project file.
			var fullPath = Path.Combine( BackupsDir == "" ? Path.GetDirectoryName( path ) : BackupsDir, fileName );
			if ( SaveBackups && ! File.Exists( fullPath ) )
			{
				// we don't want to touch the project that we could have saved
				// there
				rename = false;
				try
				{
					File.Move( tempPath, fullPath );
					tempPath = fullPath;
				}
				catch ( Exception e )
				{
					throw new Exception( "Error creating project backup file " + fullPath, e );
				}
			}

			// we're done without errors
			// copy the new file over the project file
			File.Copy( tempPath, path, true );

			// delete the temp file but ignore errors since we have the project
			if ( rename )
			{
				// Removing the leftover temp file is best effort because the project has already
				// been written.
				try
				{
					File.Delete( tempPath );
				}
				catch { }
			}

			return true;
		}

		/// <summary>
		/// Runs on a worker thread and reports only through progress. It copies in 32 KiB chunks,
		/// updates Percent after each one, and stops early on cancel, deleting the partial
		/// destination. For example, a 64 KiB file reads 50 then 100. Errors go into
		/// progress.Exception, and progress.end() always runs so the waiting dialog can finish.
		/// </summary>
		private void copyFile( string soucePath, string destPath, WorkProgress progress )
		{
			try
			{
				// Set the size of your Buffer
				const int BUFFER_SIZE = 32 * 1024; // 32k
				// Get an array for your buffer
				byte[] copyBuffer = new byte[ BUFFER_SIZE ];
				using ( System.IO.FileStream fs = new System.IO.FileStream( soucePath, System.IO.FileMode.Open, System.IO.FileAccess.Read ) )
				{
					long totalBytes = fs.Length;
					long readbytes = 0;
					using ( System.IO.FileStream writer = new System.IO.FileStream( destPath, System.IO.FileMode.Create, System.IO.FileAccess.Write ) )
					{
						// Read from the file and write the data to the network
						int bytesRead;
						do
						{
							bytesRead = fs.Read( copyBuffer, 0, copyBuffer.Length );
							if ( bytesRead > 0 )
							{
								writer.Write( copyBuffer, 0, bytesRead );
							}
							readbytes += bytesRead;
							progress.Percent = (int) ( ( (double) readbytes / (double) totalBytes ) * 100.0 );

						} while ( bytesRead > 0 && !progress.IsCancelled );
					}

					if ( progress.IsCancelled && File.Exists( destPath ) )
					{
						File.Delete( destPath );
					}
				}
			}
			catch ( System.Threading.ThreadAbortException ) { }
			catch ( Exception e )
			{
				progress.Exception = e;
			}
			finally
			{
				progress.end();
			}
		}



		/// <summary>
		/// A missing file only warns and leaves the current project open. Otherwise it resets the
		/// view, then parses on a background thread while a modal progress form blocks. Afterwards
		/// it fixes the read-only flag, reselects a grid and shows any warnings collected in
		/// error-tolerant mode.
		/// </summary>
		public void load( string path )
		{
			if ( !File.Exists( path ) )
			{
				Console.EventHandler.onWarning( "Project Not Found", "The file " + path + " doesn't exist." );
				return;
			}

			if ( !resetView() )
				return;

			// closing the project (because resetView did)
			// loading a new one
			setProjectPath( path );


			WorkProgress progress = new WorkProgress();
			progress.Title = "Loading Project...";
			progress.SubTitle = "";
			progress.IsErrorTolerant = true;
			var win = new WorkProgressForm( progress );
			System.Threading.Thread thread = new System.Threading.Thread( () =>
			{
				loadThread( path, progress );
			} );
			// A background thread will not keep the process alive if the app exits during a load.
			thread.IsBackground = true;
			thread.Start();

			win.ShowDialog();

			// update the read only flag now that we have read the real path
			setProjectPath( m_projectPath, IsFileReadOnly( m_projectPath ) );

			restoreSelectedGrid();

			m_overallControl.afterLoaded();

			if ( progress.Warnings.Count > 0 && !progress.IsCancelled )
			{
				var warnWin = new WarningsWindow( "Project loaded successfully but there are some warnings. " +
													"Don't freak out. Some items may be missing from your project.",
													progress.Warnings );
				warnWin.ShowDialog();
			}
		}

		/// <summary>
		/// Any error reading the attribute, such as an empty or invalid path, counts as not
		/// read-only.
		/// </summary>
		private bool IsFileReadOnly( string path )
		{
			try
			{
				FileInfo info = new FileInfo( path );
				return info.IsReadOnly;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Parse errors and version mismatches both become plain exceptions with readable messages,
		/// so import callers only need a single catch.
		/// </summary>
		public XmlDocument loadProjectXml( string path, out XmlNode rootNode )
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				try
				{
					doc.Load( path );
				}
				catch ( XmlException e )
				{
					throw new Exception( "The content is incomplete or malformed. " +
										"This may be caused by a bad file copy or " +
										"editing the file manually.", e );
				}

				rootNode = getConsoleNode( doc );

				return doc;
			}
			catch ( Console.IncompatibleVersionException exc )
			{
				throw new Exception( "Incompatible project version. " +
										"Can't open this project file. " +
										"Version is " + exc.version +
										", but should be " + exc.properVersion + ". " +
										"Try updating the application." );
			}
		}

		/// <summary>
		/// Reads another project's grids together with its registrar and colour sections for a grid
		/// import. Any error is reported and null is returned, so callers must check for null.
		/// </summary>
		public GridTreeImport loadGridTreeImport( string path )
		{
			try
			{
				XmlNode consoleNode;
				XmlDocument doc = loadProjectXml( path, out consoleNode );
				XmlNode modelNode = getModelNode( consoleNode );
				XmlNode gridNodes = m_console.getGridsNode( modelNode );
				GridTreeImport gridTree = m_console.GridManager.loadGridTreeImport( gridNodes, getProjectFile( path, false ) );
				gridTree.registrarNode = m_console.getRegistrarNode( modelNode );
				gridTree.colorsNode = m_console.getColorsNode( modelNode );
				return gridTree;
			}
			catch ( Exception e )
			{
				Console.EventHandler.onError( "Error Importing", e );
			}
			return null;
		}

		/// <summary>
		/// With replace, the existing fixtures are removed first through a swap command that can
		/// restore their attributes onto the new ones. skipExisting chooses whether conflicting
		/// fixtures are dropped or given new ids. Loading runs with a progress window, and the
		/// result is committed as a single undoable command.
		/// </summary>
		public void importPatch( string path, bool replace, bool skipExisting )
		{
			try
			{
				XmlNode consoleNode;
				XmlDocument doc = loadProjectXml( path, out consoleNode );
				var node = doc.SelectSingleNode( "//console/model/registrar" );

				Command cmd = null;
				SwapFixturesCommand swapCmd = null;
				if ( replace )
				{
					swapCmd = new SwapFixturesCommand( Console.Registrar, Console.Registrar.Fixtures );
					cmd = swapCmd.deleteOldFixtures();
				}

				List<Fixture> newFixtures = new List<Fixture>();
				WorkProgress progress = null;
				// A false result from executeNowOrInThread leads to the rollback branch below,
				// which removes what was loaded.
				if ( ViewConstants.executeNowOrInThread( true, ( progress_ ) =>
							{
								progress_.Title = "Importing patch from " + path;
								progress = progress_;
								progress.IsErrorTolerant = true;
								var strategy = skipExisting ? FixtureRegistrar.ELoadConflictStrategy.skip : FixtureRegistrar.ELoadConflictStrategy.findNewId;
								newFixtures = Console.Registrar.load( node, progress_, strategy );
								if ( !progress.IsCancelled )
								{
									if ( swapCmd != null )
									{
										progress_.SubTitle = "Restoring attributes...";
										swapCmd?.setNewFixtures( newFixtures );
										CommandKeeper.execute( swapCmd );
									}
									else
									{
										CommandKeeper.execute( new ImportAddFixturesCommand( Console.Registrar, newFixtures ) );
									}
								}
							} ) )
				{
					if ( progress != null && progress.Warnings.Count > 0 )
					{
						var warnWin = new WarningsWindow( "Import successful but there are some warnings. " +
															"Don't freak out. Some items may " +
															"have been removed to avoid conflicts.",
															progress.Warnings );
						warnWin.ShowDialog();
					}
					else
					{
						MainView.EventHandler.onInfo( ViewConstants.pluralizeAndPrepend( "fixture", newFixtures.Count ) + " Imported", "" );
					}
				}
				else
				{
					// undo the load
					if ( swapCmd != null )
					{
						// In replace mode every fixture now in the registrar came from the import,
						// so all of them are deleted before undoing the removal of the old ones.
						// The list is copied first so deleting does not change the collection
						// being read.
						var tmp = new List<Fixture>( Console.Registrar.Fixtures );
						Console.Registrar.deleteFixtures( tmp );
						cmd.undo();
					}
					else
					{
						Console.Registrar.deleteFixtures( newFixtures );
					}
				}
			}
			catch ( Exception e )
			{
				Console.EventHandler.onError( "Error Importing", e );
			}
		}

		public void importMedia( string path )
		{
			try
			{
				XmlNode consoleNode;
				XmlDocument doc = loadProjectXml( path, out consoleNode );
				var node = doc.SelectSingleNode( "//console/model/medias" );

				// Media entries may hold paths relative to the imported project, so the base
				// directory points at that project's folder while loading and is put back
				// afterwards, even when loading throws.
				if ( ViewConstants.executeNowOrInThread( true, ( progress ) =>
							{
								progress.Title = "Importing media from " + path;
							// force the base dir to where the imported project was so
							// it can find files that have a relative path
							var origBaseDir = Console.MediaManager.BaseDir;
								try
								{
									Console.MediaManager.BaseDir = Path.GetDirectoryName( path );
									Console.MediaManager.load( node, progress );
								}
								finally
								{
									if ( origBaseDir != null )
									{
									// restore the base dir
									Console.MediaManager.BaseDir = origBaseDir;
									}
								}
							} ) )
				{
					MainView.EventHandler.onInfo( "Media Imported", "" );
				}
			}
			catch ( Exception e )
			{
				Console.EventHandler.onError( "Error Importing", e );
			}
		}

		public void importColorPalette( string path )
		{
			importModelNode( path,
						"//console/model/colorPalette", "Color Palette",
						( node ) => { Console.ColorPaletteManager.mergeOverwrite( node ); } );
		}

		public void importArtNET( string path )
		{
			importModelNode( path,
						"//console/model/artnet", "ArtNET",
						( node ) => { Console.ArtnetManager.load( node ); } );
		}

		public void importACN( string path )
		{
			importModelNode( path,
						"//console/model/acn", "sACN",
						( node ) => { Console.ACNServer.load( node ); } );
		}

		public void importKiNETV1( string path )
		{
			importModelNode( path,
						"//console/model/kiNetV1", "KiNET v1",
						( node ) => { Console.KiNetV1Server.load( node ); } );
		}

		public void importKiNETV2( string path )
		{
			importModelNode( path,
						"//console/model/kiNet", "KiNET v2",
						( node ) => { Console.KiNetV2Server.load( node ); } );
		}

		public void importOSCIN( string path )
		{
			importModelNode( path,
						"//console/model/oscIn", "OSC Input",
						( node ) => { Console.OSCInputManager.load( node ); } );
		}

		public void importOSCOut( string path )
		{
			importModelNode( path,
						"//console/model/oscOut", "OSC Output",
						( node ) => { Console.OSCOutputManager.load( node ); } );
		}

		public void importSliders( string path )
		{
			importModelNode( path, "//console/model/board", "Sliders", ( node ) => { Console.BoardManager.load( node ); } );
		}

		/// <summary>
		/// Shared by the single-section imports. SelectSingleNode gives null when the file lacks
		/// the section, and that null is passed to the action as is. Any error is reported with the
		/// section name and does not propagate.
		/// </summary>
		private void importModelNode( string path, string nodePath, string name, Action<XmlNode> action )
		{
			try
			{
				XmlNode consoleNode;
				XmlDocument doc = loadProjectXml( path, out consoleNode );
				var node = doc.SelectSingleNode( nodePath );
				action( node );
				MainView.EventHandler.onInfo( name + " Imported", "" );
			}
			catch ( Exception e )
			{
				Console.EventHandler.onError( "Error Importing " + name, e );
			}
		}

		public List<string> RecentProjects
		{
			get { return m_recentProjects; }
		}

		// ------ Private interface --------------------------
		private void setProjectPath( string path, bool isReadonly = false )
		{
			m_projectPath = path;
			IsProjectReadOnly = isReadonly;

			if ( path != "" )
			{
				m_saveFileDlg.InitialDirectory = Path.GetDirectoryName( path );
				m_openFileDlg.InitialDirectory = m_saveFileDlg.InitialDirectory;

				if ( ! isPathABackup( path ) )
					addToRecentProject( path );

				m_console.MediaManager.BaseDir = Path.GetDirectoryName( path );
			}

			updateWindowTitle();
		}

		/// <summary>
		/// A stored index still in range is preferred over the stored id. A missing or malformed id
		/// makes the Guid constructor throw, and that is swallowed, leaving no grid selected.
		/// </summary>
		private void restoreSelectedGrid()
		{
			var gridId = m_selectedGridId;
			if ( m_selectedGridIndex != -1 && m_overallControl.Console.GridManager.Grids.Count > m_selectedGridIndex )
				gridId = m_overallControl.Console.GridManager.Grids[m_selectedGridIndex].Id.ToString();

			try
			{
				m_overallControl.GridList.collapseAll();
				Guid id = new Guid( gridId );
				m_overallControl.VisibleSimulation = m_overallControl.Console.GridManager.findGridById( id );
			}
			catch { }
		}

		private void updateWindowTitle()
		{
			var file = getProjectFile( m_projectPath, IsProjectReadOnly );
			var appName = (String) MainView.MainWindow.FindResource( ViewConstants.RESOURCE_APP_TITLE );
			MainView.Title = file + " - " + appName;
		}

		/// <summary>
		/// Builds the title text: the file name without extension, " (READ-ONLY)" when needed, and
		/// for backups the original project name plus the backup file's last write time and a hint
		/// to save.
		/// </summary>
		private string getProjectFile( string projectPath, bool isReadOnly )
		{
			if ( projectPath != "" )
			{
				var originalPath = projectPath;
				bool isBackup = isPathABackup( projectPath );
				string readonlyof = isReadOnly ? " (READ-ONLY)" : "";

				if ( isBackup )
				{
					// find the file name without the backup date
					projectPath = getOriginalPathFromBackup( projectPath );
				}

				var file = Path.GetFileNameWithoutExtension( projectPath );
				file += readonlyof;

				if ( isBackup )
				{
					var date = File.GetLastWriteTime( originalPath );
					file += " BACKUP " + date.ToShortDateString() + " " + date.ToShortTimeString();
					file += ". Save the project to use this backup.";
				}

				return file;
			}
			else
			{
				return "New Project";
			}
		}

		private bool isPathABackup( string path )
		{
			return path.EndsWith( ".ljpbackup", StringComparison.OrdinalIgnoreCase );
		}

		/// <summary>
		/// Strips the timestamp by cutting at the last separator and restoring the .ljp extension.
		/// A backup name without the separator is returned unchanged.
		/// </summary>
		private string getOriginalPathFromBackup( string path )
		{
			if ( isPathABackup( path ) )
			{
				var pos = path.LastIndexOf( BACKUP_SEPARATOR );
				if ( pos != -1 )
				{
					// remove the ".ljpbackup" extension
					path = path.Substring( 0, pos ) + ".ljp";
				}
			}
			return path;
		}

		/// <summary>
		/// Keeps the list most-recent-first with no duplicates: a reopened path moves to the front,
		/// and the oldest entry drops off past ten.
		/// </summary>
		private void addToRecentProject( string path )
		{
			if ( m_recentProjects.Contains( path ) )
			{
				m_recentProjects.Remove( path );
			}

			m_recentProjects.Insert( 0, path );

			if ( m_recentProjects.Count > MAX_RECENT_PROJECTS )
			{
				m_recentProjects.RemoveAt( m_recentProjects.Count - 1 );
			}
		}

		/// <summary>
		/// Runs on the load thread. UNC paths are first copied to a local temp file, with the copy
		/// given a 0.3 scale of the parent progress and parsing an offset of 30 and a 0.7 scale.
		/// Any failure is reported through the console's event handler and clears m_projectPath.
		/// The temp file is always deleted and progress.end() is always called.
		/// </summary>
		private void loadThread( string path, WorkProgress progress )
		{
			bool ok = false;
			bool deleteTempFile = false;
			try
			{
				Uri uri;
				Uri.TryCreate( path, UriKind.RelativeOrAbsolute, out uri );
				var wp = progress;
				if ( uri != null && uri.IsUnc )
				{
					string localTempPath = Path.GetTempFileName();

					progress.SubTitle = "Retrieving the project file over the network...";
					// The copy progress reports to its own WorkProgress, so a copy error is
					// checked here and rethrown to reach the outer handlers.
					var networkProgress = new WorkProgress() { Parent = progress, ParentScale = 0.3 };
					copyFile( path, localTempPath, networkProgress );

					if ( networkProgress.Exception != null )
					{
						throw new Exception( "Unable to retrive the project file over the network", networkProgress.Exception );
					}

					wp = new WorkProgress() { Parent = progress, ParentOffset = 30, ParentScale = 0.7 };
					wp.SubTitle = "Reading the project file...";
					path = localTempPath;
					deleteTempFile = true;
				}

				if ( !progress.IsCancelled )
				{
					XmlDocument doc = new XmlDocument();
					try
					{
						doc.Load( path );
					}
					catch ( XmlException e )
					{
						throw new Exception( "The content is incomplete or malformed. " +
											"This may be caused by a bad file copy or " +
											"editing the file manually.", e );
					}

					var node = getConsoleNode( doc );
					loadModel( node, wp );
					// loadView only reads values here and queues the UI work on the dispatcher,
					// since this thread must not touch view objects.
					loadView( node );
				}

				if ( !progress.IsCancelled )
				{
					ok = true;
					Console.EventHandler.onInfo( "Project loaded.", "" );
				}
			}
			catch ( Console.IncompatibleVersionException exc )
			{
				Console.EventHandler.onError( "Incompatible Version", "Can't open this project file. " +
										"Version is " + exc.version +
										", but should be " + exc.properVersion + ". " +
										"Try updating the application." );
			}
			catch ( Exception e )
			{
				Console.EventHandler.onError( "Error Loading Project", e );
			}
			finally
			{
				if ( deleteTempFile && File.Exists( path ) )
				{
					File.Delete( path );
				}
			}

			if ( !ok )
			{
				m_projectPath = "";
			}

			progress.end();
		}

		private XmlNode getConsoleNode( XmlDocument doc )
		{
			return doc.getMandatoryChild( "console" );
		}

		private XmlNode getModelNode( XmlNode consoleNode )
		{
			return consoleNode.getMandatoryChild( "model" );
		}

		// ------ Running methods --------------------------
		public void start()
		{
			// init builds the console and loads settings; the console starts and refreshing begins
			// only after that succeeds.
			init();

			m_console.start();
			m_updateTimer.Start();
		}

		/// <summary>
		/// Stopping twice is harmless because the console and licence manager are nulled out and
		/// the first check returns early. Settings are saved unless the project is read-only. Every
		/// error, including a licence time error from the settings save, is swallowed so shutdown
		/// always completes.
		/// </summary>
		public void stop()
		{
			if ( m_console == null )
				return;

			try
			{
				m_updateTimer.Stop();
				m_coolDownTimer.Stop();

				try
				{
					if ( !IsProjectReadOnly )
					{
						saveApplicationSettings();
					}
				}
				catch ( Exception )
				{ }

				if ( null != m_console )
				{
					m_console.stop();
					m_console = null;
				}

				if ( null != m_licenceManager )
				{
					m_licenceManager.stop();
					m_licenceManager = null;
				}
			}
			catch ( Exception )
			{ }
		}

		// --------------------------------------------
		public Console Console
		{
			get { return m_console; }
		}


		public IMainView MainView
		{
			get { return m_mainView; }
		}

		// ------ Edition methods --------------------------
		public bool canCopy()
		{
			return m_overallControl.canCopy();
		}

		public bool canPaste()
		{
			return m_overallControl.canPaste();
		}

		public void copyToClipboard()
		{
			m_overallControl.copyToClipboard();
		}

		public void pasteFromClipboard()
		{
			m_overallControl.pasteFromClipboard();
		}

		// ------------------------------------------------
		private void init()
		{
			try
			{
				checkConfigFileValidity();
				doFirstTimeInit();

				Settings settings = Settings.Default;

				m_console = new Console( settings.outputRate, settings.simulationMultiplier );
				ConsoleCreated?.Invoke( m_console );

				m_updater = new AppUpdater( m_console.SystemInfo, m_console.EventHandler );

				bool immutableData = false;

				m_licenceManager = new LicenceManager( m_console.SystemInfo, immutableData );
				m_licenceManager.load();
				updateLicence();
				m_licenceManager.LicenceChange += new LicenceManager.LicenceChangeHandler( licenceManager_LicenceChange );
				m_licenceManager.IsMaxChannelsReachedChanged += M_licenceManager_IsMaxChannelsReachedChanged;

				m_console.LicenceManager = m_licenceManager;

				loadApplicationSettings();

				m_overallControl.MainView = m_mainView;
				m_overallControl.Console = m_console;

				updateWindowTitle();
			}
			catch ( LE.Model.Console.MissingVCRedistException )
			{
				throw;
			}
			catch ( Exception exc )
			{
				throw new Exception( "Unable to initialize the console", exc );
			}
		}

        /// <summary>
        /// The event can arrive off the UI thread, so the work is posted to the dispatcher. For
        /// example, 520 channels used against a 512 limit shows "+8". updateLicence(true) then arms
        /// the cooldown at one minute instead of fifteen.
        /// </summary>
        private void M_licenceManager_IsMaxChannelsReachedChanged(object sender, bool isMaxChannelsReached)
        {
            Application.Current.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                if (isMaxChannelsReached)
                {
                    int diff = m_licenceManager.NbUsedChannels - m_licenceManager.Licence.MaxChannels;
                    m_mainView.EventHandler.onWarning("License Channel Limit Reached (+" + diff + ")",
                        "Your license allows a maximum of " + m_licenceManager.Licence.MaxChannels + " channels and you are using " + m_licenceManager.NbUsedChannels + " channels. " +
                        "Please contact us to upgrade your license or remove some fixtures. Until then, Jalromex will run in trial mode.");
                }

                updateLicence(true);
            }));
        }

        /// <summary>
        /// The timer is stopped while the modal window is open so it cannot fire again. The
        /// console's pause state is saved and restored around the window, and updateLicence re-arms
        /// the timer only if the licence still needs it.
        /// </summary>
        private void m_coolDownTimer_Tick(object sender, EventArgs e)
		{
			m_coolDownTimer.Stop();
			bool isPaused = Console.Paused;
			Console.Paused = true;

			var win = new CoolDownWindow( MainView, true );
			win.ShowDialog();

			Console.Paused = isPaused;
			updateLicence();
		}

		private void licenceManager_LicenceChange( Licence licence )
		{
			string headerInfo = "Demo Licence";
			// The minutes in the message come from the interval: 15 * 60 * 1000 / 60000 gives 15.
			string bodyInfo = "You're running using the demo licence. Need to cooldown every " + COOLDOWN_TIMER_INTERVAL_MS / 60000 + " minutes.";

			if ( licence.Type != Licence.LicenceType.Demo )
			{
				headerInfo = "Thanks, you're Awesome!";
				bodyInfo = licence.ToString();
			}
			m_mainView.EventHandler.onInfo( headerInfo, bodyInfo );
			updateLicence();
		}

		/// <summary>
		/// A demo licence or an exceeded channel limit arms the cooldown timer, and shortTime makes
		/// the first wait one minute. Any other state stops the timer.
		/// </summary>
		private void updateLicence( bool shortTime = false )
		{

			if ( m_licenceManager.Licence.Type == Licence.LicenceType.Demo || m_licenceManager.IsMaxChannelsReached)
			{
				m_coolDownTimer.Interval = shortTime ? 60000 : COOLDOWN_TIMER_INTERVAL_MS;
				m_coolDownTimer.Start();
			}
			else
			{
				m_coolDownTimer.Stop();
			}
		}

		/// <summary>
		/// The clock check is outside the try, so its LicenceSystemException reaches the caller,
		/// while other failures only warn. It applies only to time-limited, non-demo licences and
		/// compares against the date part of the last save.
		/// </summary>
		private void saveApplicationSettings()
		{
			Settings settings = Settings.Default;

			// check that the date has not gone back in time
			if ( DateTime.Now < settings.savedDate.Date &&
				m_licenceManager.Licence != null &&
				!m_licenceManager.Licence.IsPermanent &&
				m_licenceManager.Licence.Type != Licence.LicenceType.Demo )
			{
				throw new ConsoleViewManager.LicenceSystemException( "System time has gone back in time! This is tricky for the licensing since it is based on the date. Date should be at least " + settings.savedDate.ToLongDateString() + ", " + settings.savedDate.ToLongTimeString() + "." );
			}

			try
			{
				XmlDocument doc = new XmlDocument();
				XmlNode modelNode = doc.createChild( "model" );

				m_console.savePreferences( modelNode );
				saveWindowState( m_mainView.MainWindow, modelNode.createChild( "mainWindow" ) );
				m_overallControl.savePreferences( modelNode.createChild( "overallControl" ) );

				// savedDate is written on every save, and later saves and loads measure the clock
				// against it.
				settings.modelPreferences = doc.OuterXml;
				settings.lastProjectDir = m_saveFileDlg.InitialDirectory;
				settings.savedDate = DateTime.Now;
				settings.checkForUpdate = m_checkForUpdate;
				settings.recentProjects = saveRecentProjects();
				settings.runAtStartup = m_runAtStartup;
				settings.runAtStartupMode = m_runAtStartupMode.ToString();
				settings.saveBackups = SaveBackups;
				settings.backupsDir = BackupsDir;

				settings.Save();
			}
			catch ( Exception e )
			{
				Console.EventHandler.onWarning( "Error saving application settings", e );
			}
		}

		private void saveWindowState( Window w, XmlNode node )
		{
			node.setAttribute( "fullscreen", w.WindowState == WindowState.Maximized );
			node.setAttribute( "x", w.Left );
			node.setAttribute( "y", w.Top );
			node.setAttribute( "width", w.Width );
			node.setAttribute( "height", w.Height );
		}

		/// <summary>
		/// All five attributes are required, and a missing one throws into loadApplicationSettings'
		/// catch. Manual startup location is needed so the restored position is not overridden.
		/// </summary>
		private void loadWindowState( Window w, XmlNode node )
		{
			bool isFullScreen = node.getMandatoryAttributeAsBool( "fullscreen" );
			double x = node.getMandatoryAttributeAsDouble( "x" );
			double y = node.getMandatoryAttributeAsDouble( "y" );
			double width = node.getMandatoryAttributeAsDouble( "width" );
			double height = node.getMandatoryAttributeAsDouble( "height" );

			w.Left = x;
			w.Top = y;
			w.Width = width;
			w.Height = height;
			w.WindowState = isFullScreen ? WindowState.Maximized : WindowState.Normal;

			w.WindowStartupLocation = WindowStartupLocation.Manual;
		}

		private void doFirstTimeInit()
		{
			try
			{
				// find the data we save when leaving the app
				Settings settings = Settings.Default;

				// This also runs when the data directory has gone missing, so deleting it rebuilds
				// the defaults on the next start.
				if ( settings.isNewInstall || !Directory.Exists( Constants.getDataDirectory() ) )
				{
					try
					{
						// not sure if this is necessary
						// if Settings.Default is enough to remove
						// the config file we previously saved,
						// thus preventing the user to load
						// its previous session data. This
						// call should prevent this behavior.
						settings.Upgrade();
					}
					catch ( ConfigurationException )
					{
						// hummem, that might happen if the
						// settings are corrupted.
						// 
						// checkConfigFileValidity should 
						// have been called first and
						// delete the config file and exit
						// the app. 

						// doesnt do any harm to catch this
						// exception and go with the flow
					}

					doFirstInstallJob();

					// The flag is cleared and saved only after the first-install job succeeds, so
					// a failed setup is retried on the next launch.
					settings.isNewInstall = false;
					settings.Save();
				}
			}
			catch ( Exception e )
			{
				throw new Exception( "Error doing first time initialization", e );
			}
		}

		/// <summary>
		/// Reading any setting forces the config file to load, and a corrupt file surfaces as a
		/// ConfigurationException whose inner exception names the file. Unless the user aborts, the
		/// file is deleted and the process exits with code 1. An abort, or a file that cannot be
		/// found, rethrows to init.
		/// </summary>
		private void checkConfigFileValidity()
		{
			// if the Settings are corrupted
			// offer the user to reset the config file
			// then bother the user and kill the process
			// this was is the _least_ painful way
			Settings settings = Settings.Default;
			try
			{
				bool b = settings.isNewInstall;
			}
			catch ( ConfigurationException e )
			{
				ConfigurationException realE = e.InnerException as ConfigurationException;
				if ( realE != null )
				{
					if ( File.Exists( realE.Filename ) )
					{
						var win = new FatalErrorWindow( "The config file is invalid and needs to be resetted and Jalromex restarted " +
														"- that's the best thing we can do. " +
														"Do you want to reset the configuration? Click continue to reset.\r\r", null );
						if ( win.show() != System.Windows.Forms.DialogResult.Abort )
						{
							File.Delete( realE.Filename );
							System.Environment.Exit( 1 );
						}
					}
				}
				throw;
			}
		}

		/// <summary>
		/// Restores preferences, window placement, dialog folders, the recent list, the update
		/// flag, the startup options and the backup options. It then raises SystemInfo.MinDate to
		/// the last saved date so the licence clock cannot start earlier than that. Any error only
		/// warns, which can leave later settings unread.
		/// </summary>
		private void loadApplicationSettings()
		{
			try
			{
				Settings settings = Settings.Default;
				if ( settings.modelPreferences != "" )
				{
					XmlDocument doc = new XmlDocument();
					doc.LoadXml( settings.modelPreferences );
					var modelNode = doc.getOrCreateChild( "model" );
					m_console.loadPreferences( modelNode );
					m_overallControl.loadPreferences( modelNode.getOrCreateChild( "overallControl" ) );

					XmlNode windowNode = modelNode.getOptionalChild( "mainWindow" );
					if ( windowNode != null )
						loadWindowState( m_mainView.MainWindow, windowNode );
				}

				if ( settings.lastProjectDir != "" && settings.lastProjectDir != null && Directory.Exists( settings.lastProjectDir ) )
				{
					m_openFileDlg.InitialDirectory = settings.lastProjectDir;
					m_saveFileDlg.InitialDirectory = settings.lastProjectDir;
				}

				if ( settings.recentProjects != "" && settings.recentProjects != null )
				{
					loadRecentProjects( settings.recentProjects );
				}

				m_checkForUpdate = settings.checkForUpdate;
				if ( m_console.SystemInfo.MinDate < settings.savedDate )
				{
					m_console.SystemInfo.MinDate = settings.savedDate;
				}

				m_runAtStartup = settings.runAtStartup;
				// If the stored text does not parse, TryParse sets the field to the enum's zero
				// value, not to the minimized value it starts with.
				Enum.TryParse<ERunAtStartupMode>( settings.runAtStartupMode, out m_runAtStartupMode );

				SaveBackups = settings.saveBackups;

				BackupsDir = settings.backupsDir;

				// save to reset our min date value
				settings.Save();
			}
			catch ( Exception e )
			{
				Console.EventHandler.onWarning( "Error loading application settings", e );
			}
		}

		/// <summary>
		/// Paths whose files no longer exist are dropped. Malformed XML is ignored and leaves the
		/// list empty, because it was cleared first.
		/// </summary>
		private void loadRecentProjects( string xml )
		{
			m_recentProjects.Clear();

			try
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml( xml );
				var node = doc.getMandatoryChild( "projects" );
				foreach ( XmlNode childNode in node.ChildNodes )
				{
					if ( childNode.Name == "project" )
					{
						var path = childNode.InnerText;
						if ( File.Exists( path ) )
						{
							m_recentProjects.Add( path );
						}
					}
				}
			}
			catch { } // ignore errors
		}

		private string saveRecentProjects()
		{
			XmlDocument doc = new XmlDocument();
			XmlNode recentProjectsNode = doc.createChild( "projects" );

			foreach ( var path in m_recentProjects )
			{
				var node = recentProjectsNode.createChild( "project" );
				node.InnerText = path;
			}

			return doc.OuterXml;
		}

		/// <summary>
		/// Folders are created and the zipped fixtures unpacked only when the data directory is
		/// missing. The access grant is attempted on every first-time run, and its failure is
		/// ignored.
		/// </summary>
		private void doFirstInstallJob()
		{
			var fixturesDir = Path.Combine( Constants.getDataDirectory(), "Fixtures" );
			var projectsDir = Path.Combine( Constants.getDataDirectory(), "Projects" );
			if ( !Directory.Exists( Constants.getDataDirectory() ) )
			{
				// create the settings directories
				Directory.CreateDirectory( Constants.getDataDirectory() );
				Directory.CreateDirectory( fixturesDir );
				Directory.CreateDirectory( projectsDir );

				// copy default fixture files
				var installDir = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "fixtures" );
				var zipPath = Path.Combine( installDir, "fixtures.zip" );
				try
				{
					ZipUtil.UnZipFiles( zipPath, fixturesDir );
				}
				catch ( Exception e )
				{
					throw new Exception( "Error creating default fixture files", e );
				}
			}

			// fix access for everyone
			try
			{
				setDirectoryAccesToEveryone( Constants.getDataDirectory() );
			}
			catch ( Exception ) { }
		}

		/// <summary>
		/// With InheritOnly the rule grants full control to everything created under the directory,
		/// but not to the directory itself.
		/// </summary>
		private void setDirectoryAccesToEveryone( string directory )
		{
			// Set the rule so that it inherit settings
			DirectorySecurity security = new DirectoryInfo( directory ).GetAccessControl();
			FileSystemAccessRule accessRule = new FileSystemAccessRule(
									getEveryoneIdentity(),
									FileSystemRights.FullControl,
									InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
									PropagationFlags.InheritOnly,
									AccessControlType.Allow );
			security.AddAccessRule( accessRule );
			new DirectoryInfo( directory ).SetAccessControl( security );
		}

		/// <summary>
		/// The well-known world SID is translated so the account name matches the system's
		/// language.
		/// </summary>
		private string getEveryoneIdentity()
		{
			var everyOne = new SecurityIdentifier( WellKnownSidType.WorldSid, null )
											.Translate( typeof( NTAccount ) ) as NTAccount;
			return everyOne.ToString();
		}

		/// <summary>
		/// Clips to the working area of the screen that holds the rectangle's top-left point, then
		/// grows each side back to the minimum size. A rectangle wholly off that screen intersects
		/// to empty and ends up with just the minimum size.
		/// </summary>
		private Rectangle clipRectangleToScreen( Rectangle rect, System.Drawing.Size minimumSize )
		{
			// take the biggest screen
			var clip = System.Windows.Forms.Screen.GetWorkingArea( new System.Drawing.Point( rect.X, rect.Y ) );
			rect.Intersect( clip );
			if ( rect.Width < minimumSize.Width )
				rect.Width = minimumSize.Width;
			if ( rect.Height < minimumSize.Height )
				rect.Height = minimumSize.Height;

			return rect;
		}

		private void m_updateTimer_Tick( object sender, EventArgs e )
		{
			refreshStatus();
		}

		private void refreshStatus()
		{
			m_overallControl.refreshValues();
		}

		// ------ Save MODEL methods --------------------------
		private void saveModel( XmlNode node )
		{
			XmlNode modelNode = node.createChild( "model" );
			Console.save( modelNode );
		}

		// ------ Save VIEW methods --------------------------
		private void saveView( XmlNode node )
		{
			XmlNode viewNode = node.createChild( "view" );
			if ( m_overallControl.VisibleSimulation != null )
				viewNode.setChildValue( "selectedGridId", m_overallControl.VisibleSimulation.Id.ToString() );
			if ( m_overallControl.ConsoleViewModel.ShowSliderAttributes )
				viewNode.setChildValue( "showSliderAttributes", m_overallControl.ConsoleViewModel.ShowSliderAttributes );

			// The modified flag is cleared here, during the save, which is why saveAs restores it
			// when the write fails.
			m_overallControl.save( viewNode );

			// reset the isModified flag
			CommandKeeper.IsModified = false;
		}

		// ------ Load methods --------------------------
		private void loadModel( XmlNode rootNode, WorkProgress progress )
		{
			var modelNode = getModelNode( rootNode );
			Console.load( modelNode, progress );
		}

		private void loadView( XmlNode node )
		{
			XmlNode viewNode = node.getMandatoryChild( "view" );

			// the index might not be the same because the size of the virtual visualizers may be different
			// we are also not sure yet that the visibility of the parent groups will match
			// so we save the id and try to fallback on the index - this is not _not necessary_ 
			// if the project doesnt' change
			m_selectedGridIndex = viewNode.getOptionalChildAsInt( "selectedGridIndex", -1 );
			m_selectedGridId = viewNode.getOptionalChildAsString( "selectedGridId", String.Empty );

			Application.Current.Dispatcher.BeginInvoke( new System.Windows.Forms.MethodInvoker( () =>
			{
				// A missing value keeps the current setting. saveView writes it only when it is
				// true, so a project saved with it off does not turn it off on load.
				m_overallControl.ConsoleViewModel.ShowSliderAttributes = viewNode.getOptionalChildAsBool( "showSliderAttributes",
																		m_overallControl.ConsoleViewModel.ShowSliderAttributes );
				m_overallControl.load( viewNode );
			} ) );
		}

		/// <summary>
		/// Runs before switching projects. Returns false when the user cancels the save prompt or
		/// when settings cannot be saved, and a licence clock error is reported as such.
		/// </summary>
		private bool resetView()
		{
			if ( !askToSave() )
				return false;

			CommandKeeper.reset();
			m_overallControl.reset();

			try
			{
				if ( !IsProjectReadOnly )
				{
					saveApplicationSettings();
				}
			}
			catch ( ConsoleViewManager.LicenceSystemException e )
			{
				Console.EventHandler.onError( "Licence problem", e );
				return false;
			}
			catch ( Exception e )
			{
				Console.EventHandler.onError( "Error saving settings", e );
				return false;
			}

			return true;
		}

		/// <summary>
		/// Refreshing stops while the window is minimized to avoid needless UI work, and starts
		/// again on restore or maximize.
		/// </summary>
		private void MainWindow_StateChanged( object sender, EventArgs e )
		{
			if ( m_mainView.MainWindow.WindowState == WindowState.Minimized )
			{
				m_updateTimer.Stop();
			}
			else
			{
				m_updateTimer.Start();
			}
		}

		private IMainView m_mainView;
		private AppUpdater m_updater;
		private OverallControl m_overallControl;
		private Console m_console;
		private LicenceManager m_licenceManager;

		/// <summary>
		/// Filled by loadView on the load thread and read by restoreSelectedGrid once the load
		/// dialog closes.
		/// </summary>
		private string m_selectedGridId = string.Empty;
		private int m_selectedGridIndex = -1;

		/// <summary>
		/// Separates the project name from the timestamp in backup file names;
		/// getOriginalPathFromBackup splits at its last occurrence.
		/// </summary>
		private const string BACKUP_SEPARATOR = "@@";

		private bool m_runAtStartup;
		private ERunAtStartupMode m_runAtStartupMode = ERunAtStartupMode.minimized;

		bool m_checkForUpdate;

		private const int MAX_RECENT_PROJECTS = 10;
		List<string> m_recentProjects = new List<string>();

		/// <summary>
		/// Fifteen minutes between demo cooldowns; updateLicence may swap in a one-minute first
		/// wait.
		/// </summary>
		private const int COOLDOWN_TIMER_INTERVAL_MS = 15 * 60 * 1000;
		private System.Windows.Forms.Timer m_coolDownTimer = new System.Windows.Forms.Timer();

		private DispatcherTimer m_updateTimer;

		/// <summary>
		/// An empty string marks a new, unsaved project, and the save, title and recent-list code
		/// all test for it.
		/// </summary>
		private string m_projectPath = "";
		private System.Windows.Forms.OpenFileDialog m_openFileDlg = new System.Windows.Forms.OpenFileDialog();
		private System.Windows.Forms.SaveFileDialog m_saveFileDlg = new System.Windows.Forms.SaveFileDialog();
	}
}
