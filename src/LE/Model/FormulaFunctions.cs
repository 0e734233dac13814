/*
 * Registers a set of custom functions with an MTParser and keeps the formula clock they read. All
 * time-based functions share one static value, s_time, and only advanceTime moves it. Function
 * answers the parser's queries, and each subclass overrides only the evaluate overload that fits
 * its argument count; any other overload throws. Stateful functions keep per-instance fields such
 * as the last input, an edge flag or a position, and they count one step per call.
 */
using System;
using System.Collections.Generic;
using MTPARSERCOMLib;

namespace LE.Model
{
    /// <summary>
    /// The program's own formula functions, used by the expressions that the input modes build (shape, toggle, fades,
    /// media transitions...). Time-based ones follow the formula time, which the Console advances each frame by the frame
    /// duration times the master speed. Stateful ones are cloned by the parser for each place they are called.
    /// </summary>
    public static class FormulaFunctions
    {
        /// <summary>
        /// The single clock shared by every function instance; sawtooth reads it directly, and
        /// stateful functions read it through elapsed().
        /// </summary>
        private static double s_time;

        /// <summary>Seconds of formula time.</summary>
        public static double Time
        {
            get { return s_time; }
        }

        public static void advanceTime(double seconds)
        {
            // Nothing clamps the argument, so a negative value turns the clock back.
            s_time += seconds;
        }

        public static void defineAll(MTParser parser)
        {
            // Each call builds new instances; the three Fade entries differ only in symbol,
            // description and which direction is rate-limited.
            foreach (IMTFunction f in new IMTFunction[] {
                new Sawtooth(), new MapSin(), new MapCos(), new MapTriangle(), new IsBetween(), new Scale(),
                new Delta(), new OnBeat(), new Toggle(), new Trigger(), new Counter(),
                new Fade("fadein", "Follows value, rising at most 100% in time seconds; falls at once.", true, false),
                new Fade("fadeout", "Follows value, falling at most 100% in time seconds; rises at once.", false, true),
                new Fade("fade.linear", "Follows value, moving at most 100% in time seconds.", true, true),
                new CircularTransition() })
            {
                parser.defineFunc(f);
            }
        }

        /// <summary>Base of the functions: the evaluate form that matches getNbArgs is overridden.</summary>
        public abstract class Function : IMTFunction, ICloneable
        {
            private readonly string m_symbol, m_help, m_description;
            private readonly int m_nbArgs;

            protected Function(string symbol, int nbArgs, string help, string description)
            {
                m_symbol = symbol;
                m_nbArgs = nbArgs;
                m_help = help;
                m_description = description;
            }

            /// <summary>
            /// The array form is used when there are more than four arguments; trigger, with five,
            /// overrides it.
            /// </summary>
            public virtual double evaluate(Array pArgs) { throw new NotSupportedException(m_symbol); }
            public virtual double evaluate0() { throw new NotSupportedException(m_symbol); }
            public virtual double evaluate1(double a) { throw new NotSupportedException(m_symbol); }
            public virtual double evaluate2(double a, double b) { throw new NotSupportedException(m_symbol); }
            public virtual double evaluate3(double a, double b, double c) { throw new NotSupportedException(m_symbol); }
            public virtual double evaluate4(double a, double b, double c, double d) { throw new NotSupportedException(m_symbol); }
            public string getSymbol() { return m_symbol; }
            public int getNbArgs() { return m_nbArgs; }
            public string getHelpString() { return m_help; }
            public string getDescription() { return m_description; }
            /// <summary>
            /// Returns 0 for every function, so none is reported constant; results depend on the
            /// clock or on state even for equal arguments.
            /// </summary>
            public int isConstant() { return 0; }

            /// <summary>
            /// MemberwiseClone copies the value fields (doubles, bools, nullables), so a clone's
            /// state then changes independently of the source.
            /// </summary>
            public object Clone() { return MemberwiseClone(); }
        }

        /// <summary>A function with a state of its own at each place it is called.</summary>
        public abstract class StatefulFunction : Function
        {
            /// <summary>
            /// NaN means elapsed() has not been called yet.
            /// </summary>
            private double m_lastTime = double.NaN;

            protected StatefulFunction(string symbol, int nbArgs, string help, string description)
                : base(symbol, nbArgs, help, description)
            {
            }

