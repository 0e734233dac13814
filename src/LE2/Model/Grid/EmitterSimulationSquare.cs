#if WITH_GRID_SIMULATION

using LE.Model;
using LE2.Model.Grid;
using System;


namespace LE2.Model.Grid
{

    public sealed class EmitterSimulationSquare
    {
        private static double[,] m_distanceMatrixConstant, m_distanceMatrixAccelerating, m_distanceMatrixDecelerating;

        public bool m_isRadiated;
        private short m_lastDelay = short.MaxValue;
        private double m_distanceToEmitter;
        public double m_computedConservationRatio;
        private short m_nbPausedValues;

        private readonly short m_x, m_y;

        public EmitterSimulationSquare(Emitter emitter, IntPoint position)
        {
            this.m_x = (short)position.X;
            this.m_y = (short)position.Y;

            this.updateIsRadiated(emitter);
            this.updateDistanceToEmitterVar(emitter, true, emitter.WaveAngleCos, emitter.WaveAngleSin);
        }

        public static void ensureArraysLargeEnough(int width, int height)
        {
            width = height = (int)Math.Ceiling(Math.Sqrt(width * width + height * height));
            if (m_distanceMatrixConstant == null || m_distanceMatrixConstant.GetUpperBound(0) < (width - 1) || m_distanceMatrixConstant.GetUpperBound(1) < (height - 1))
            {
                int w = width, h = height;
                if (m_distanceMatrixConstant != null)
                {
                    w = Math.Max(width, m_distanceMatrixConstant.GetUpperBound(0) + 1);
                    h = Math.Max(height, m_distanceMatrixConstant.GetUpperBound(1) + 1);
                }
                initDistanceMatrices(w, h);
            }
        }

        public int X
        {
            get
            {
                return this.m_x;
            }
        }

        public int Y
        {
            get
            {
                return this.m_y;
            }
        }

        public void evaluate(GridSimulationResultBuffer resultBuffer, double emitterValue, double emitterSpeedTimesFPS)
        {
            emitterValue *= this.m_computedConservationRatio;
            var emitterSpeedTimesDistance = (short)(emitterSpeedTimesFPS * this.m_distanceToEmitter + 0.5);
            // optimisation
            if (emitterSpeedTimesFPS == 0 || (emitterSpeedTimesDistance == 0 && this.m_lastDelay == 0 && this.m_nbPausedValues == 0))
            {
                resultBuffer.addCurrentValue(this.m_x, this.m_y, emitterValue);
                this.m_nbPausedValues = 0;
            }
            else
            {
                // in case emitter speed has change
                if (this.m_lastDelay != short.MaxValue)
                {
                    if (emitterSpeedTimesDistance > this.m_lastDelay + this.m_nbPausedValues)
                    {
                        for (short delay = (short)(this.m_lastDelay + this.m_nbPausedValues); delay < emitterSpeedTimesDistance; delay++)
                        {
                            resultBuffer.addHistoryValue(this.m_x, this.m_y, delay, emitterValue);
                        }
                        this.m_nbPausedValues = 0;
                    }
                    else if (this.m_lastDelay != emitterSpeedTimesDistance)
                    {
                        this.m_nbPausedValues = (short)(this.m_lastDelay - emitterSpeedTimesDistance + this.m_nbPausedValues);
                    }
                }
                if (this.m_nbPausedValues <= 0)
                {
                    if (emitterSpeedTimesDistance == 0)
                    {
                        resultBuffer.addCurrentValue(this.m_x, this.m_y, emitterValue);
                    }
                    else
                    {
                        resultBuffer.addHistoryValue(this.m_x, this.m_y, emitterSpeedTimesDistance, emitterValue);
                    }
                }
                else
                {
                    if (emitterSpeedTimesDistance == 0)
                    {
                        resultBuffer.setCurrentValueIfGreater(this.m_x, this.m_y, emitterValue);
                    }
                    else
                    {
                        resultBuffer.setHistoryValueIfGreater(this.m_x, this.m_y, emitterSpeedTimesDistance, emitterValue);
                    }
                    this.m_nbPausedValues--;
                }
            }

            this.m_lastDelay = emitterSpeedTimesDistance;
        }

