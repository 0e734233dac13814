/*
 * Exposes webjams.setvalue, a two-argument parser function that writes into the WebJams manager as
 * a side effect of evaluating an expression. The parser binds it through getSymbol and getNbArgs,
 * and evaluate2 does the write; evaluate0 returns 0 and the other overloads throw.
 */
using System;
using LE2.Model;

namespace LE.Model
{
    class SetWebJamsValueFunction : MTPARSERCOMLib.IMTFunction
    {
        WebJamsManager m_webJams;

        public SetWebJamsValueFunction(WebJamsManager webJams)
        {
            m_webJams = webJams;
        }

        #region IMTFunction Members

        public int isConstant()
        {
            return 0;
        }

        public double evaluate(Array pArgs)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public double evaluate0()
        {
            return 0;
        }

        public double evaluate1(double index)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public double evaluate2(double index, double value)
        {
            // Index is truncated toward zero, so 1.9 writes slot 1; the value is passed through
            // unchanged.
            m_webJams.setJamValue((int)index, value);
            // Returning the written value lets the call sit inside a larger expression, e.g.
            // webjams.setvalue(0, 50) + 1 yields 51.
            return value;
        }

        public double evaluate3(double arg, double arg2, double arg3)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public double evaluate4(double arg, double arg2, double arg3, double arg4)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public string getDescription()
        {
            return String.Format("Set a global WebJams value. Index from 0 to {0}.", m_webJams.NbJamValues - 1);
        }

        public string getHelpString()
        {
            return "webjams.setvalue(index, value)";
        }

        public int getNbArgs()
        {
            return 2;
        }

        public string getSymbol()
        {
            return "webjams.setvalue";
        }

        #endregion
    }
}