            /// <summary>Seconds since the previous call (0 the first time).</summary>
            protected double elapsed()
            {
                // Example: the first call at s_time 2.0 returns 0 and records 2.0; a call at 2.5
                // returns 0.5; each call moves the reference point.
                double dt = double.IsNaN(m_lastTime) ? 0 : s_time - m_lastTime;
                m_lastTime = s_time;
                return dt;
            }
        }

        private static double cycle(double percent)
        {
            // The % operator keeps the sign of the dividend, so -30 gives -30 and is shifted to
            // 70; 250 gives 50.
            double p = percent % 100;
            return p < 0 ? p + 100 : p;
        }

        private class Sawtooth : Function
        {
            public Sawtooth() : base("sawtooth", 1, "sawtooth(period)", "Ramps from 0 to 100 every period seconds.") { }
            public override double evaluate1(double period)
            {
                // Example: period 4 s at time 5 s gives 125, which wraps to 25; a zero or negative
                // period gives 0.
                return period <= 0 ? 0 : cycle(s_time / period * 100);
            }
        }

        private class MapSin : Function
        {
            public MapSin() : base("map.sin", 1, "map.sin(percent)", "Sine over a cycle of 100%, mapped to 0-100.") { }
            /// <summary>
            /// Example: 25 gives sin(pi/2), so 100; 0 and 50 give 50; 75 gives 0.
            /// </summary>
            public override double evaluate1(double x) { return 50 + 50 * Math.Sin(2 * Math.PI * x / 100); }
        }

        private class MapCos : Function
        {
            public MapCos() : base("map.cos", 1, "map.cos(percent)", "Cosine over a cycle of 100%, mapped to 0-100.") { }
            public override double evaluate1(double x) { return 50 + 50 * Math.Cos(2 * Math.PI * x / 100); }
        }

        private class MapTriangle : Function
        {
            public MapTriangle() : base("map.triangle", 1, "map.triangle(percent)", "Triangle over a cycle of 100%: 100 at 0%, 0 at 50%.") { }
            /// <summary>
            /// Example: 0 gives 100, 25 gives 50, 50 gives 0, 75 gives 50; inputs outside 0-100
            /// wrap first.
            /// </summary>
            public override double evaluate1(double x) { return Math.Abs(2 * cycle(x) - 100); }
        }

        private class IsBetween : Function
        {
            public IsBetween() : base("isbetween", 3, "isbetween(value, min, max)", "100 when value is between min and max, else 0.") { }
            /// <summary>
            /// Both bounds are inclusive; if min is above max the result is always 0.
            /// </summary>
            public override double evaluate3(double x, double min, double max) { return x >= min && x <= max ? 100 : 0; }
        }

        private class Scale : Function
        {
            public Scale() : base("scale", 3, "scale(percent, min, max)", "Maps a 0-100 value to the range min-max.") { }
            /// <summary>
            /// Nothing is clamped: 150 with min 10 and max 20 gives 25; max below min reverses the
            /// mapping.
            /// </summary>
            public override double evaluate3(double x, double min, double max) { return min + x * (max - min) / 100; }
        }

        private class Delta : StatefulFunction
        {
            private double? m_last;
            public Delta() : base("delta", 1, "delta(value)", "Change of value since the previous frame.") { }
            public override double evaluate1(double x)
            {
                // Example: 30 and then 45 gives 15; the first call has no previous value and gives
                // 0.
                double d = m_last.HasValue ? x - m_last.Value : 0;
                m_last = x;
                return d;
            }
        }

        private class OnBeat : StatefulFunction
        {
            private bool m_wasOn;
            public OnBeat() : base("onbeat", 1, "onbeat(value)", "100 for one frame when value becomes positive, else 0.") { }
            public override double evaluate1(double x)
            {
                // Zero and negative inputs count as off, so only a change from not positive to
                // positive counts as a beat.
                bool on = x > 0;
                bool beat = on && !m_wasOn;
                m_wasOn = on;
                return beat ? 100 : 0;
            }
        }

        private class Toggle : StatefulFunction
        {
            private bool m_wasOn, m_state;
            public Toggle() : base("toggle", 1, "toggle(value)", "Switches between 0 and 100 each time value becomes positive.") { }
            public override double evaluate1(double x)
            {
                bool on = x > 0;
                // The state flips only on the rising edge; holding the input positive keeps it.
                if (on && !m_wasOn) m_state = !m_state;
                m_wasOn = on;
                return m_state ? 100 : 0;
            }
        }

