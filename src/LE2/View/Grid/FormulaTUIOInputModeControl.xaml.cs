using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using LE2.Model;
using LE.Model;

namespace LE2.View.Grid
{
	/// <summary>
	/// UI for selecting TUIO formula input mode
	/// </summary>
	public partial class FormulaTUIOInputModeControl : UserControl, FormulaInputModeControl
	{
		// display cursors mode
		private const string CURSORS = "Cursors";
		// display objects mode
		private const string OBJECTS = "Objects";

		/// <summary>
		/// The 256 selectors are built once and only when first needed, either by use() or by a
		/// formula bound to TUIO.
		/// </summary>
		private bool m_isInitialized = false;

		// reference to tuio manager instance
		private TuioManager m_manager = null;

		// all selector controls for objects and cursors
		private List<TUIOSelectorControl> m_cursorControls = new List<TUIOSelectorControl>();
		private List<TUIOSelectorControl> m_objectControls = new List<TUIOSelectorControl>();
		private List<TUIOSelectorControl> m_selectorControls = new List<TUIOSelectorControl>();

		// current config
		private FormulaTUIOInputMode m_inputMode = new FormulaTUIOInputMode();

		///<summary>constructor</summary>
		///<param name="manager">reference to TUIO handler, to retrieve cursor and object data</param>
		public FormulaTUIOInputModeControl( TuioManager manager )
		{
			InitializeComponent();

			m_manager = manager;

			// init mode selector
			optionsControl.setModes( new string[] { CURSORS, OBJECTS } );
			optionsControl.Mode = CURSORS;
			optionsControl.ShowModes = true;

			// listen mode change
			optionsControl.ModeChanged += OptionsControl_ModeChanged;
			// Called directly so the container visibility matches the initial mode, which was set
			// before the handler was attached.
			OptionsControl_ModeChanged( this, optionsControl.Mode );
		}

		/// <summary>mode has been changed, update containers visibilty accordinly</summary>
		private void OptionsControl_ModeChanged(object sender, string e)
		{
			cursorContainer.Visibility = (e == CURSORS) ? Visibility.Visible : Visibility.Hidden;
			objectContainer.Visibility = (e == OBJECTS) ? Visibility.Visible : Visibility.Hidden;
		}

		#region config

		///<summary>notified by a TUIOSelector that an idx/param has been chosen</summary>
		///<param name="itemId"> which instance of cursor or object has been selected, index between 0 and 255 </param>
		///<param name="paramId"> which param has been selected, see FormulaTUIOInputMode.TUIOParam </param>
		public void onParamSelected( int itemId, int paramId )
		{
			// Only one cursor or object parameter can be selected at a time.
			clearSelection();

			// select this item
			m_selectorControls[itemId].setSelection( paramId );

			// cursors have ids 0 to 127, objects 128 to 255
			int localId = itemId;
			FormulaTUIOInputMode.TUIOType type = FormulaTUIOInputMode.TUIOType.cursor;
			if ( itemId >= TuioManager.MAX_CURSORS )
			{
				type = FormulaTUIOInputMode.TUIOType.obj;
				localId -= TuioManager.MAX_CURSORS;
			}

			m_inputMode.set( type, localId, (FormulaTUIOInputMode.TUIOParam)paramId );
			LE2.Controller.Command.CommandKeeper.execute( new LE2.Controller.Command.FormulaInputModeCommand( m_inputMode ) );
		}

		// retrieve or update formulas from or to this form
		public List<BaseFormula> Formulas
		{
			get
			{
				return m_inputMode.Formulas;
			}
			set
			{
				m_inputMode.Formulas = value;
				useCurrentConfigFromFormula();
			}
		}

		public FormulaInputModeType InputModeType
		{
			get { return FormulaInputModeType.tuio; }
		}

		public string Name
		{
			get { return m_inputMode.Name; }
		}

		// called just before setting ui visible
		public void use()
		{
			init();
			useCurrentConfigFromFormula();
		}