        public void evaluateAsNotActivated()
        {
            this.m_lastDelay = short.MaxValue;
            this.m_nbPausedValues = 0;
        }

        public void updateConservationRatioExpDistance(Emitter emitter)
        {
            if (emitter.ConservationRatio == 1 || this.m_distanceToEmitter == 0)
            {
                this.m_computedConservationRatio = 1;
            }
            else if (emitter.ConservationRatio == 0)
            {
                this.m_computedConservationRatio = this.m_distanceToEmitter > 0 ? 0 : 1;
            }
            else if (emitter.RangeShape == default(Emitter.ERangeShape))
            {
                this.m_computedConservationRatio = Math.Pow(emitter.ConservationRatio, this.m_distanceToEmitter);
            }
            else
            {
                switch (emitter.RangeShape)
                {
                    case Emitter.ERangeShape.Exp:
                        {
                            var distanceRatio = this.m_distanceToEmitter / (emitter.ConservationRatio * emitter.EmitterSimulation.MaxDistance);
                            this.m_computedConservationRatio = 1 - (Math.Pow(1.3, distanceRatio * 10) - 1) / (Math.Pow(1.3, 10) - 1);
                        }
                        break;
                    case Emitter.ERangeShape.Log:
                        {
                            var distanceRatio = this.m_distanceToEmitter / (emitter.ConservationRatio * emitter.EmitterSimulation.MaxDistance);
                            this.m_computedConservationRatio = 1 - Math.Log10(distanceRatio * 9 + 1);
                        }
                        break;
                    case Emitter.ERangeShape.Sig:
                        {
                            var distanceRatio = this.m_distanceToEmitter / (emitter.ConservationRatio * emitter.EmitterSimulation.MaxDistance);
                            double k = distanceRatio * 14 - 7;
                            this.m_computedConservationRatio = 1 - 1 / (1 + Math.Pow(2, -(k)));
                        }
                        break;
                    case Emitter.ERangeShape.Lin:
                        {
                            var distanceRatio = this.m_distanceToEmitter / (emitter.ConservationRatio * emitter.EmitterSimulation.MaxDistance);
                            this.m_computedConservationRatio = 1 - distanceRatio;
                        }
                        break;
                    case Emitter.ERangeShape.Fall:
                        {
                            var distanceRatio = this.m_distanceToEmitter / (emitter.ConservationRatio * emitter.EmitterSimulation.MaxDistance);
                            this.m_computedConservationRatio = distanceRatio <= 1 ? 1 : 0;
                        }
                        break;
                }
            }
            if (this.m_computedConservationRatio < 0.005)
            {
                this.m_computedConservationRatio = 0;
                this.m_nbPausedValues = 0;
            }
        }

        public void updateDistanceToEmitterVar(Emitter emitter, bool isBigJump)
        {
            if (!this.m_isRadiated)
            {
                return;
            }
            if (isBigJump)
            {
                this.m_lastDelay = short.MaxValue;
                this.m_nbPausedValues = 0;
            }
            this.m_distanceToEmitter = this.computeDistanceToEmitter(emitter);
            this.updateConservationRatioExpDistance(emitter);
        }

        public void updateDistanceToEmitterVar(Emitter emitter, bool isBigJump, double angleCos, double angleSin)
        {
            if (!this.m_isRadiated)
            {
                return;
            }
            if (isBigJump)
            {
                this.m_lastDelay = short.MaxValue;
                this.m_nbPausedValues = 0;
            }
            this.m_distanceToEmitter = this.computeDistanceToEmitter(emitter, angleCos, angleSin);
            this.updateConservationRatioExpDistance(emitter);
        }

