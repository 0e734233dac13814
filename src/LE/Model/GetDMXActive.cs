/*
 * Registers dmxactive, a one-argument parser function that turns live DMX input status into a
 * percentage. The parser binds it through getSymbol and getNbArgs, then calls evaluate1, which
 * asks both the Art-Net manager and the ACN server about the universe; the other evaluate
 * overloads throw.
 */
using System;

namespace LE.Model
{
    class GetDMXActiveFunction : MTPARSERCOMLib.IMTFunction
    {
        /// <summary>
        /// Console supplying the Art-Net manager, ACN server and input buffer queried below; set
        /// once at construction.
        /// </summary>
        IConsole m_console;

        public GetDMXActiveFunction(IConsole console)
        {
            m_console = console;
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
            throw new Exception("The method or operation is not implemented.");
        }

        public double evaluate1(double arg)
        {
            // The argument is truncated toward zero, so 2.7 reads universe 2; activity on either
            // protocol gives 100, otherwise 0.
            return ((m_console.ArtnetManager.isInputUniverseActive((int)arg) || m_console.ACNServer.isInputUniverseActive((int)arg))?100:0);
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
            // The upper bound comes from the input buffer, so 4 universes shows the range 0-3.
            return String.Format("Get whether we're currently receiving dmx in the specified universe (0-{0}). Return 100% when receiving and 0% if we've not received anything for a few seconds.", m_console.DMXInputBuffer.NbUniverses - 1);
        }

        public string getHelpString()
        {
            return "dmxActive(universe)";
        }

        public int getNbArgs()
        {
            return 1;
        }

        public string getSymbol()
        {
            return "dmxactive";
        }

        #endregion
    }
}
