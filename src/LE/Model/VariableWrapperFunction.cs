/*
 * Wraps a named numeric variable as a zero-argument parser function, so expressions can read a
 * value that host code updates between evaluations. The constructor fixes the name, which serves
 * as both symbol and help string. Value is the shared state: the caller writes it and evaluate0
 * returns it. The other evaluate overloads throw.
 */
using System;
using MTPARSERCOMLib;

namespace LE.Model
{
    class VariableWrapperFunction : MTPARSERCOMLib.IMTFunction
    {
        public int isConstant()
        {
            return 0;
        }

        /// <summary>
        /// Starts at 0 until Value is assigned, so an expression evaluated before any assignment
        /// reads 0.
        /// </summary>
        double m_value;
        public VariableWrapperFunction(string name)
        {
            m_name = name;
        }
        /// <summary>
        /// The next call to evaluate0 returns whatever was last assigned here.
        /// </summary>
        public double Value
        {
            get
            {
                return m_value;
            }
            set
            {
                m_value = value;
            }
        }

        string m_name;

        #region IMTFunction Members

        public double evaluate(Array pArgs)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public double evaluate0()
        {
            return m_value;
        }

        public double evaluate1(double arg)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public double evaluate2(double value, double delay)
        {
            throw new Exception("The method or operation is not implemented.");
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
            return "";
        }

        public string getHelpString()
        {
            return m_name;
        }

        public int getNbArgs()
        {
            // Zero arguments, matching evaluate0, the one overload here that returns a value.
            return 0;
        }

        public string getSymbol()
        {
            return m_name;
        }

        #endregion
    }
}
