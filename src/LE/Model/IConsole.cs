using System;
using System.Xml;
using Attribute = LE.Model.Fixtures.Attribute;
using System.Collections.Generic;
using LE.Model.EventHandling;
using LE.Model.Board;
using LE.Model.Fixtures;
using LE2.Model.ColorPalette;
using LE2.Model.Grid;
using LE2.Model.Media;

namespace LE.Model
{
    /// <summary>
    /// Receives the attributes that joined or left UnusedAttributes together, as one list.
    /// </summary>
    public delegate void UnusedAttributesHandler(List<Attribute> attributes);

    /// <summary>The program's central model, as its parts see it.</summary>
    public partial interface IConsole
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

        /// <summary>
        /// Creates a named formula whose parser also offers the given extra functions.
        /// </summary>
        BaseFormula newFormula(string name, List<MTPARSERCOMLib.IMTFunction> extraFunctions);
        BaseFormula newGlobalHiddenFormula();
        IEnumerable<IFormula> getGlobalFormulas();
        BaseFormula MasterIntensityFormula { get; }
        BaseFormula TimeMultiplierFormula { get; }

        /// <summary>The master intensity as a factor (0-1) of every intensity-modulated attribute.</summary>
        double MasterIntensity { get; }

        FixtureRegistrar Registrar { get; }
        List<DMXUniverse> DMXUniverses { get; }
        event Constants.OnDMXUniversesChangedHandler OnDMXUniversesChanged;

        /// <summary>Attributes that no grid drives (the patch offers them to new receptors).</summary>
        IEnumerable<Attribute> UnusedAttributes { get; }
        event UnusedAttributesHandler OnUnusedAttributesAdded;
        event UnusedAttributesHandler OnUnusedAttributesRemoved;
        void addUnusedAttributes(List<Attribute> attributes);
        void removeUnusedAttributes(List<Attribute> attributes);

        GridManager GridManager { get; }
        BoardManager BoardManager { get; }
        ColorPaletteManager ColorPaletteManager { get; }
        MediaManager MediaManager { get; }
        /// <summary>A grid became active: it gets the latest activation order (the last activated wins LTP merges).</summary>
        void onGridActiveChange(GridSimulation grid);

        /// <summary>Model of a new project: no fixture, one empty grid, default palette, media, sliders and masters.</summary>
        void newProject();
        /// <summary>Writes the model into the project's &lt;model&gt; node.</summary>
        void save(XmlNode model);
        /// <summary>Reads the model from a project's &lt;model&gt; node.</summary>
        void load(XmlNode model, WorkProgress progress);
        /// <summary>
        /// Each takes the project's model node, the same node that save and load receive.
        /// </summary>
        XmlNode getGridsNode(XmlNode model);
        XmlNode getRegistrarNode(XmlNode model);
        XmlNode getColorsNode(XmlNode model);
        event EventHandler OnReset;
        LE2.Model.SystemInfo SystemInfo { get; }
        LE2.Model.Licence.LicenceManager LicenceManager { get; set; }
        void savePreferences(XmlNode model);
        void loadPreferences(XmlNode model);

        void firstInitialization();
        void evaluate();
        void start();
        void stop();
    }
}
