using System.Collections.Generic;
using LE.Model.EventHandling;

namespace LE.Model
{
    /// <summary>The program's central model, as its parts see it.</summary>
    public interface IConsole
    {
        /// <summary>Locked while a frame is evaluated and while the model is changed.</summary>
        object LockObject { get; }

        SubsystemStatus Status { get; }
        SubsystemStatus GlobalStatus { get; }
        SubsystemStatus DMXStatus { get; }
        ApplicationEventHandler EventHandler { get; }

        bool Paused { get; set; }
        int FreeCPUPercent { get; }
        double SimulationFramesPerSecond { get; }
        int SimulationFramesPerSecondMultiplier { get; }

        BaseFormula newFormula(string name, List<MTPARSERCOMLib.IMTFunction> extraFunctions);
        BaseFormula newGlobalHiddenFormula();
        IEnumerable<IFormula> getGlobalFormulas();
        BaseFormula MasterIntensityFormula { get; }
        BaseFormula TimeMultiplierFormula { get; }

        void firstInitialization();
        void evaluate();
        void start();
        void stop();
    }
}
