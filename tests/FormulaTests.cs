/*
 * Checks how formulas parse, evaluate and link: variables shared through a FormulaSystem, renames
 * that rewrite other formulas, built-in and user functions, operator precedence, per-call-site
 * state, fades driven by the FormulaFunctions clock, and input modes applied through undoable
 * commands. A formula can reach another formula by name only when both belong to the same
 * FormulaSystem, so tests that use names add every formula involved before they evaluate. The
 * tests that undo reset the static CommandKeeper first.
 */
using System.Collections.Generic;
using LE.Model;
using LE2.Controller.Command;
using MTPARSERCOMLib;
using Xunit;

namespace Jalromex.Tests
{
    /// <summary>Formulas as Console.newFormula makes them: a parser with every formula function, joined by a FormulaSystem.</summary>
    public class FormulaTests
    {
        /// <summary>
        /// One lock is shared by the formulas of one test; xUnit builds a new instance for each
        /// test, so no two tests share it.
        /// </summary>
        private readonly object m_lock = new object();

        /// <summary>
        /// Gives each formula its own parser with every formula function defined, and sets the
        /// expression last so it is parsed under the given name. A parse failure is left in Error
        /// instead of being thrown.
        /// </summary>
        private BaseFormula newFormula(string name, string expression = "")
        {
            var parser = new MTParser();
            FormulaFunctions.defineAll(parser);
            var formula = new ThreadSafeBaseFormula(parser, m_lock) { Name = name };
            formula.Formula = expression;
            return formula;
        }

        private static double eval(BaseFormula formula)
        {
            formula.evaluate();
            Assert.Null(formula.Error);
            return formula.Value;
        }

        [Fact]
        public void AFormulaFollowsTheVariableOfAnother()
        {
            BaseFormula speed = newFormula("speed");
            speed.ActAsVariable = true;
            speed.Value = 10;
            BaseFormula doubled = newFormula("doubled", "speed * 2");
            // Outside a system the name speed is unknown, so parsing fails until both formulas
            // join the same FormulaSystem.
            Assert.NotNull(doubled.Error);

            var system = new FormulaSystem();
            system.addFormula(speed);
            system.addFormula(doubled);
            Assert.Equal(20, eval(doubled));

            speed.Value = 15;
            Assert.Equal(30, eval(doubled));
            Assert.Contains(speed, doubled.getAllFormulas());

            system.removeFormula(speed);
            Assert.NotNull(doubled.Error);
        }

        [Fact]
        public void RenamingAFormulaUpdatesItsUsers()
        {
            BaseFormula speed = newFormula("speed", "4");
            BaseFormula user = newFormula("user", "Speed*2 + speedy");
            BaseFormula speedy = newFormula("speedy", "1");
            var system = new FormulaSystem();
            system.beginUpdate();
            system.addFormula(speed, false);
            system.addFormula(speedy, false);
            system.addFormula(user, false);
            system.endUpdate();
            eval(speed);
            eval(speedy);

            // The rename rewrites Speed even though its case differs, and it leaves speedy alone
            // because only whole names match; user then gives 4*2 + 1 = 9.
            speed.Name = "tempo";
            Assert.Equal("tempo*2 + speedy", user.Formula);
            Assert.Equal(9, eval(user));
        }

        [Fact]
        public void BuiltInFunctionsAndMacrosEvaluate()
        {
            BaseFormula formula = newFormula("f");
            formula.getParser().defineMacro("twice(x)", "x*2", "Doubles x");
            formula.Formula = "max(3, 7) + sqrt(16) + twice(5) + scale(50, 0, 200) + isbetween(5, 0, 10)";
            // max gives 7 (written as 3 + 7 - 3), sqrt gives 4, twice gives 10, scale reads 50 as
            // half of 0 to 200 and gives 100, and a true isbetween gives 100.
            Assert.Equal(3 + 7 - 3 + 4 + 10 + 100 + 100, eval(formula));
        }

