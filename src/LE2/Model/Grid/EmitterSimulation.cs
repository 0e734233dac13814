#if WITH_GRID_SIMULATION

using LE.Model;
using LE2.Model.Grid;
using System;

using System.Linq;
using System.Windows;

namespace LE2.Model.Grid
{

    public sealed class EmitterSimulation
    {
        private readonly GridSimulation m_simulation;
        private readonly SubsystemStatus m_status = new SubsystemStatus();
        private readonly FormulaSystem m_formulaSystem = new FormulaSystem();
        private EmitterSimulationSquare[] m_activeSquares = new EmitterSimulationSquare[0];

        private bool m_shaderMode;
        private bool m_needToComputeActiveSquares;
        private bool m_needToUpdateSquares;
        private bool m_needToUpdateShaderMode;
        private bool m_needToSyncFormulas;

        private readonly int m_width;
        private readonly int m_height;
        private readonly double m_maxDistance;

        private int m_manualMovingInitialCountdown;
        private int m_manualMovingCountdown = -1;

        private readonly Emitter m_emitter;
        private double m_maxEmitterSpeed;
        private IntPoint m_lastEmitterPos;
        private double m_lastEmitterConservationRatio;
        private double m_lastEmitterSpeed;

        private bool m_isXFixed = true;
        private bool m_isYFixed = true;
        private bool m_canManuallyChangeWaveAngle = true;
        private bool m_canManuallyChangeRange = true;

        private double[] m_shaderModeResults;

        private readonly IConsole m_console;

        public EmitterSimulation(GridSimulation simulation)
        {
            this.m_simulation = simulation;
            this.m_console = simulation.Console;
            this.m_width = simulation.Width;
            this.m_height = simulation.Height;
            this.m_maxDistance = Math.Sqrt(this.m_width * this.m_width + this.m_height * this.m_height);

            this.m_status.Parent = simulation.Status;
            this.m_formulaSystem.beginUpdate();

            foreach (var f in this.m_simulation.Formulas)
            {
                this.m_formulaSystem.addFormula(f, false);
            }

            var powerFormula = this.newHiddenFormula();
            this.m_emitter = new Emitter(this, simulation, powerFormula);
            this.m_lastEmitterPos = this.m_emitter.Position;

            this.m_emitter.DirectionChanged += this.m_emitter_DirectionChanged;
            this.m_emitter.PositionChanged += this.m_emitter_PositionChanged;
            this.m_emitter.RangeShapeChanged += this.m_emitter_RangeShapeChanged;
            this.m_emitter.ShaderModeChange += this.m_emitter_ShaderModeChange;
            this.m_emitter.DelaySpeedMultChange += this.m_emitter_DelaySpeedMultChange;
            this.m_emitter.DelaySpeedTransformChanged += this.m_emitter_DelaySpeedTransformChanged;
            this.m_emitter.DelaySpeedProfileChange += this.m_emitter_DelaySpeedProfileChange;
            this.m_emitter.Formula.FormulaChange += this.Formula_FormulaChange;
            this.m_emitter.WaveAngleChanged += this.Emitter_WaveAngleChanged;

            EmitterSimulationSquare.ensureArraysLargeEnough(simulation.Width, simulation.Height);

            this.m_manualMovingInitialCountdown = (int)(this.m_simulation.Console.SimulationFramesPerSecond / 1.5);

            m_formulaSystem.endUpdate();
            this.m_needToComputeActiveSquares = true;
        }

        private void Emitter_WaveAngleChanged(object sender, double e)
        {
            this.m_needToUpdateSquares = true;

            if (this.Emitter.CanManuallyChangeWaveAngle || this.m_canManuallyChangeWaveAngle)
            {
                this.m_canManuallyChangeWaveAngle = this.Emitter.CanManuallyChangeWaveAngle;
                this.m_needToComputeActiveSquares = true;
            }
        }

        public void onDelete()
        {
            if (this.m_emitter.ShaderMode)
            {
                this.m_shaderModeResults = null;
                this.m_emitter.Formula.getParser().deleteArray();
            }
        }

        public void restore()
        {
            if (this.m_emitter.ShaderMode && this.m_shaderModeResults == null)
            {
                this.createParserArrayForShaderMode();
            }
        }


        public BaseFormula newHiddenFormula()
        {
            var f = this.m_simulation.newFormula("");
            f.Hidden = true;
            this.m_formulaSystem.addFormula(f);
            return f;
        }

        public void releaseHiddenFormula(BaseFormula formula)
        {
        }

