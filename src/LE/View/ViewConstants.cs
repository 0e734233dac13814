/*
 * Static WPF helpers shared by the views. They cover window restoring, focusing and screen
 * clamping, DataGrid focus and a sort that supports secondary and tertiary columns, and running
 * work in a thread behind a modal progress dialog. They also cover delegate-backed commands,
 * bitmap rendering, plural and numbered-name helpers built on countDigitsAtTheEnd, and
 * hours:minutes:seconds formatting. The naming helpers share one rule: trailing digits are split
 * off and the counter restarts at that number plus one, padded to at least two digits.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System;
using LE.Model;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridSortingEventArgs = System.Windows.Controls.DataGridSortingEventArgs;

namespace LE.View
{
    class ViewConstants
    {
        public const string RESOURCE_APP_TITLE = "applicationTitle";
        public const double GRID_SQUARE_WIDTH = 40;

        /// <summary>
        /// Restores a minimized window first, then focuses it.
        /// </summary>
        public static void makeSureWindowIsFocused( Window w )
        {
            if( w.WindowState == WindowState.Minimized )
                w.WindowState = WindowState.Normal;
            w.Focus();
        }

        /// <summary>
        /// Makes the first column of the selected row the current cell, so keyboard navigation
        /// starts from the selection. This needs at least one column when a row is selected.
        /// </summary>
        public static void focusDataGrid( DataGrid dg )
        {
            dg.Focus();
            if( dg.SelectedItem != null )
                dg.CurrentCell = new System.Windows.Controls.DataGridCellInfo( dg.SelectedItem, dg.Columns[0] );
        }
        /// <returns>false if cancelled</returns>
        public static bool executeNowOrInThread( bool inThread, Action<WorkProgress> action, WorkProgress progress = null )
        {
            // Without a thread, the action runs at once on the caller's thread and its exceptions
            // propagate directly. Percent is not forced to 100 in that case.
            if( progress == null )
                progress = new Model.WorkProgress();

            Exception error = null;

            if( inThread == true )
            {
                var form = new LE2.View.WorkProgressForm( progress );
                // The worker catches the exception so it can be rethrown on the calling thread
                // after the dialog returns. progress.end() runs in finally on success, failure and
                // cancel alike.
                var thread = new System.Threading.Thread( () =>
                {
                    try
                    {
                        action.Invoke( progress );

                        if( !progress.IsCancelled )
                        {
                            // On normal completion the bar is set to full and held for 200 ms
                            // before end() is called.
                            progress.Percent = 100;
                            System.Threading.Thread.Sleep( 200 );
                        }
                    }
                    catch( Exception e )
                    {
                        error = e;
                    }
                    finally
                    {
                        progress.end();
                    }
                } );

                // As a background thread, it does not keep the process alive when the application
                // exits.
                thread.IsBackground = true;
                thread.Name = "ExecuteInThread";
                thread.Start();

                // ShowDialog blocks the caller here until the form closes, which keeps the result
                // checks below from running while the worker is still busy.
                form.ShowDialog();
            }
            else
            {
                action.Invoke( progress );
            }

            // Cancellation is checked first, so a cancelled run returns false even if the worker
            // also captured an exception.
            if( progress.IsCancelled )
                return false;
            if( error != null )
                throw error;

            return true;
        }

        /// <summary>
        /// Command built from delegates. The canExecute delegate is queried whenever WPF requeries,
        /// through the RequerySuggested forwarding in UICommand.
        /// </summary>
        public class GenericUICommand : UICommand
		{
			private Func<bool> m_canExecute;
			private Action m_action;
			private KeyGesture m_keyGesture;

			public GenericUICommand( Func<bool> canExecute, KeyGesture keyGesture, Action action  ) 
			{ 
				m_canExecute = canExecute;
				m_action = action;
                m_keyGesture = keyGesture;
			}

			public override bool CanExecute( object parameter )
			{
				return m_canExecute();
			}
			public override void Execute( object parameter )
			{
                m_action();
            }

            public override KeyGesture KeyGesture
            {
                get { return m_keyGesture; }
            }
        }


        /// <summary>
        /// False maps to Collapsed rather than Hidden, so the element takes up no layout space.
        /// </summary>
        public static Visibility boolToVisibility( bool isVisible )
        {
            if( isVisible == false )
                return Visibility.Collapsed;
            return Visibility.Visible;
        }

        /// <summary>
        /// Checks only the window's top-left corner. The position is converted from WPF units to
        /// device pixels, and then the screen at that point is found. On each axis where the corner
        /// lies outside that screen, it is snapped to the screen's left or top edge and converted
        /// back. For example, at a 1.5 scale a Left of -5000 becomes -7500 px; with a screen
        /// starting at 0 it is set to 0 and converted back to 0.
        /// </summary>
        public static void makeSureWindowIsWithinScreenBounds( Window w )
        {
            PresentationSource ps = PresentationSource.FromVisual( w );
            // A window that has not been shown has no presentation source, so it is left
            // unchanged.
            if( ps == null || ps.CompositionTarget == null )
                return;
            
            var position = transform( new System.Drawing.Rectangle( (int)w.Left, (int)w.Top, (int)w.Width, (int)w.Height), ps.CompositionTarget.TransformToDevice );
            double posX = position.Left;
            double posY = position.Top;

            // The int casts truncate fractional device coordinates before the screen lookup.
            var bounds = System.Windows.Forms.Screen.FromPoint( new System.Drawing.Point( (int)posX, (int)posY ) ).Bounds;

            bool shifted = false;
            if( posX < bounds.Left || posX >= bounds.Right )
            {
                shifted = true;
                posX = bounds.Left;
            }
            if( posY < bounds.Top || posY >= bounds.Bottom )
            {
                shifted = true;
                posY = bounds.Top;
            }

            if( shifted )
            {
                var shiftedPosition = transform( new System.Drawing.Rectangle( (int)posX, (int)posY, (int)w.Width, (int)w.Height ), ps.CompositionTarget.TransformFromDevice );
                w.Left = shiftedPosition.Left;
                w.Top = shiftedPosition.Top;
            }
        }

        /// <summary>
        /// The top-left point and the width and height are each pushed through the same matrix, the
        /// size being treated as a point.
        /// </summary>
        private static Rect transform( System.Drawing.Rectangle r, Matrix tr )
        {
            Point tl = new Point( r.Left, r.Top );
            Point br = tr.Transform( tl );

            Point size = new Point( r.Width, r.Height );
            Point sizeTr = tr.Transform( size );
            
            return new Rect( br.X, br.Y, sizeTr.X, sizeTr.Y );
        }

        public static bool isRunAsAdmin()
        {
            // Tests the current Windows identity for the built-in Administrators role.
            System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal( identity );
            return principal.IsInRole( System.Security.Principal.WindowsBuiltInRole.Administrator );
        }
        
        public static void showFileInExplorer( string path )
        {
            // Explorer expects backslashes. Its /select switch opens the containing folder with
            // the file highlighted, and the quotes keep paths with spaces intact.
            path = path.Replace( "/", "\\" );
            System.Diagnostics.Process.Start( "explorer.exe", "/select, \"" + path + "\"" );
        }

        public static BitmapSource createBitmap( double width, double height, Action<DrawingContext> render )
        {
            // RenderTargetBitmap needs positive sizes, so anything below 1 is raised to 1.
            // Fractions are truncated later, so a width of 10.7 gives 10 pixels.
            if( width < 1 )
                width = 1;
            if( height < 1 )
                height = 1;
            DrawingVisual drawingVisual = new DrawingVisual();
            // The drawing context is closed by the using block before Render, so the drawn content
            // is committed to the visual. At 96 DPI, one pixel equals one WPF unit.
            using( DrawingContext drawingContext = drawingVisual.RenderOpen() )
            {
                render.Invoke( drawingContext );
            }
            var bmp = new RenderTargetBitmap( (int)width, (int)height, 96, 96, PixelFormats.Default );
            bmp.Render( drawingVisual );
            return bmp;
        }
        

        /// <summary>
        /// Zero and counts above one get an "s". One and negative counts stay singular: ("grid", 0)
        /// gives "0 grids", 1 gives "1 grid", and -2 gives "-2 grid".
        /// </summary>
        public static string pluralizeAndPrepend(string singular, int count)
        {
            if( count == 0 || count > 1 )
                return count.ToString() + " " + singular + "s";
            return count.ToString() + " " + singular;
        }

        public static string pluralize( string singular, int count )
        {
            if( count == 0 || count > 1 )
                return singular + "s";
            return singular;
        }

        public static string formatFormulaError( string msg )
        {
            // Find position of col, then trim to this position:
            int posCol = msg.IndexOf( "%%" );
            // For example, "Unknown name %% col 5" becomes "Unknown name". A message without the
            // marker is returned unchanged.
            if( posCol != -1 )
                msg = msg.Substring( 0, posCol ).Trim();
            return msg;
        }

        public static bool isFilterMatching( string text, string filter )
        {
            // Case-insensitive substring test. An empty filter matches every text.
            return text.IndexOf( filter, StringComparison.OrdinalIgnoreCase ) != -1;
        }

        /// <summary>
        /// Remembers a DataGrid's sort column and direction so the sort can be reapplied with
        /// restore, for example after the grid is rebuilt. It replaces the grid's own sorting with
        /// single-column sorting plus optional follow-up columns. restore must run before any
        /// sorting, because sortOn works on m_grid.
        /// </summary>
        public class DataGridSort
        {
            private DataGrid m_grid;
            private int m_columnIndex;
            /// <summary>
            /// Both maps are keyed by the column index the user sorts on, and their value is the
            /// index of the column to sort by next.
            /// </summary>
            private Dictionary<int, int> m_secondSortOrderColumns = new Dictionary<int, int>();
            private Dictionary<int, int> m_thirdSortOrderColumns = new Dictionary<int, int>();
            private System.ComponentModel.ListSortDirection m_sortDirection;
            private string m_sortMemberPath = "";

            public DataGridSort( DataGrid grid, int defaultColumnIndex )
            {
                string sortMemberPath = "";
                int columnIndex = 0;
                var sortDirection = System.ComponentModel.ListSortDirection.Ascending;

                // Takes the first column that already shows a sort direction. If none does, the
                // caller's default column is sorted ascending.
                foreach( System.Windows.Controls.DataGridColumn col in grid.Columns )
                {
                    if( col.SortDirection.HasValue == true )
                    {
                        sortMemberPath = col.SortMemberPath;
                        sortDirection = col.SortDirection.Value;
                        break;
                    }
                    columnIndex++;
                }

                if( sortMemberPath == "" )
                {
                    columnIndex = defaultColumnIndex;
                    sortMemberPath = grid.Columns[defaultColumnIndex].SortMemberPath;
                }

                m_columnIndex = columnIndex;
                m_sortMemberPath = sortMemberPath;
                m_sortDirection = sortDirection;
            }

            public void setSecondSortOrderColumn( int firstColumn, int secondColumn )
            {
                m_secondSortOrderColumns[firstColumn] = secondColumn;
            }
            public void setThirdSortOrderColumn(int firstColumn, int thirdColumn )
            {
                m_thirdSortOrderColumns[firstColumn] = thirdColumn;
            }

            public void restore( DataGrid grid )
            {
                if( m_grid != null )
                    grid.Sorting -= grid_Sorting;
                m_grid = grid;
                grid.Sorting += grid_Sorting;

                // Reapplies the stored column and direction. sortOn flips the direction instead if
                // that column still shows one.
                var dgCol = grid.Columns[m_columnIndex];
                sortOn( dgCol, m_sortDirection );
            }

            private void grid_Sorting( object sender, DataGridSortingEventArgs e )
            {
                // Only sort on one column at a time. Disable column's multi sorting behavior
                sortOn( e.Column, System.ComponentModel.ListSortDirection.Ascending );
                // Handled stops the DataGrid's built-in sort. The result is that an unsorted
                // column goes ascending and each later click toggles it.
                e.Handled = true;
            }

            private void sortOn( System.Windows.Controls.DataGridColumn column, System.ComponentModel.ListSortDirection defaultDirection )
            {
                System.ComponentModel.ListSortDirection direction = defaultDirection;
                if( column.SortDirection != null )
                {
                    if( column.SortDirection.Value == System.ComponentModel.ListSortDirection.Ascending )
                        direction = System.ComponentModel.ListSortDirection.Descending;
                    else
                        direction = System.ComponentModel.ListSortDirection.Ascending;
                }

                // For example, after setSecondSortOrderColumn(2, 0), sorting column 2 sorts by
                // column 2 and then by column 0, both in the same direction.
                int columnIndex = m_grid.Columns.IndexOf( column );
                m_grid.Items.SortDescriptions.Clear();
                m_grid.Items.SortDescriptions.Add( new System.ComponentModel.SortDescription( column.SortMemberPath, direction ) );
                if( m_secondSortOrderColumns.ContainsKey( columnIndex ) == true )
                    m_grid.Items.SortDescriptions.Add( new System.ComponentModel.SortDescription( m_grid.Columns[m_secondSortOrderColumns[columnIndex]].SortMemberPath, direction ) );
                if( m_thirdSortOrderColumns.ContainsKey(columnIndex) == true )
                    m_grid.Items.SortDescriptions.Add( new System.ComponentModel.SortDescription( m_grid.Columns[m_thirdSortOrderColumns[columnIndex]].SortMemberPath, direction ) );
                // The new column and direction are stored so a later restore brings back exactly
                // this sort.
                column.SortDirection = direction;
                m_columnIndex = columnIndex;
                m_sortDirection = direction;
            }
        }

        /// <summary>
        /// Trailing digits in the base name set the starting counter: "scene07" tries "scene08"
        /// plus the extension, then "scene09", and so on, while "scene" starts at "scene01". {1:00}
        /// only sets a minimum width, so 100 prints as "100". Each candidate is checked on disk
        /// until one does not exist.
        /// </summary>
        public static string findUniqueFileName( string directory, string baseFileName, string extension )
        {
            int fileCounter = 1;
            if( countDigitsAtTheEnd( baseFileName, out baseFileName, ref fileCounter ) > 0 )
                fileCounter++;
            string filePath;
            do
            {
                filePath = System.IO.Path.Combine( directory, string.Format( "{0}{1:00}{2}", baseFileName, fileCounter, extension ) );
                fileCounter++;
            }
            while( System.IO.File.Exists( filePath ) );
            
            return filePath;
        }

        /// <summary>
        /// index is 0 when baseName is free. Otherwise it is the counter that findUniqueItemName
        /// appended.
        /// </summary>
        public static string findUniqueItemNameIfDuplicated( string baseName, IEnumerable<string> names, out int index )
        {
            index = 0;
            if( names.Contains( baseName ) == false )
                return baseName;
            return findUniqueItemName( baseName, names, out index );
        }
        /// <summary>
        /// Same counter rule as findUniqueFileName, applied to a name list. For example, with names
        /// {"Grid", "Grid01"} and base "Grid", it tries "Grid01", which is taken, then returns
        /// "Grid02" with index 2.
        /// </summary>
        public static string findUniqueItemName( string baseName, IEnumerable<string> names, out int index )
        {
            int fileCounter = 1;
            if( countDigitsAtTheEnd( baseName, out baseName, ref fileCounter ) > 0 )
                fileCounter++;
            string newName;
            do
            {
                newName = string.Format( "{0}{1:00}", baseName, fileCounter );
                fileCounter++;
            }
            while( names.Contains( newName ) == true );
            index = fileCounter - 1;
            return newName;
        }

        /// <summary>
        /// Builds a custom numeric format of that many zeros; 3 gives "000".
        /// </summary>
        public static string zeroPad( int nbDigits )
        {
            string format = "";
            for( int i = 0; i < nbDigits; ++i )
                format += "0";
            return format;
        }

        /// <summary>
        /// Keeps the original digit width as a minimum: "take009" becomes "take010" and "take99"
        /// becomes "take100". A string with no trailing digits is returned unchanged.
        /// </summary>
        public static string incrementCountAtTheEndIfDigits( string str )
        {
            string strWithoutDigits;
            int digit = 0;
            int nbDigits = countDigitsAtTheEnd( str, out strWithoutDigits, ref digit );
            if( nbDigits > 0 )
            {
                return string.Format( "{0}{1:" + zeroPad( nbDigits ) + "}", strWithoutDigits, digit+1 );
            }
            return str;
        }

        /// <summary>
        /// Reads digits backwards from the end. For "abc123" it returns 3, with strWithoutDigits
        /// "abc" and number 123. number is left untouched when there are no trailing digits, and
        /// becomes 0 if they overflow an int.
        /// </summary>
        public static int countDigitsAtTheEnd( string str, out string strWithoutDigits, ref int number )
        {
            int strLen = str.Length - 1;
            int nbDigits = 0;

            string digits = "";
            while( strLen >= 0 && char.IsDigit( str, strLen ) )
            {
                digits = str[strLen] + digits;
                nbDigits++;
                strLen--;
            }

            strWithoutDigits = str.Substring( 0, str.Length - nbDigits );

            if( nbDigits > 0 )
                Int32.TryParse( digits, out number );

            return nbDigits;
        }

        public static string capitalize( string str )
        {
            // Empty and one-character strings are returned unchanged, so "a" stays lowercase.
            if( str.Length < 2 )
                return str;

            return Char.ToUpper( str[0] ) + str.Substring( 1 );
        }

        public static void configureInstantValueToolTip(FrameworkElement control)
        {
            // Zero delays make the tooltip appear at once. 999999 ms keeps it open for about 16.7
            // minutes, and it is placed to the right of the control itself.
            ToolTipService.SetBetweenShowDelay( control, 0 );
            ToolTipService.SetInitialShowDelay( control, 0 );
            ToolTipService.SetShowDuration( control, 999999 );
            ToolTipService.SetPlacement( control, System.Windows.Controls.Primitives.PlacementMode.Right );
            ToolTipService.SetPlacementTarget( control, control );
        }


        public static string formatDurationHoursMinutesSeconds( double ms )
        {
            // A positive duration under one second is shown as "00:00:01", so it never reads as
            // zero. Exactly 0 still shows "00:00:00".
            if( ms > 0 && ms < 1000 )
                ms = 1000;
            return formatTimeHoursMinutesSeconds( ms );
        }

        public static string formatTimeHoursMinutesSeconds( double ms )
        {
            bool isNegative = ms < 0;
            ms = Math.Abs( ms );

            // Fractional milliseconds are truncated and hours do not wrap at 24. For example,
            // 3725000 gives "01:02:05", and -3725000 gives "-01:02:05".
            long msInt = (long)ms;
            long hours = msInt / 3600000;
            long msAfterHour = msInt - hours * 3600000;
            long minutes = msAfterHour / 60000;
            long seconds = ( msAfterHour - minutes * 60000 ) / 1000;

            return string.Format( "{3}{0:00}:{1:00}:{2:00}", hours, minutes, seconds, isNegative?"-":"" );
        }
    }
}
