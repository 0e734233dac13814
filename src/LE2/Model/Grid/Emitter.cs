/*
 * Models one emitter on a grid of cells. It keeps six formulas (power, delay, range, x, y and wave
 * angle) and eight position variables in its own FormulaSystem. Each call to evaluate turns the x
 * and y percent formulas into a cell, can step that cell one at a time toward a nearby target, and
 * then derives power, speed, conservation ratio and the wave angle's cosine and sine. Every
 * position change goes through internalSetPosition, which clamps the cell, asks the
 * EmitterPositionChangeController, writes the result into the variables and raises
 * PositionChanged. Formula errors become RECOVERABLE child events on a status object whose parent
 * is the simulation's status.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;
using LE.Model;

namespace LE2.Model.Grid
{
	public sealed class Emitter : GridItem
	{
		/// <summary>
		/// Status event for a formula error. It passes the formula's Error to the base
		/// runtime_error event and keeps the formula's Guid, so the event can later be cleared
		/// under that same key.
		/// </summary>
		public class FormulaEvent : SubsystemStatus.Event
		{
			public enum EventOrigin
			{
				slider,
				scene,
				emitter
			}

			private EventOrigin m_origin;

			private Guid m_formulaGuid;

			private Emitter m_emitter;

			public EventOrigin Origin => m_origin;

			public Emitter Emitter => m_emitter;

			public Guid FormulaGuid => m_formulaGuid;

			public FormulaEvent(IFormula formula, Emitter emitter)
				: base(SubsystemStatus.EventClass.runtime_error, formula.Error, "")
			{
				m_formulaGuid = formula.Guid;
				m_origin = EventOrigin.emitter;
				m_emitter = emitter;
			}
		}

		public delegate void ColorIndexChangedHandler(Emitter emitter);

		public delegate void DelaySpeedMultChangeHandler(Emitter emitter, Point mult);

		public delegate void DelaySpeedProfileChangeHandler(Emitter emitter, EDelaySpeedProfile profile);

		public delegate void DelaySpeedTransformChangedHandler(Emitter emitter, EDelaySpeedTransform transform);

		public delegate void OnDirectionChangedHandler(EDirections value);

		public delegate void OnPositionChangedHandler(Emitter emitter, IntPoint newValue, IntPoint oldValue);

		public delegate void SelectedChangedHandler(Emitter emitter);

		public delegate void ShaderModeChangeHandler(Emitter emitter, bool active);

		public enum EDelaySpeedTransform
		{
			none,
			minXY,
			maxXY
		}

		public enum EDelaySpeedProfile
		{
			constant,
			accelerating,
			decelerating
		}

		public enum ERangeShape
		{
			Pow,
			Exp,
			Sig,
			Lin,
			Log,
			Fall
		}

		/// <summary>
		/// Each of the eight directions has its own bit, and the diagonals are separate bits rather
		/// than pairs of straight ones: up|left is 0x5, not up_left (0x10). all is 0xFF, the eight
		/// bits together.
		/// </summary>
		[Flags]
		public enum EDirections
		{
			none = 0x0,
			up = 0x1,
			down = 0x2,
			left = 0x4,
			right = 0x8,
			up_left = 0x10,
			up_right = 0x20,
			down_left = 0x40,
			down_right = 0x80,
			all = 0xFF,
			// the names the simulation (compass) and the emitter panel (3x3 buttons) use
			N = up, S = down, W = left, E = right, NW = up_left, NE = up_right, SW = down_left, SE = down_right,
			top_left = up_left, top_mid = up, top_right = up_right, mid_left = left, mid_right = right,
			bot_left = down_left, bot_mid = down, bot_right = down_right
		}

		private ERangeShape m_rangeShape;

		private bool m_interpolatePosition;

		private EDelaySpeedTransform m_delaySpeedTransform;

		/// <summary>
		/// Wave-angle value for which m_waveAngleCos and m_waveAngleSin were last computed. The
		/// starting values (0, cos 1, sin 0) agree with an angle of zero.
		/// </summary>
		private double m_waveAngleOld;

		private bool m_isSelected;

		/// <summary>
		/// True only while evaluatePosition is inside internalSetPosition. It stops the cell from
		/// being written back into the x/y formulas, and it is passed on to the position
		/// controller.
		/// </summary>
		private bool m_isEvaluatingPosition;

		private readonly EmitterSimulation m_simulation;

		private readonly LE.Model.IConsole m_console;

		private readonly EmitterPositionChangeController m_positionController;

		private FormulaSystem m_formulaSystem;

		/// <summary>
		/// The cell is held as x/y (0 to m_maxX or m_maxY) and as percent px/py (0 to 100). The
		/// source.* copies are set to the same values in internalSetPosition.
		/// </summary>
		private VariableFormula m_positionXVar;

		private VariableFormula m_positionYVar;

		private VariableFormula m_positionPXVar;

		private VariableFormula m_positionPYVar;

		private VariableFormula m_sourcePositionXVar;

		private VariableFormula m_sourcePositionYVar;

		private VariableFormula m_sourcePositionPXVar;

		private VariableFormula m_sourcePositionPYVar;

		private BaseFormula m_formula;

		private BaseFormula m_speedFormula;

		private BaseFormula m_conservationRatioFormula;

		private BaseFormula m_positionXFormula;

		private BaseFormula m_positionYFormula;

		private BaseFormula m_waveAngleFormula;

		private double m_speed;

		private double m_conservationRatio;

		private double m_power;

		private double m_waveAngleCos = 1.0;

		private double m_waveAngleSin;

		private bool m_speedMultipliedByParent = true;

		private bool m_shaderMode;

		private EDelaySpeedProfile m_delaySpeedProfile;

		/// <summary>
		/// Interpolation state for each axis. m_startX/Y is the cell stepped to so far, m_incX/Y is
		/// -1, 0 or +1 (0 means not stepping), and m_targetX/Y is the cell being stepped toward.
		/// </summary>
		private int m_startX;

		private int m_startY;

		private int m_incX;

		private int m_incY;

		private int m_targetX;

		private int m_targetY;

		private EDirections m_directions;

		private int m_colorIndex;

		private const double MIN_POSITION = 0.0;

		private const double MAX_POSITION = 100.0;

		/// <summary>
		/// Top of the logical delay range in "s.". evaluate maps the speed formula's 0–100 onto
		/// 0–MAX_SPEED.
		/// </summary>
		public const double MAX_SPEED = 0.232;

		private const double MAX_CONSERVATION = 1.0;

		/// <summary>
		/// Highest valid cell index, which is the simulation size minus one. With a width of 200,
		/// cells run from 0 to 199.
		/// </summary>
		private readonly int m_maxX;

		private readonly int m_maxY;

		/// <summary>
		/// Both components are kept within [0, 1] by the DelaySpeedMult setter. save omits a
		/// component while it is 1.0.
		/// </summary>
		private Point m_delaySpeedMult = new Point(1.0, 1.0);

		private readonly SubsystemStatus m_status = new SubsystemStatus();

		private IntPoint m_position = new IntPoint(0, 0);

		public EmitterSimulation EmitterSimulation => m_simulation;

		/// <summary>
		/// The order matters here. m_maxX/m_maxY and m_formula must be set before initVariables,
		/// which reads them. registerFormulaEvents must come after it, because Formulas needs all
		/// six formulas to exist.
		/// </summary>
		public Emitter(EmitterSimulation simulation, EmitterPositionChangeController positionController, BaseFormula formula)
		{
			m_simulation = simulation;
			m_console = simulation.Console;
			m_positionController = positionController;
			m_formula = formula;
			m_status.Parent = simulation.Status;
			formula.ActAsVariable = true;
			m_maxX = simulation.Width - 1;
			m_maxY = simulation.Height - 1;
			IsSelected = false;
			initVariables();
			registerFormulaEvents();
		}

		/// <summary>
		/// direction, x, y and color are always written. Every other setting is written only when
		/// it differs from its default, and load falls back to a default when it is missing. Each
		/// formula is stored under formulas/formula with its name, so load can match it back.
		/// </summary>
		public void save(XmlNode node)
		{
			try
			{
				XmlHelpers.setChildValue(node, "direction", (double)(int)Direction);
				XmlHelpers.setChildValue(node, "x", (double)Position.X);
				XmlHelpers.setChildValue(node, "y", (double)Position.Y);
				XmlHelpers.setChildValue(node, "color", (double)ColorIndex);
				if (m_shaderMode)
				{
					XmlHelpers.setChildValue(node, "shaderMode", m_shaderMode);
				}
				if (!SpeedMultipliedByParent)
				{
					XmlHelpers.setAttribute(node, "delaySpeedMultByParent", SpeedMultipliedByParent);
				}
				if (m_delaySpeedMult.X != 1.0)
				{
					XmlHelpers.setChildValue(node, "delaySpeedMultX", m_delaySpeedMult.X);
				}
				if (m_delaySpeedMult.Y != 1.0)
				{
					XmlHelpers.setChildValue(node, "delaySpeedMultY", m_delaySpeedMult.Y);
				}
				// Comparing with 0 tests against the first enum member. none, constant and Pow are
				// therefore never written.
				if (m_delaySpeedTransform != 0)
				{
					XmlHelpers.setChildValue(node, "delaySpeedTransform", (double)(int)m_delaySpeedTransform);
				}
				if (m_delaySpeedProfile != 0)
				{
					XmlHelpers.setChildValue(node, "delaySpeedProfile", (double)(int)m_delaySpeedProfile);
				}
				if (m_rangeShape != 0)
				{
					XmlHelpers.setAttribute(node, "rangeShape", m_rangeShape.ToString());
				}
				if (InterpolatePosition)
				{
					XmlHelpers.setAttribute(node, "interpolatePosition", InterpolatePosition);
				}

				XmlNode formulasNode = XmlHelpers.createChild(node, "formulas");
				foreach (BaseFormula formula in Formulas)
				{
					XmlNode formulaNode = XmlHelpers.createChild(formulasNode, "formula");
					XmlHelpers.setChildValue(formulaNode, "name", formula.Name);
					formula.save(formulaNode);
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Error saving emitter", ex);
			}
		}

		/// <summary>
		/// The settings go through their property setters, so their change events fire.
		/// Out-of-range values follow the setters' rules: DelaySpeedMult throws, and the exception
		/// is wrapped here, while an invalid ColorIndex is ignored. A missing optional child keeps
		/// the current value. The two attributes are the exception: they fall back to true and
		/// false.
		/// </summary>
		public IntPoint load(XmlNode node)
		{
			try
			{
				Direction = (EDirections)(int)XmlHelpers.getMandatoryChildAsDouble(node, "direction");
				ColorIndex = XmlHelpers.getOptionalChildAsInt(node, "color", ColorIndex);
				ShaderMode = XmlHelpers.getOptionalChildAsBool(node, "shaderMode", m_shaderMode);
				SpeedMultipliedByParent = XmlHelpers.getOptionalAttributeAsBool(node, "delaySpeedMultByParent", defaultValue: true);
				InterpolatePosition = XmlHelpers.getOptionalAttributeAsBool(node, "interpolatePosition", defaultValue: false);
				DelaySpeedMult = new Point(XmlHelpers.getOptionalChildAsDouble(node, "delaySpeedMultX", m_delaySpeedMult.X), XmlHelpers.getOptionalChildAsDouble(node, "delaySpeedMultY", m_delaySpeedMult.Y));
				DelaySpeedTransform = (EDelaySpeedTransform)XmlHelpers.getOptionalChildAsInt(node, "delaySpeedTransform", (int)m_delaySpeedTransform);
				DelaySpeedProfile = (EDelaySpeedProfile)XmlHelpers.getOptionalChildAsInt(node, "delaySpeedProfile", (int)m_delaySpeedProfile);
				RangeShape = XmlHelpers.getOptionalAttributeAsEnum(node, "rangeShape", m_rangeShape);
				// A true "falloff" child overrides any rangeShape attribute with Fall.
				if (XmlHelpers.getOptionalChildAsBool(node, "falloff", defaultValue: false))
				{
					RangeShape = ERangeShape.Fall;
				}

				// Formulas are matched by name. A saved name that matches none of the six is
				// skipped.
				XmlNode formulasNode = XmlHelpers.getMandatoryChild(node, "formulas");
				List<BaseFormula> formulas = Formulas;
				foreach (XmlNode childNode in formulasNode.ChildNodes)
				{
					string formulaName = XmlHelpers.getMandatoryChildAsString(childNode, "name");
					BaseFormula formula = getFormulaByName(formulaName, formulas);
					if (formula != null)
					{
						formula.load(childNode);
					}
				}
				// Position is read last, after the formulas are loaded. internalSetPosition only
				// writes the cell back into formulas whose ActAsVariable is set, so the loaded
				// formulas decide whether that happens. The returned point is the clamped value
				// from XML, which can differ from Position if the controller adjusts or refuses
				// it.
				IntPoint position = new IntPoint((int)Constants.restrainValue(XmlHelpers.getMandatoryChildAsDouble(node, "x"), 0.0, m_maxX), (int)Constants.restrainValue(XmlHelpers.getMandatoryChildAsDouble(node, "y"), 0.0, m_maxY));
				internalSetPosition(position.X, position.Y);
				return position;
			}
			catch (Exception ex)
			{
				throw new Exception("Error loading emitter", ex);
			}
		}

		/// <summary>
		/// Handlers are removed first so that no new events arrive. Then each formula that is still
		/// in error has its recoverable event cleared, so the parent status does not keep reporting
		/// it.
		/// </summary>
		public void onDelete()
		{
			unregisterFormulaEvents();
			foreach (BaseFormula formula in Formulas)
			{
				if (formula.Error != null)
				{
					Status.onChildEventCleared(formula.Guid, SubsystemStatus.EventLevel.RECOVERABLE);
				}
			}
			EmitterSimulation.onDelete();
		}

		/// <summary>
		/// Mirrors onDelete. Errors still present are re-reported through formula_FormulaError
		/// before the handlers are attached again.
		/// </summary>
		public void restore()
		{
			foreach (BaseFormula formula in Formulas)
			{
				if (formula.Error != null)
				{
					formula_FormulaError(formula);
				}
			}
			EmitterSimulation.restore();
			registerFormulaEvents();
		}

		public event SelectedChangedHandler Selected;

		/// <summary>
		/// Selected is raised only when the value actually changes.
		/// </summary>
		public override bool IsSelected
		{
			get
			{
				return m_isSelected;
			}
			set
			{
				if (value == m_isSelected)
				{
					return;
				}
				m_isSelected = value;
				if (Selected != null)
				{
					Selected(this);
				}
			}
		}

		public event ColorIndexChangedHandler ColorIndexChanged;

		public int ColorIndex
		{
			get
			{
				return m_colorIndex;
			}
			// Only 0 to 4 are accepted. Any other value, such as 5 or -1, is ignored without an
			// event, and so is the current value.
			set
			{
				if (value != m_colorIndex && value >= 0 && value < 5)
				{
					m_colorIndex = value;
					if (this.ColorIndexChanged != null)
					{
						this.ColorIndexChanged(this);
					}
				}
			}
		}

		public BaseFormula Formula => m_formula;

		public BaseFormula ConservationRatioFormula => m_conservationRatioFormula;

		public BaseFormula SpeedFormula => m_speedFormula;

		public BaseFormula WaveAngleFormula => m_waveAngleFormula;

		public BaseFormula PositionXFormula => m_positionXFormula;

		public BaseFormula PositionYFormula => m_positionYFormula;

		public SubsystemStatus Status => m_status;

		public double Power => m_power;

		public double Speed => m_speed;

		public event EventHandler<bool> SpeedMultipliedByParentChanged;

		/// <summary>
		/// When true, evaluate divides the speed formula's value by the parent's time multiplier
		/// before scaling it.
		/// </summary>
		public bool SpeedMultipliedByParent
		{
			get
			{
				return m_speedMultipliedByParent;
			}
			set
			{
				if (m_speedMultipliedByParent != value)
				{
					m_speedMultipliedByParent = value;
					this.SpeedMultipliedByParentChanged?.Invoke(this, m_speedMultipliedByParent);
				}
			}
		}

		public double WaveAngleCos => m_waveAngleCos;

		public double WaveAngleSin => m_waveAngleSin;

		public double ConservationRatio => m_conservationRatio;

		public event EventHandler<ERangeShape> RangeShapeChanged;

		public ERangeShape RangeShape
		{
			get
			{
				return m_rangeShape;
			}
			set
			{
				if (m_rangeShape != value)
				{
					m_rangeShape = value;
					this.RangeShapeChanged?.Invoke(this, value);
				}
			}
		}

		public event ShaderModeChangeHandler ShaderModeChange;

		public bool ShaderMode
		{
			get
			{
				return m_shaderMode;
			}
			// The field, the variable descriptions and the event all change while holding the
			// console lock.
			set
			{
				if (m_shaderMode == value)
				{
					return;
				}
				lock (m_console.LockObject)
				{
					m_shaderMode = value;
					updateFormulasAfterShaderModeChange();
					if (this.ShaderModeChange != null)
					{
						this.ShaderModeChange(this, value);
					}
				}
			}
		}

		public event EventHandler<bool> InterpolatePositionChanged;

		public bool InterpolatePosition
		{
			get
			{
				return m_interpolatePosition;
			}
			set
			{
				if (m_interpolatePosition != value)
				{
					m_interpolatePosition = value;
					this.InterpolatePositionChanged?.Invoke(this, value);
				}
			}
		}

		public event DelaySpeedMultChangeHandler DelaySpeedMultChange;

		public Point DelaySpeedMult
		{
			get
			{
				return m_delaySpeedMult;
			}
			// An equal value returns before the range check. An out-of-range component throws and
			// leaves the old value in place, so 0 and 1 are accepted but 1.01 is not.
			set
			{
				if (m_delaySpeedMult == value)
				{
					return;
				}
				if (value.X < 0.0 || value.X > 1.0 || value.Y < 0.0 || value.Y > 1.0)
				{
					throw new Exception("Delay speed mult must be between 0 and 1");
				}
				m_delaySpeedMult = value;
				if (this.DelaySpeedMultChange != null)
				{
					this.DelaySpeedMultChange(this, m_delaySpeedMult);
				}
			}
		}

		public event DelaySpeedTransformChangedHandler DelaySpeedTransformChanged;

		public EDelaySpeedTransform DelaySpeedTransform
		{
			get
			{
				return m_delaySpeedTransform;
			}
			set
			{
				if (m_delaySpeedTransform != value)
				{
					m_delaySpeedTransform = value;
					this.DelaySpeedTransformChanged?.Invoke(this, value);
				}
			}
		}

		public event DelaySpeedProfileChangeHandler DelaySpeedProfileChange;

		public EDelaySpeedProfile DelaySpeedProfile
		{
			get
			{
				return m_delaySpeedProfile;
			}
			set
			{
				if (m_delaySpeedProfile != value)
				{
					m_delaySpeedProfile = value;
					if (this.DelaySpeedProfileChange != null)
					{
						this.DelaySpeedProfileChange(this, m_delaySpeedProfile);
					}
				}
			}
		}

		public event OnDirectionChangedHandler DirectionChanged;

		public EDirections Direction
		{
			get
			{
				return m_directions;
			}
			// Unlike the other setters, this one raises DirectionChanged on every assignment, even
			// when the value is the same.
			set
			{
				m_directions = value;
				if (this.DirectionChanged != null)
				{
					this.DirectionChanged(value);
				}
			}
		}

		public event OnPositionChangedHandler PositionChanged;

		public override IntPoint Position
		{
			get
			{
				return m_position;
			}
			// If an axis's formula is not acting as a variable, that axis keeps its current
			// coordinate. If neither axis is, the assignment is ignored entirely. Example: with x
			// locked at 12, setting (30, 40) moves the emitter to (12, 40).
			set
			{
				if (!CanManuallyChangePositionX && !CanManuallyChangePositionY)
				{
					return;
				}
				if (!CanManuallyChangePositionX)
				{
					value.X = m_position.X;
				}
				if (!CanManuallyChangePositionY)
				{
					value.Y = m_position.Y;
				}
				lock (m_console.LockObject)
				{
					internalSetPosition(value.X, value.Y);
				}
			}
		}

		/// <summary>
		/// Manual moves on an axis are allowed only while its formula has ActAsVariable set.
		/// initVariables sets it on both.
		/// </summary>
		public override bool CanManuallyChangePositionX => m_positionXFormula.ActAsVariable;

		public override bool CanManuallyChangePositionY => m_positionYFormula.ActAsVariable;

		public bool CanManuallyChangeRange => m_conservationRatioFormula.ActAsVariable;

		public bool CanManuallyChangeWaveAngle => m_waveAngleFormula.ActAsVariable;

		/// <summary>
		/// A new list is built on each call, in a fixed order: power, range, speed, x, y, wave
		/// angle. Changing the list does not affect the emitter.
		/// </summary>
		public List<BaseFormula> Formulas => new List<BaseFormula>
		{
			m_formula,
			m_conservationRatioFormula,
			m_speedFormula,
			m_positionXFormula,
			m_positionYFormula,
			m_waveAngleFormula
		};

		public event EventHandler<double> WaveAngleChanged;

		/// <summary>
		/// Call once per tick. The position is evaluated first, so the position variables are
		/// already updated when the other formulas are evaluated.
		/// </summary>
		public void evaluate(double parentTimeMultiplier)
		{
			evaluatePosition();
			m_formula.evaluate();
			m_speedFormula.evaluate();
			m_conservationRatioFormula.evaluate();
			m_waveAngleFormula.evaluate();
			// The cosine and sine are recomputed, and WaveAngleChanged raised, only when the angle
			// moves by more than 0.01. The value is a percent of a full turn: 25 gives 0.25·2π =
			// π/2, so cos is 0 and sin is 1.
			if (Math.Abs(m_waveAngleFormula.Value - m_waveAngleOld) > 0.01)
			{
				m_waveAngleOld = m_waveAngleFormula.Value;
				m_waveAngleCos = Math.Cos(m_waveAngleFormula.Value / 100.0 * 2.0 * Math.PI);
				m_waveAngleSin = Math.Sin(m_waveAngleFormula.Value / 100.0 * 2.0 * Math.PI);
				this.WaveAngleChanged?.Invoke(this, m_waveAngleFormula.Value);
			}
			m_power = m_formula.Value;
			// With the flag on, a formula value of 50 and a multiplier of 2 pass 25 to
			// Constants.scale. A multiplier of 0 gives +∞ under double division.
			m_speed = Constants.scale(m_speedMultipliedByParent ? (m_speedFormula.Value / parentTimeMultiplier) : m_speedFormula.Value, 0.0, 100.0, 0.0, MAX_SPEED);
			m_conservationRatio = Constants.scale(m_conservationRatioFormula.Value, 0.0, 100.0, 0.0, MAX_CONSERVATION);
		}

		/// <summary>
		/// string.Equals is ordinal and case-sensitive. The first match is returned, or null if
		/// none matches.
		/// </summary>
		private BaseFormula getFormulaByName(string name, List<BaseFormula> formulas)
		{
			foreach (BaseFormula formula in formulas)
			{
				if (string.Equals(formula.Name, name))
				{
					return formula;
				}
			}
			return null;
		}

		/// <summary>
		/// Converts percent to a cell by dividing by the width of one cell in percent and
		/// truncating. With 200 columns a cell is 0.5%, so 37.3 becomes 74.6 and then 74. 100 gives
		/// 200, which internalSetPosition clamps to 199.
		/// </summary>
		private void evaluatePosition()
		{
			PositionXFormula.evaluate();
			PositionYFormula.evaluate();
			int x = (int)(PositionXFormula.Value / (100.0 / (double)(m_maxX + 1)));
			int y = (int)(PositionYFormula.Value / (100.0 / (double)(m_maxY + 1)));
			// When an axis's new cell is 2 to 6 cells away, the emitter moves one cell per call
			// toward it. A jump of 7 or more cancels stepping and lands directly. A distance of 0
			// or 1 leaves any stepping that is under way.
			if (m_interpolatePosition)
			{
				int distanceX = Math.Abs(x - Position.X);
				if (distanceX > 1)
				{
					if (distanceX < 7)
					{
						// A new target restarts stepping from the current Position. Example: going
						// from 10 to 14 sets inc to +1 and gives 11, 12, 13 and then 14 over four
						// calls, after which inc returns to 0.
						if (m_incX == 0 || x != m_targetX)
						{
							m_startX = Position.X;
							m_targetX = x;
							m_incX = Math.Sign(x - Position.X);
						}
					}
					else
					{
						m_incX = 0;
					}
				}
				// m_startX advances by its own count rather than by reading Position back.
				if (m_incX != 0)
				{
					x = m_startX + m_incX;
					m_startX += m_incX;
					if ((m_incX > 0 && x >= m_targetX) || (m_incX < 0 && x <= m_targetX))
					{
						m_incX = 0;
						x = m_targetX;
					}
				}
				int distanceY = Math.Abs(y - Position.Y);
				if (distanceY > 1)
				{
					if (distanceY < 7)
					{
						if (m_incY == 0 || y != m_targetY)
						{
							m_startY = Position.Y;
							m_targetY = y;
							m_incY = Math.Sign(y - Position.Y);
						}
					}
					else
					{
						m_incY = 0;
					}
				}
				if (m_incY != 0)
				{
					y = m_startY + m_incY;
					m_startY += m_incY;
					if ((m_incY > 0 && y >= m_targetY) || (m_incY < 0 && y <= m_targetY))
					{
						m_incY = 0;
						y = m_targetY;
					}
				}
			}
			// The flag brackets this call only, so internalSetPosition treats it as formula-driven
			// and does not write the cell back into the x/y formulas.
			m_isEvaluatingPosition = true;
			internalSetPosition(x, y);
			m_isEvaluatingPosition = false;
		}

		/// <summary>
		/// Clamps each axis to the grid, so -3 becomes 0 and m_maxX + 5 becomes m_maxX.
		/// </summary>
		private void internalSetPosition(int x, int y)
		{
			if (x < 0)
			{
				x = 0;
			}
			else if (x > m_maxX)
			{
				x = m_maxX;
			}
			if (y < 0)
			{
				y = 0;
			}
			else if (y > m_maxY)
			{
				y = m_maxY;
			}
			// Even when the cell is unchanged, an evaluation still refreshes the percent
			// variables. This matters because the percent can move inside one cell, for example
			// from 37.3 to 37.5, both in cell 74. No event is raised in this case.
			if (x == Position.X && y == Position.Y)
			{
				if (m_isEvaluatingPosition)
				{
					m_sourcePositionPXVar.Value = m_positionXFormula.Value;
					m_sourcePositionPYVar.Value = m_positionYFormula.Value;
					m_positionPXVar.Value = m_positionXFormula.Value;
					m_positionPYVar.Value = m_positionYFormula.Value;
				}
				return;
			}
			IntPoint newPosition = new IntPoint(x, y);
			// The controller may adjust newPosition through ref or refuse the move. On refusal,
			// nothing here changes.
			if (!m_positionController.trySetEmitterPosition(this, ref newPosition, m_isEvaluatingPosition))
			{
				return;
			}
			IntPoint oldPosition = m_position;
			m_position = newPosition;
			// For a manual or loaded move, the cell is converted back to a percent and stored in
			// each axis formula that acts as a variable. This keeps the next evaluatePosition from
			// pulling the emitter back.
			if (!m_isEvaluatingPosition)
			{
				if (CanManuallyChangePositionX)
				{
					m_positionXFormula.Value = Constants.scaleToPercentRange(newPosition.X, 0.0, m_maxX);
				}
				if (CanManuallyChangePositionY)
				{
					m_positionYFormula.Value = Constants.scaleToPercentRange(newPosition.Y, 0.0, m_maxY);
				}
			}
			// All eight variables are updated before PositionChanged fires, so handlers see
			// consistent values.
			m_positionXVar.Value = newPosition.X;
			m_positionYVar.Value = newPosition.Y;
			m_positionPXVar.Value = m_positionXFormula.Value;
			m_positionPYVar.Value = m_positionYFormula.Value;
			m_sourcePositionXVar.Value = newPosition.X;
			m_sourcePositionYVar.Value = newPosition.Y;
			m_sourcePositionPXVar.Value = m_positionXFormula.Value;
			m_sourcePositionPYVar.Value = m_positionYFormula.Value;
			if (this.PositionChanged != null)
			{
				this.PositionChanged(this, newPosition, oldPosition);
			}
		}

		/// <summary>
		/// The eight annotation-scope variables and the six formulas are all registered in one
		/// FormulaSystem. Each hidden formula works in 0–100 through setMinMax, while its Logical
		/// range is 0–0.232 s. for delay, 0–100 for range, and 0–360° for wave angle.
		/// </summary>
		private void initVariables()
		{
			m_positionXVar = new VariableFormula("x")
			{
				ScopeLevel = VariableFormula.EScopeLevel.annotation
			};
			m_positionXVar.setMinMax(0.0, m_maxX);
			m_positionYVar = new VariableFormula("y")
			{
				ScopeLevel = VariableFormula.EScopeLevel.annotation
			};
			m_positionYVar.setMinMax(0.0, m_maxY);
			m_positionPXVar = new VariableFormula("px")
			{
				ScopeLevel = VariableFormula.EScopeLevel.annotation
			};
			m_positionPXVar.setMinMax(0.0, 100.0);
			m_positionPYVar = new VariableFormula("py")
			{
				ScopeLevel = VariableFormula.EScopeLevel.annotation
			};
			m_positionPYVar.setMinMax(0.0, 100.0);
			m_sourcePositionXVar = new VariableFormula("source.x")
			{
				ScopeLevel = VariableFormula.EScopeLevel.annotation
			};
			m_sourcePositionXVar.setMinMax(0.0, m_maxX);
			m_sourcePositionYVar = new VariableFormula("source.y")
			{
				ScopeLevel = VariableFormula.EScopeLevel.annotation
			};
			m_sourcePositionYVar.setMinMax(0.0, m_maxY);
			m_sourcePositionPXVar = new VariableFormula("source.px")
			{
				ScopeLevel = VariableFormula.EScopeLevel.annotation
			};
			m_sourcePositionPXVar.setMinMax(0.0, 100.0);
			m_sourcePositionPYVar = new VariableFormula("source.py")
			{
				ScopeLevel = VariableFormula.EScopeLevel.annotation
			};
			m_sourcePositionPYVar.setMinMax(0.0, 100.0);
			m_formulaSystem = new FormulaSystem();
			m_formulaSystem.addFormula(m_positionXVar);
			m_formulaSystem.addFormula(m_positionYVar);
			m_formulaSystem.addFormula(m_positionPXVar);
			m_formulaSystem.addFormula(m_positionPYVar);
			m_formulaSystem.addFormula(m_sourcePositionXVar);
			m_formulaSystem.addFormula(m_sourcePositionYVar);
			m_formulaSystem.addFormula(m_sourcePositionPXVar);
			m_formulaSystem.addFormula(m_sourcePositionPYVar);
			m_formula.Name = "internalEmitter";
			m_formula.LogicalName = "power";
			// The power formula's parser gets a constant named "inactive" equal to
			// double.MinValue.
			m_formula.getParser().defineConst("inactive", double.MinValue);
			m_speedFormula = m_simulation.newHiddenFormula();
			m_speedFormula.Name = "emitterspeed";
			m_speedFormula.LogicalName = "delay";
			m_speedFormula.setMinMax(0.0, 100.0);
			m_speedFormula.ActAsVariable = true;
			m_speedFormula.LogicalMinimum = 0.0;
			m_speedFormula.LogicalMaximum = MAX_SPEED;
			m_speedFormula.LogicalUnit = "s.";
			m_conservationRatioFormula = m_simulation.newHiddenFormula();
			m_conservationRatioFormula.Name = "emitterconservationratio";
			m_conservationRatioFormula.LogicalName = "range";
			m_conservationRatioFormula.setMinMax(0.0, 100.0);
			m_conservationRatioFormula.ActAsVariable = true;
			m_conservationRatioFormula.LogicalMinimum = 0.0;
			m_conservationRatioFormula.LogicalMaximum = 100.0;
			m_positionXFormula = m_simulation.newHiddenFormula();
			m_positionXFormula.Name = "positionX";
			m_positionXFormula.LogicalName = "x";
			m_positionXFormula.setMinMax(MIN_POSITION, MAX_POSITION);
			m_positionXFormula.ActAsVariable = true;
			m_positionXFormula.LogicalMinimum = MIN_POSITION;
			m_positionXFormula.LogicalMaximum = MAX_POSITION;
			m_positionYFormula = m_simulation.newHiddenFormula();
			m_positionYFormula.Name = "positionY";
			m_positionYFormula.LogicalName = "y";
			m_positionYFormula.setMinMax(MIN_POSITION, MAX_POSITION);
			m_positionYFormula.ActAsVariable = true;
			m_positionYFormula.LogicalMinimum = MIN_POSITION;
			m_positionYFormula.LogicalMaximum = MAX_POSITION;
			m_waveAngleFormula = m_simulation.newHiddenFormula();
			m_waveAngleFormula.Name = "waveAngle";
			m_waveAngleFormula.LogicalName = "wave angle";
			m_waveAngleFormula.setMinMax(0.0, 100.0);
			m_waveAngleFormula.ActAsVariable = true;
			m_waveAngleFormula.LogicalMinimum = 0.0;
			m_waveAngleFormula.LogicalMaximum = 360.0;
			m_waveAngleFormula.LogicalUnit = "°";
			m_formulaSystem.addFormula(m_formula);
			m_formulaSystem.addFormula(m_conservationRatioFormula);
			m_formulaSystem.addFormula(m_speedFormula);
			m_formulaSystem.addFormula(m_positionXFormula);
			m_formulaSystem.addFormula(m_positionYFormula);
			m_formulaSystem.addFormula(m_waveAngleFormula);
			updateFormulasAfterShaderModeChange();
		}

		/// <summary>
		/// Removing the handlers first means the constructor followed by restore does not attach
		/// them twice. In C#, removing a handler that is not attached does nothing.
		/// </summary>
		private void registerFormulaEvents()
		{
			unregisterFormulaEvents();
			foreach (BaseFormula formula in Formulas)
			{
				formula.FormulaChange += formula_FormulaChange;
				formula.FormulaError += formula_FormulaError;
			}
		}

		private void unregisterFormulaEvents()
		{
			foreach (BaseFormula formula in Formulas)
			{
				formula.FormulaChange -= formula_FormulaChange;
				formula.FormulaError -= formula_FormulaError;
			}
		}

		/// <summary>
		/// Only the variable descriptions change. In shader mode, x, y, px and py describe the
		/// cell. Otherwise they describe the source and are called shortcuts for source.*, whose
		/// own descriptions are the same in both modes.
		/// </summary>
		private void updateFormulasAfterShaderModeChange()
		{
			if (ShaderMode)
			{
				m_positionXVar.Description = $"Cell x position. From 0(left) to {m_maxX}(right).";
				m_positionYVar.Description = $"Cell y position. From 0(bottom) to {m_maxY}(top).";
				m_positionPXVar.Description = "Percent cell x position. From 0%(left) to 100%(right).";
				m_positionPYVar.Description = "Percent cell y position. From 0%(bottom) to 100%(top).";
			}
			else
			{
				m_positionXVar.Description = $"Absolute source x position. From 0(left) to {m_maxX}(right). Shortcut for source.x.";
				m_positionYVar.Description = $"Absolute source y position. From 0(bottom) to {m_maxY}(top). Shortcut for source.y.";
				m_positionPXVar.Description = "Percent source x position. From 0%(left) to 100%(right). Shortcut for source.px.";
				m_positionPYVar.Description = "Percent source y position. From 0%(bottom) to 100%(top). Shortcut for source.py.";
			}
			m_sourcePositionXVar.Description = $"Absolute source x position. From 0(left) to {m_maxX}(right).";
			m_sourcePositionYVar.Description = $"Absolute source y position. From 0(bottom) to {m_maxY}(top).";
			m_sourcePositionPXVar.Description = "Percent source x position. From 0%(left) to 100%(right).";
			m_sourcePositionPYVar.Description = "Percent source y position. From 0%(bottom) to 100%(top).";
		}

		/// <summary>
		/// An error-free change clears that formula's recoverable event, keyed by its Guid.
		/// </summary>
		private void formula_FormulaChange(IFormula formula)
		{
			if (formula.Error == null)
			{
				Status.onChildEventCleared(formula.Guid, SubsystemStatus.EventLevel.RECOVERABLE);
			}
		}

		/// <summary>
		/// Reported under the formula's Guid, so a later error-free change to the same formula
		/// clears this event.
		/// </summary>
		private void formula_FormulaError(IFormula formula)
		{
			FormulaEvent formulaEvent = new FormulaEvent(formula, this);
			formulaEvent.Level = SubsystemStatus.EventLevel.RECOVERABLE;
			Status.onChildEvent(formula.Guid, formulaEvent);
		}
	}
}