        public void updateIsRadiated(Emitter emitter)
        {
            int x = this.m_x - emitter.Position.X;
            int y = emitter.Position.Y - this.m_y;
            if (x > 0)
            {
                if (y > 0)
                {
                    this.m_isRadiated = (emitter.Direction & Emitter.EDirections.NE) > 0;
                }
                else if (y < 0)
                {
                    this.m_isRadiated = (emitter.Direction & Emitter.EDirections.SE) > 0;
                }
                else
                {
                    this.m_isRadiated = (emitter.Direction & Emitter.EDirections.E) > 0;
                }
            }
            else if (x < 0)
            {
                if (y > 0)
                {
                    this.m_isRadiated = (emitter.Direction & Emitter.EDirections.NW) > 0;
                }
                else if (y < 0)
                {
                    this.m_isRadiated = (emitter.Direction & Emitter.EDirections.SW) > 0;
                }
                else
                {
                    this.m_isRadiated = (emitter.Direction & Emitter.EDirections.W) > 0;
                }
            }
            else
            {
                if (y > 0)
                {
                    this.m_isRadiated = (emitter.Direction & Emitter.EDirections.N) > 0;
                }
                else if (y < 0)
                {
                    this.m_isRadiated = (emitter.Direction & Emitter.EDirections.S) > 0;
                }
                else
                {
                    this.m_isRadiated = true;
                }
            }
            if (!this.m_isRadiated)
            {
                this.m_lastDelay = short.MaxValue;
                this.m_nbPausedValues = 0;
            }
        }

        private double computeDistanceToEmitter(Emitter emitter)
        {
            int dx = (int)(Math.Abs(this.m_x - emitter.Position.X) * emitter.DelaySpeedMult.X + 0.5);
            int dy = (int)(Math.Abs(this.m_y - emitter.Position.Y) * emitter.DelaySpeedMult.Y + 0.5);
            return this.computeDistanceToEmitter(emitter, dx, dy);
        }

        private double computeDistanceToEmitter(Emitter emitter, double angleCos, double angleSin)
        {
            int x = this.m_x - emitter.Position.X;
            int y = this.m_y - emitter.Position.Y;
            double xTmp = x * angleCos - y * angleSin;
            double yTmp = x * angleSin + y * angleCos;
            x = (int)(Math.Abs(xTmp) * emitter.DelaySpeedMult.X + 0.5);
            y = (int)(Math.Abs(yTmp) * emitter.DelaySpeedMult.Y + 0.5);

            return this.computeDistanceToEmitter(emitter, x, y);
        }

        private double computeDistanceToEmitter(Emitter emitter, int dx, int dy)
        {
            switch (emitter.DelaySpeedTransform)
            {
                case Emitter.EDelaySpeedTransform.minXY:
                    if (dx < dy)
                    {
                        dy = 0;
                    }
                    else
                    {
                        dx = 0;
                    }
                    break;
                case Emitter.EDelaySpeedTransform.maxXY:
                    if (dx > dy)
                    {
                        dy = 0;
                    }
                    else
                    {
                        dx = 0;
                    }
                    break;
            }
            switch (emitter.DelaySpeedProfile)
            {
                case Emitter.EDelaySpeedProfile.constant:
                    return m_distanceMatrixConstant[dx, dy];
                case Emitter.EDelaySpeedProfile.accelerating:
                    return m_distanceMatrixAccelerating[dx, dy];
                case Emitter.EDelaySpeedProfile.decelerating:
                    return m_distanceMatrixDecelerating[dx, dy];
                default:
                    return m_distanceMatrixConstant[dx, dy];
            }
        }

        private static void initDistanceMatrices(int width, int height)
        {
            m_distanceMatrixConstant = new double[width, height];
            m_distanceMatrixAccelerating = new double[width, height];
            m_distanceMatrixDecelerating = new double[width, height];
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    double dist = Math.Sqrt(x * x + y * y);
                    m_distanceMatrixConstant[x, y] = dist;
                    m_distanceMatrixAccelerating[x, y] = Math.Pow(dist, 0.7);
                    m_distanceMatrixDecelerating[x, y] = Math.Pow(dist, 1.2);
                }
            }
        }
    }

}
#endif