        private class Trigger : StatefulFunction
        {
            private bool m_wasOn;
            /// <summary>
            /// NaN means start has never risen, so rest is returned.
            /// </summary>
            private double m_position = double.NaN;
            public Trigger() : base("trigger", 5, "trigger(start, duration, from, to, rest)",
                "When start becomes positive, goes from 'from' to 'to' in duration seconds, then back to rest.") { }
            public override double evaluate(Array args)
            {
                double[] a = (double[])args;
                double dt = elapsed();
                bool on = a[0] > 0;
                // elapsed() still runs on the restart frame, so the clock is recorded even though
                // that dt is dropped.
                if (on && !m_wasOn) m_position = 0;
                else if (!double.IsNaN(m_position)) m_position += dt;
                m_wasOn = on;
                // Example: duration 2, from 0, to 100: after 0.5 s the position is 0.5 and the
                // result is 25; past 2 s the result is rest until start rises again.
                if (double.IsNaN(m_position) || m_position > a[1]) return a[4];
                // With a zero or negative duration, the result is 'to' while the position is not
                // past the duration, and there is no division.
                return a[1] <= 0 ? a[3] : a[2] + (a[3] - a[2]) * m_position / a[1];
            }
        }

        private class Counter : StatefulFunction
        {
            private bool m_wasOn;
            private double m_value;
            public Counter() : base("counter", 3, "counter(step, max, goNext)",
                "Counts from 0 by step each time goNext becomes positive, back to 0 after max.") { }
            public override double evaluate3(double step, double max, double goNext)
            {
                bool on = goNext > 0;
                if (on && !m_wasOn)
                {
                    // Example: step 25, max 100 gives 25, 50, 75, 100, then 125 is over max and
                    // resets to 0; max itself is reached.
                    m_value += step;
                    if (m_value > max) m_value = 0;
                }
                m_wasOn = on;
                return m_value;
            }
        }

        private class Fade : StatefulFunction
        {
            private readonly bool m_limitRise, m_limitFall;
            /// <summary>
            /// Null until the first call, which returns the value at once.
            /// </summary>
            private double? m_value;
            public Fade(string symbol, string description, bool limitRise, bool limitFall)
                : base(symbol, 2, symbol + "(time, value)", description)
            {
                m_limitRise = limitRise;
                m_limitFall = limitFall;
            }
            public override double evaluate2(double time, double x)
            {
                // Step is in percentage points: 0.1 s since the last call with time 2 gives 5.
                // elapsed() runs only when time is above 0, so a switch from 0 to a positive time
                // counts all the clock since the last positive-time call.
                double step = time <= 0 ? double.MaxValue : elapsed() * 100 / time;
                double v = m_value ?? x;
                // fadein limits only rising, fadeout only falling, and fade.linear limits both; an
                // unlimited direction jumps to the value.
                if (x > v) v = m_limitRise ? Math.Min(x, v + step) : x;
                else if (x < v) v = m_limitFall ? Math.Max(x, v - step) : x;
                m_value = v;
                return v;
            }
        }

        private class CircularTransition : StatefulFunction
        {
            private double? m_value;
            public CircularTransition() : base("transition.circular", 2, "transition.circular(time, value)",
                "Follows a circular value (0-100, like a hue) the short way round, moving at most 100% in time seconds.") { }
            public override double evaluate2(double time, double x)
            {
                double step = time <= 0 ? double.MaxValue : elapsed() * 100 / time;
                // The first call starts at the wrapped target, so there is no transition on that
                // call.
                double v = m_value ?? cycle(x);
                double diff = cycle(x) - v;
                // Takes the shorter way round: from 90 to 10 the difference is -80, which becomes
                // +20, so the value rises through 100 and wraps to 0. A difference of exactly 50
                // stays positive.
                if (diff > 50) diff -= 100;
                else if (diff < -50) diff += 100;
                // The move is clamped to plus or minus step and then wrapped back into 0-100.
                v = cycle(v + Math.Max(-step, Math.Min(step, diff)));
                m_value = v;
                return v;
            }
        }
    }
}