        [Fact]
        public void AWrongExpressionReportsItsErrorWithTheColumn()
        {
            BaseFormula formula = newFormula("f", "1");
            IFormula failed = null;
            formula.FormulaError += f => failed = f;

            formula.Formula = "2 + * 3";
            Assert.Same(formula, failed);
            // The error text ends with %% and the column; the * in "2 + * 3" is at index 4,
            // counting from zero.
            int column = formula.Error.IndexOf("%%");
            Assert.True(column > 0);
            Assert.Equal(4, int.Parse(formula.Error.Substring(column + 2)));

            formula.Formula = "nosuchname + 1";
            Assert.Contains("nosuchname", formula.Error);
        }

        /// <summary>
        /// -2^2 gives -4, so power binds before unary minus, and 2^3^2 gives 512 (2^9), so power
        /// groups from the right. Comparisons give 1 or 0, and / keeps fractions: 1 + 3.5 = 4.5.
        /// </summary>
        [Theory]
        [InlineData("2 + 3 * 4", 14)]
        [InlineData("-2^2", -4)]
        [InlineData("2^3^2", 512)]
        [InlineData("(3 > 2) * 100 + (1 == 2)", 100)]
        [InlineData("1 & 0 | !0", 1)]
        [InlineData("10 % 3 + 7 / 2", 4.5)]
        public void OperatorsFollowTheirPrecedence(string expression, double expected)
        {
            Assert.Equal(expected, eval(newFormula("f", expression)));
        }

        /// <summary>
        /// There is one function object per argument count: evaluate1 to evaluate3 add up their
        /// arguments, and getNbArgs reports whichever count the instance was built with.
        /// </summary>
        private class Sum : IMTFunction
        {
            public double evaluate(System.Array a) { return 0; }
            public double evaluate0() { return 0; }
            public double evaluate1(double a) { return a; }
            public double evaluate2(double a, double b) { return a + b; }
            public double evaluate3(double a, double b, double c) { return a + b + c; }
            public double evaluate4(double a, double b, double c, double d) { return 0; }
            public string getSymbol() { return "my.sum"; }
            public int getNbArgs() { return m_nbArgs; }
            public string getHelpString() { return ""; }
            public string getDescription() { return ""; }
            public int isConstant() { return 0; }
            public int m_nbArgs;
        }

        [Fact]
        public void FunctionsAreChosenByTheirNumberOfArguments()
        {
            BaseFormula formula = newFormula("f");
            // Two functions with the same symbol are registered, for 2 and for 3 arguments, and
            // each call's argument count picks one: 3 * 10 + 6 = 36. A one-argument call matches
            // neither and fails.
            formula.getParser().defineFunc(new Sum { m_nbArgs = 2 });
            formula.getParser().defineFunc(new Sum { m_nbArgs = 3 });
            formula.Formula = "my.sum(1, 2) * 10 + my.sum(1, 2, 3)";
            Assert.Equal(36, eval(formula));
            formula.Formula = "my.sum(1)";
            Assert.NotNull(formula.Error);
        }

        [Fact]
        public void StatefulFunctionsKeepAStatePerCallSite()
        {
            BaseFormula input = newFormula("input");
            input.ActAsVariable = true;
            // Each delta call keeps its own previous value. The first evaluation gives 0; going
            // from 1 to 4 then gives 3 for input and 6 for input * 2, so 3 * 1000 + 6 = 3006.
            BaseFormula deltas = newFormula("deltas", "delta(input) * 1000 + delta(input * 2)");
            BaseFormula toggled = newFormula("toggled", "toggle(input > 5)");
            var system = new FormulaSystem();
            system.addFormula(input);
            system.addFormula(deltas);
            system.addFormula(toggled);

            input.Value = 1;
            Assert.Equal(0, eval(deltas));
            Assert.Equal(0, eval(toggled));
            input.Value = 4;
            Assert.Equal(3006, eval(deltas));
            input.Value = 10;
            // toggle flips between 0 and 100 each time its argument turns true: 10 > 5 switches it
            // on, holding or dropping the input keeps it on, and the next rise switches it off.
            Assert.Equal(100, eval(toggled));
            Assert.Equal(100, eval(toggled));
            input.Value = 0;
            Assert.Equal(100, eval(toggled));
            input.Value = 10;
            Assert.Equal(0, eval(toggled));
        }