        public SubsystemStatus Status
        {
            get
            {
                return this.m_status;
            }
        }

        public IConsole Console
        {
            get
            {
                return this.m_console;
            }
        }

        public Emitter Emitter
        {
            get
            {
                return this.m_emitter;
            }
        }

        public int Width
        {
            get
            {
                return this.m_width;
            }
        }

        public int Height
        {
            get
            {
                return this.m_height;
            }
        }

        public double MaxDistance
        {
            get
            {
                return this.m_maxDistance;
            }
        }

        public void preEvaluate()
        {
            if (this.m_needToComputeActiveSquares)
            {
                this.m_needToComputeActiveSquares = false;
                this.computeActiveSquares();
                this.m_needToUpdateSquares = true;
                if (this.m_manualMovingCountdown <= 0)
                {
                    if (this.m_shaderMode)
                    {
                        this.createParserArrayForShaderMode();
                    }
                }
            }

            if (this.m_manualMovingCountdown > 0)
            {
                this.m_manualMovingCountdown--;
                if (this.m_manualMovingCountdown == 0)
                {
                    if (this.m_shaderMode)
                    {
                        this.createParserArrayForShaderMode();
                    }
                }
            }

            if (this.m_needToUpdateShaderMode)
            {
                this.m_needToUpdateShaderMode = false;
                this.updateShaderMode();
            }
        }

