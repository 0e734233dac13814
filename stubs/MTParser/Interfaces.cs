// Stand-in for the MTParser COM library (MTPARSERCOMLib), which is not served: a small working expression parser with only the members the program calls.
using System;

namespace MTPARSERCOMLib
{
    /// <summary>A user-defined function. nbArgs 0..4 use evaluate0..evaluate4; more than 4 or -1 (any count) use evaluate(double[]).</summary>
    public interface IMTFunction
    {
        double evaluate(Array pArgs);
        double evaluate0();
        double evaluate1(double a);
        double evaluate2(double a, double b);
        double evaluate3(double a, double b, double c);
        double evaluate4(double a, double b, double c, double d);
        string getSymbol();
        int getNbArgs();
        string getHelpString();
        string getDescription();
        int isConstant();
    }

    /// <summary>A named variable read by reference at each evaluation.</summary>
    public interface IMTDouble
    {
        void setValue(double value);
        double getValue();
        string getName();
    }

    public class MTDouble : IMTDouble
    {
        private string m_name = "";
        private double m_value;

        public void create(string name, double value)
        {
            m_name = name ?? "";
            m_value = value;
        }

        public void setValue(double value) { m_value = value; }
        public double getValue() { return m_value; }
        public string getName() { return m_name; }
    }

    /// <summary>One entry of the function catalogue (getFunc).</summary>
    public struct sMTFunction
    {
        public string symbol;
        public string helpString;
        public string description;
    }
}