		public void refreshValues()
		{
			if ( optionsControl.Mode == CURSORS )
			{
				// updating cursor values, if any
				int cursorIdx = 0;
				foreach ( TUIOSelectorControl selectorControl in m_cursorControls )
				{
					var cursor = m_manager.getCursor( cursorIdx );
					if ( cursor != null )
					{
						// Values are percentages. Y is inverted, so a getY of 0.25 is shown as 75.
						selectorControl.setValue( 0, m_manager.isCursorActive( cursorIdx ) ? 100 : 0 );/// present
						selectorControl.setValue( 1, cursor.getX() * 100 );///posX
						selectorControl.setValue( 2, 100 - cursor.getY() * 100 );///posY
					}
					else
					{
						selectorControl.setValue( 0, 0 );
						selectorControl.setValue( 1, 0 );
						selectorControl.setValue( 2, 0 );
					}

					++cursorIdx;
				}
			}
			else
			{
				// updateing objects values, if any
				int objIdx = 0;
				foreach ( TUIOSelectorControl selectorControl in m_objectControls )
				{
					var obj = m_manager.getObject( objIdx );
					if ( obj != null )
					{
						selectorControl.setValue( 0, m_manager.isObjectActive( objIdx ) ? 100 : 0 );/// present
						selectorControl.setValue( 1, obj.getX() * 100 );///posX
						selectorControl.setValue( 2, 100 - obj.getY() * 100 );///posY
						// The angle in radians is divided by 2π to give a percentage, so π is
						// shown as 50.
						selectorControl.setValue( 3, obj.getAngle() / 6.28318531 * 100 );///angle
					}
					else
					{
						selectorControl.setValue( 0, 0 );
						selectorControl.setValue( 1, 0 );
						selectorControl.setValue( 2, 0 );
						selectorControl.setValue( 3, 0 );
					}

					++objIdx;
				}
			}
		}

		// update ui from current formula binding
		private void useCurrentConfigFromFormula()
		{
			// Without a formula, the current selection and options are left unchanged.
			if ( m_inputMode.Formula == null )
				return;

			// desctiv all 256 selctors
			clearSelection();

			// tuio input selected
			if ( m_inputMode.Type != FormulaTUIOInputMode.TUIOType.none )
			{
				// The selectors must exist before m_selectorControls is indexed below.
				init();

				// find index of according item
				int idx = 0;
				if ( m_inputMode.Type == FormulaTUIOInputMode.TUIOType.obj )
				{
					idx = TuioManager.MAX_CURSORS;// object has ids starting at 128->255
					optionsControl.Mode = OBJECTS;
				}
				else
					optionsControl.Mode = CURSORS;

				// Example: object 5 gives selector 128 + 5 = 133.
				idx += m_inputMode.Id;
				m_selectorControls[idx].setSelection( (int)m_inputMode.Param );
				optionsControl.CanSelectValues = true;
			}
			else
			{
				optionsControl.CanSelectValues = false;
			}

			optionsControl.setModel( m_inputMode );
		}

		// desctiv all 256 selectors
		private void clearSelection()
		{
			foreach ( TUIOSelectorControl control in m_selectorControls )
				control.clearSelection();
		}

		// creates the selectors only once
		private void init()
		{
			if ( m_isInitialized )
				return;

			// 128 cursors
			for ( int idx = 0; idx < TuioManager.MAX_CURSORS; ++idx )
			{
				// The 3 and 4 match the value slots refreshValues fills for cursors (present, x,
				// y) and objects (plus angle).
				var selector = new TUIOSelectorControl( idx, idx + 1, 3, this );
				m_selectorControls.Add( selector );
				m_cursorControls.Add( selector );
				cursorList.Children.Add( selector );
			}
			
			// 128 objects
			for ( int idx = 0; idx < TuioManager.MAX_OBJECTS; ++idx )
			{
				var selector = new TUIOSelectorControl( idx + TuioManager.MAX_CURSORS, idx + 1, 4, this );
				m_selectorControls.Add( selector );
				m_objectControls.Add( selector );
				objectList.Children.Add( selector );
			}

			m_isInitialized = true;

		}

		#endregion // config
	}
}