        public void evaluate(GridSimulationResultBuffer resultBuffer, double parentTimeMultiplier)
        {
            this.m_emitter.evaluate(parentTimeMultiplier);

            double emitterSpeed = this.m_emitter.Speed;
            if (emitterSpeed > this.m_maxEmitterSpeed)
            {
                emitterSpeed = this.m_maxEmitterSpeed;
            }

            bool shaderMode = this.m_shaderMode;

            bool conservationRatioChanged = this.m_lastEmitterConservationRatio != this.m_emitter.ConservationRatio;
            this.m_lastEmitterConservationRatio = this.m_emitter.ConservationRatio;
            if (conservationRatioChanged)
            {
                if (this.Emitter.CanManuallyChangeRange || this.m_canManuallyChangeRange)
                {
                    this.m_canManuallyChangeRange = this.Emitter.CanManuallyChangeRange;
                    this.m_needToComputeActiveSquares = true;
                }
            }

            bool emitterSpeedChanged = Math.Abs(this.m_lastEmitterSpeed - emitterSpeed) > 0.01;
            this.m_lastEmitterSpeed = emitterSpeed;

            if (this.m_needToUpdateSquares)
            {
                this.m_needToUpdateShaderMode = this.m_emitter.ShaderMode || this.m_shaderMode != this.m_emitter.ShaderMode;
                this.m_needToUpdateSquares = false;
                conservationRatioChanged = false;
                this.updateSquaresOnEmitterChange(emitterSpeedChanged);
                emitterSpeedChanged = false;
            }

            if (emitterSpeedChanged)
            {
                this.evaluateAsNotActivated();
            }

            double emitterSpeedTimesFPS = emitterSpeed * this.m_console.SimulationFramesPerSecond;
            if (shaderMode && this.m_emitter.Formula.InputModeData.Mode != FormulaInputModeType.manual)
            {
                if (this.m_emitter.Formula.Error == null)
                {
                    if (this.m_shaderModeResults != null)
                    {
                        this.m_emitter.Formula.getParser().evaluateArray(this.m_shaderModeResults);

                        int len = Math.Min(this.m_activeSquares.Length, this.m_shaderModeResults.Length);
                        for (int i = 0; i < len; i++)
                        {
                            var square = this.m_activeSquares[i];
                            if (square.m_isRadiated)
                            {
                                if (conservationRatioChanged)
                                {
                                    square.updateConservationRatioExpDistance(this.m_emitter);
                                }
                                if (square.m_computedConservationRatio > 0 && this.m_shaderModeResults[i] != double.MinValue)
                                {
                                    square.evaluate(resultBuffer, this.m_shaderModeResults[i], emitterSpeedTimesFPS);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                double emitterValue = this.m_emitter.Power;
                if (emitterValue != double.MinValue)
                {
                    for (int i = 0; i < this.m_activeSquares.Length; i++)
                    {
                        var square = this.m_activeSquares[i];
                        if (square.m_isRadiated)
                        {
                            if (conservationRatioChanged)
                            {
                                square.updateConservationRatioExpDistance(this.m_emitter);
                            }
                            if (square.m_computedConservationRatio > 0)
                            {
                                square.evaluate(resultBuffer, emitterValue, emitterSpeedTimesFPS);
                            }
                        }
                    }
                }
            }

            this.m_lastEmitterPos = this.m_emitter.Position;
        }

        public void evaluateAsNotActivated()
        {
            int len = this.m_activeSquares.Length;
            for (int i = 0; i < len; i++)
            {
                this.m_activeSquares[i].evaluateAsNotActivated();
            }
        }

        public void registerExternalFormula(IFormula formula)
        {
            this.m_formulaSystem.addFormula(formula);
        }

        public void unregisterExternalFormula(IFormula formula)
        {
            this.m_formulaSystem.removeFormula(formula);
        }

        private void m_emitter_PositionChanged(Emitter emitter, IntPoint newValue, IntPoint oldValue)
        {
            this.m_needToUpdateSquares = true;

            if (emitter.CanManuallyChangePositionX != this.m_isXFixed ||
                emitter.CanManuallyChangePositionY != this.m_isYFixed ||
                (this.m_isXFixed && newValue.X != oldValue.X) ||
                (this.m_isYFixed && newValue.Y != oldValue.Y))
            {
                if (this.isFixedEmitter() ||
                    emitter.CanManuallyChangePositionX != this.m_isXFixed ||
                    emitter.CanManuallyChangePositionY != this.m_isYFixed)
                {
                    this.m_needToComputeActiveSquares = true;
                }

                if (this.Emitter.Direction != Emitter.EDirections.all && !this.m_needToComputeActiveSquares)
                {
                    this.m_needToComputeActiveSquares = true;
                    this.m_manualMovingCountdown = this.m_manualMovingInitialCountdown;
                }
                else
                {
                    this.m_isXFixed = emitter.CanManuallyChangePositionX;
                    this.m_isYFixed = emitter.CanManuallyChangePositionY;
                }
            }
        }

        private void m_emitter_DirectionChanged(Emitter.EDirections value)
        {
            this.m_needToComputeActiveSquares = true;
            this.m_needToUpdateSquares = true;
            this.m_needToSyncFormulas = true;
        }

        private void m_emitter_ShaderModeChange(Emitter emitter, bool active)
        {
            this.m_needToUpdateShaderMode = true;
            this.m_needToSyncFormulas = true;
        }

        private void m_emitter_RangeShapeChanged(object sender, Emitter.ERangeShape e)
        {
            if (this.isFixedEmitter())
            {
                this.m_needToComputeActiveSquares = true;
            }
            this.m_needToUpdateSquares = true;
            this.resetSquaresAfterConfigChange();
        }

        private void m_emitter_DelaySpeedMultChange(Emitter emitter, System.Windows.Point mult)
        {
            if (this.isFixedEmitter())
            {
                this.m_needToComputeActiveSquares = true;
            }
            this.m_needToUpdateSquares = true;
            this.resetSquaresAfterConfigChange();
        }

        private void m_emitter_DelaySpeedTransformChanged(Emitter emitter, Emitter.EDelaySpeedTransform transform)
        {
            if (this.isFixedEmitter())
            {
                this.m_needToComputeActiveSquares = true;
            }
            this.m_needToUpdateSquares = true;
            this.resetSquaresAfterConfigChange();
        }

        private void m_emitter_DelaySpeedProfileChange(Emitter emitter, Emitter.EDelaySpeedProfile profile)
        {
            this.m_needToUpdateSquares = true;
            this.resetSquaresAfterConfigChange();
        }


        private void resetSquaresAfterConfigChange()
        {
            this.m_lastEmitterSpeed = double.MinValue;
            // squares data will be reset when evaluateAsNotActivated is called
        }

        private void updateSquaresOnEmitterChange(bool emitterSpeedChanged)
        {
            bool isPositionSignificantlyChanged = Math.Abs(this.m_lastEmitterPos.X - this.m_emitter.Position.X) > 5 ||
                        Math.Abs(this.m_lastEmitterPos.Y - this.m_emitter.Position.Y) > 5;
            isPositionSignificantlyChanged |= emitterSpeedChanged;


            double angleCos = this.m_emitter.WaveAngleCos;
            double angleSin = this.m_emitter.WaveAngleSin;
            if (angleCos == 1 && angleSin == 0)
            {
                foreach (var square in this.m_activeSquares)
                {
                    square.updateIsRadiated(this.m_emitter);
                    square.updateDistanceToEmitterVar(this.m_emitter, isPositionSignificantlyChanged);
                }
            }
            else
            {
                foreach (var square in this.m_activeSquares)
                {
                    square.updateIsRadiated(this.m_emitter);
                    square.updateDistanceToEmitterVar(this.m_emitter, isPositionSignificantlyChanged, angleCos, angleSin);
                }
            }
        }

        private void updateShaderMode()
        {
            if (this.m_emitter.ShaderMode != this.m_shaderMode)
            {
                if (this.m_emitter.ShaderMode)
                {
                    this.m_needToSyncFormulas = false;
                    this.createParserArrayForShaderMode();
                }
                else
                {
                    this.m_emitter.Formula.getParser().deleteArray();
                }
            }
            this.m_shaderMode = this.m_emitter.ShaderMode;
            if (this.m_needToSyncFormulas)
            {
                this.m_needToSyncFormulas = false;
                if (this.m_shaderMode)
                {
                    if (this.Emitter.Formula.Error == null)
                    {
                        this.Emitter.Formula.recompile();
                    }
                }
            }
        }

        private void Formula_FormulaChange(IFormula formula)
        {
            this.compileParserArrayForShaderMode();
        }

        private void compileParserArrayForShaderMode()
        {
            if (this.m_emitter.ShaderMode && this.m_emitter.Formula.Error == null)
            {
                try
                {
                    this.m_emitter.Formula.getParser().compileArray();
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("MTPARSINGEXCEP_NeedToRecreateArray"))
                    {
                        this.createParserArrayForShaderMode();
                    }
                }
            }
        }

        private void computeActiveSquares()
        {
            var isNoneDirection = this.Emitter.Direction == Emitter.EDirections.none;
            this.m_isXFixed = this.Emitter.CanManuallyChangePositionX;
            this.m_isYFixed = this.Emitter.CanManuallyChangePositionY;
            if (isNoneDirection && this.m_isXFixed && this.m_isYFixed)
            {
                this.updateIsRadiatedActiveSquares();

                this.m_activeSquares = new EmitterSimulationSquare[]{
                    new EmitterSimulationSquare(this.Emitter, this.Emitter.Position)
                };
            }
            else
            {
                int x = this.Emitter.Position.X;
                int y = this.Emitter.Position.Y;
                var rect = new Rect(new Point(x, y), new Point(x, y));
                if ((!this.m_isXFixed && !this.m_isYFixed) || this.Emitter.Direction == Emitter.EDirections.all)
                {
                    rect = new Rect(0, 0, this.m_width - 1, this.m_height - 1);
                }
                else
                {
                    if ((this.Emitter.Direction & Emitter.EDirections.N) > 0)
                    {
                        rect.Union(new Point(x, 0));
                        if (!this.m_isXFixed)
                        {
                            rect.Union(new Rect(new Point(0, 0), new Point(this.m_width - 1, y)));
                        }
                        if (!this.m_isYFixed)
                        {
                            rect.Union(new Point(x, this.m_height - 1));
                        }
                    }
                    if ((this.Emitter.Direction & Emitter.EDirections.S) > 0)
                    {
                        rect.Union(new Point(x, this.m_height - 1));
                        if (!this.m_isXFixed)
                        {
                            rect.Union(new Rect(new Point(0, y), new Point(this.m_width - 1, this.m_height - 1)));
                        }
                        if (!this.m_isYFixed)
                        {
                            rect.Union(new Point(x, 0));
                        }
                    }
                    if ((this.Emitter.Direction & Emitter.EDirections.E) > 0)
                    {
                        rect.Union(new Point(this.m_width - 1, y));
                        if (!this.m_isXFixed)
                        {
                            rect.Union(new Point(0, y));
                        }
                        if (!this.m_isYFixed)
                        {
                            rect.Union(new Rect(new Point(x, 0), new Point(this.m_width - 1, this.m_height - 1)));
                        }
                    }
                    if ((this.Emitter.Direction & Emitter.EDirections.W) > 0)
                    {
                        rect.Union(new Point(0, y));
                        if (!this.m_isXFixed)
                        {
                            rect.Union(new Point(this.m_width - 1, y));
                        }
                        if (!this.m_isYFixed)
                        {
                            rect.Union(new Rect(new Point(0, 0), new Point(x, this.m_height - 1)));
                        }
                    }
                    if ((this.Emitter.Direction & Emitter.EDirections.NE) > 0)
                    {
                        rect.Union(new Point(this.m_width - 1, 0));
                        if (!this.m_isXFixed)
                        {
                            rect.Union(new Point(1, 0));
                            rect.Union(new Point(0, y));
                        }
                        if (!this.m_isYFixed)
                        {
                            rect.Union(new Point(this.m_width - 1, this.m_height - 2));
                            rect.Union(new Point(x, this.m_height - 1));
                        }
                    }
                    if ((this.Emitter.Direction & Emitter.EDirections.NW) > 0)
                    {
                        rect.Union(new Point(0, 0));
                        if (!this.m_isXFixed)
                        {
                            rect.Union(new Point(this.m_width - 2, 0));
                            rect.Union(new Point(this.m_width - 1, y));
                        }
                        if (!this.m_isYFixed)
                        {
                            rect.Union(new Point(0, this.m_height - 1));
                        }
                    }
                    if ((this.Emitter.Direction & Emitter.EDirections.SE) > 0)
                    {
                        rect.Union(new Point(this.m_width - 1, this.m_height - 1));
                        if (!this.m_isXFixed)
                        {
                            rect.Union(new Point(1, this.m_height - 1));
                            rect.Union(new Point(0, y));
                        }
                        if (!this.m_isYFixed)
                        {
                            rect.Union(new Point(this.m_width - 1, 1));
                            rect.Union(new Point(x, 0));
                        }
                    }
                    if ((this.Emitter.Direction & Emitter.EDirections.SW) > 0)
                    {
                        rect.Union(new Point(0, this.m_height - 1));
                        if (!this.m_isXFixed)
                        {
                            rect.Union(new Point(this.m_width - 1, this.m_height - 1));
                        }
                        if (!this.m_isYFixed)
                        {
                            rect.Union(new Point(0, 1));
                            rect.Union(new Point(x, 0));
                        }
                    }
                    if (this.Emitter.Direction == Emitter.EDirections.none)
                    {
                        if (!this.m_isXFixed)
                        {
                            rect.Union(new Rect(new Point(0, y), new Point(this.m_width - 1, y)));
                        }
                        if (!this.m_isYFixed)
                        {
                            rect.Union(new Rect(new Point(x, 0), new Point(x, this.m_height - 1)));
                        }
                    }
                }

                int nbActiveSquares = (int)((rect.Width + 1) * (rect.Height + 1));
                this.m_activeSquares = this.m_activeSquares != null ? (this.m_activeSquares.Length == nbActiveSquares ? this.m_activeSquares : new EmitterSimulationSquare[nbActiveSquares]) : new EmitterSimulationSquare[nbActiveSquares];
                int j = 0;

                int iMax = (int)rect.TopRight.X;
                int jMax = (int)rect.BottomRight.Y;
                int jMin = (int)rect.Y;
                for (int jtmp = jMin; jtmp <= jMax; jtmp++)
                {
                    for (int i = (int)rect.X; i <= iMax; i++)
                    {
                        var existingSquare = this.m_activeSquares[j];
                        this.m_activeSquares[j] = existingSquare != null && existingSquare.X == i && existingSquare.Y == jtmp ? this.m_activeSquares[j] : new EmitterSimulationSquare(this.m_emitter, new IntPoint(i, jtmp));
                        j++;
                    }
                }
                if (this.m_activeSquares.Length > 1 && isFixedEmitter() && this.Emitter.ConservationRatio < 1)
                {
                    // optimization: stop computing squares after ConservationRatio has reached 0
                    this.updateIsRadiatedActiveSquares();
                    this.m_activeSquares = this.m_activeSquares.Where(s =>
                    {
                        s.updateConservationRatioExpDistance(this.m_emitter);
                        return s.m_isRadiated && s.m_computedConservationRatio > 0;
                    }).ToArray();
                }
            }

            this.m_maxEmitterSpeed = 5120.0 / (this.m_width * this.m_height) * Emitter.MAX_SPEED;
        }

        private bool isFixedEmitter()
        {
            return this.m_isXFixed && this.m_isYFixed && this.Emitter.CanManuallyChangeRange && this.Emitter.CanManuallyChangeWaveAngle;
        }

        private void createParserArrayForShaderMode()
        {
            var sqrIds = new int[this.m_activeSquares.Length * 2];
            this.m_shaderModeResults = new double[this.m_activeSquares.Length];
            int k = 0;
            foreach (var square in this.m_activeSquares)
            {
                sqrIds[k] = square.X;
                sqrIds[k + 1] = square.Y;
                k += 2;
            }
            this.m_emitter.Formula.getParser().createArray(sqrIds, this.m_simulation.Width, this.m_simulation.Height);
            this.compileParserArrayForShaderMode();
        }

        private void updateIsRadiatedActiveSquares()
        {
            foreach (var square in this.m_activeSquares)
            {
                square.updateIsRadiated(this.m_emitter);
            }
        }

    }

}
#endif