        [Fact]
        public void FadesFollowTheFormulaTime()
        {
            BaseFormula target = newFormula("target");
            target.ActAsVariable = true;
            BaseFormula fade = newFormula("fade", "fadein(2, target)");
            var system = new FormulaSystem();
            system.addFormula(target);
            system.addFormula(fade);

            Assert.Equal(0, eval(fade));
            target.Value = 100;
            // Time moves only when advanced by hand. fadein(2, ...) climbs 25 every half unit
            // toward 100, while a drop to 10 is taken at once.
            FormulaFunctions.advanceTime(0.5);
            Assert.Equal(25, eval(fade), 6);
            FormulaFunctions.advanceTime(0.5);
            Assert.Equal(50, eval(fade), 6);
            target.Value = 10;
            Assert.Equal(10, eval(fade));
        }

        [Fact]
        public void AnInputModeSetsTheFormulaUndoably()
        {
            CommandKeeper.reset();
            BaseFormula formula = newFormula("f", "42");
            var shape = new FormulaShapeInputMode();
            shape.Formulas = new List<BaseFormula> { formula };
            // {0} in the template is filled with 2, and the last argument, a phase of 0, adds
            // nothing to the expression.
            shape.set("map.sin(sawtooth({0})+75)", 2, 0);
            CommandKeeper.execute(new FormulaInputModeCommand(shape));

            Assert.Equal("map.sin(sawtooth(2)+75)", formula.Formula);
            Assert.Equal(FormulaInputModeType.shape, formula.InputModeData.Mode);
            Assert.Null(formula.Error);

            CommandKeeper.execute(new SetFormulaInputModeOptionsCommand(shape, o => o.Inverted = true));
            Assert.Equal("100-map.sin(sawtooth(2)+75)", formula.Formula);

            // Two undos take back the inversion and then the shape, restoring both the old
            // expression and the plain formula mode.
            CommandKeeper.undo();
            CommandKeeper.undo();
            Assert.Equal("42", formula.Formula);
            Assert.Equal(FormulaInputModeType.formula, formula.InputModeData.Mode);
        }

        [Fact]
        public void AShapeWithAPhaseShiftKeepsItsShape()
        {
            BaseFormula formula = newFormula("f", "42");
            var shape = new FormulaShapeInputMode();
            shape.Formulas = new List<BaseFormula> { formula };
            shape.set("map.sin(sawtooth({0})+75)", 2, 10);
            Assert.Equal("map.sin(sawtooth(2)+75+10)", shape.FormulaExpression);
            shape.set("isbetween(sawtooth({0})%100,25,75)", 2, 10);
            // Where the template reads sawtooth's position, the phase is applied as (sawtooth +
            // 10) % 100 so the value stays within 0 to 100, inside isbetween and inside delta
            // alike; the sine shape above only adds 10 after its own offset.
            Assert.Equal("isbetween((sawtooth(2)+10)%100,25,75)", shape.FormulaExpression);
            shape.set("trigger(onbeat(delta(sawtooth({0}))<-50), 0.05,0,100,0)", 2, 10);
            Assert.Equal("trigger(onbeat(delta((sawtooth(2)+10)%100)<-50), 0.05,0,100,0)", shape.FormulaExpression);
        }

        [Fact]
        public void DraggingAValueIsUndoneAtOnce()
        {
            CommandKeeper.reset();
            BaseFormula formula = newFormula("f");
            formula.ActAsVariable = true;
            formula.setMinMax(0, 100);
            formula.Value = 10;

            // The command is executed first and then fed values as a drag goes on. While
            // CanBeModified holds, each setValue changes the same command, and 150 is clamped to
            // the 0-100 range set above.
            var command = new SetFormulasValue(new List<BaseFormula> { formula });
            CommandKeeper.execute(command);
            command.setValue(40);
            Assert.True(command.CanBeModified);
            command.setValue(150);
            Assert.Equal(100, formula.Value);

            CommandKeeper.undo();
            Assert.Equal(10, formula.Value);
            Assert.False(command.CanBeModified);
        }
    }
}
