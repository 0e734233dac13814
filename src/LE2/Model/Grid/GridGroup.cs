/*
 * A node in a tree of grid groups that holds child grids, child groups and two hidden formulas,
 * activation and speed. On each pass preEvaluate publishes the parent's time values as formula
 * variables and evaluates both formulas. It then multiplies the results into the parent's
 * activation and speed, recurses into active subgroups and collects their grids into a shared
 * list. evaluateGrid then runs a grid with the values the group's last preEvaluate stored. Events
 * report name, parent, id, membership and activation changes, and formula errors are posted as
 * warnings to the console's global status.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using LE.Model;

namespace LE2.Model.Grid {
    public class GridGroup : ActivableItem {
        public delegate void GridAddedHandler(GridGroup group, GridSimulation grid);
        public delegate void GridRemovedHandler(GridGroup group, GridSimulation grid);
        public delegate void GroupAddedHandler(GridGroup parentGroup, GridGroup group);
        public delegate void GroupRemovedHandler(GridGroup parentGroup, GridGroup group);
        public delegate void ParentChangeHandler(GridGroup group, GridGroup newParent);

        /// <summary>
        /// Supplies formula creation, global formulas, the simulation frame rate and the global
        /// status.
        /// </summary>
        private LE.Model.IConsole m_console;

        /// <summary>
        /// Last state sent through ActivationChange; it is false when the group is activated but
        /// its time increment is zero or below.
        /// </summary>
        private bool m_wasActive;

        private BaseFormula m_activationFormula;
        private BaseFormula m_timeMultiplierFormula;

        private string m_activableId = "";

        private FormulaSystem m_formulaSystem = new FormulaSystem();

        /// <summary>
        /// m_activation, m_timeMultiplier and m_timeInc hold this group's results from the latest
        /// preEvaluate, which evaluateGrid hands to grids.
        /// </summary>
        private double m_activation;
        private double m_timeMultiplier = 1;
        private double m_timeInc;

        private List<GridSimulation> m_grids = new List<GridSimulation>();
        private List<GridGroup> m_groups = new List<GridGroup>();

        private GridGroup m_group;

        /// <summary>
        /// Variables that expose the parent's time values to both formulas; preEvaluate sets them
        /// before evaluating.
        /// </summary>
        LE.Model.VariableWrapperFunction m_timeIncParentFct;
        LE.Model.VariableWrapperFunction m_fpsOnSpeedParentFct;
        LE.Model.VariableWrapperFunction m_speedParentFct;

        public GridGroup(LE.Model.IConsole console) {
            m_console = console;

            // initFormulas must run first, because registerFormulaEvents walks Formulas, which
            // yields the fields it creates.
            initFormulas();

            registerFormulaEvents();
        }

        /// <summary>
        /// Writes only this group's name, id and two formulas; child grids and groups are not
        /// written here.
        /// </summary>
        public void saveDataOnly(XmlNode node) {
            LE.Model.XmlHelpers.setChildValue(node, "name", Name);
            LE.Model.XmlHelpers.setChildValue(node, "activableID", m_activableId);
            XmlNode activationFormulaNode = LE.Model.XmlHelpers.createChild(node, "activationFormula");
            m_activationFormula.save(activationFormulaNode);
            XmlNode speedFactorFormulaNode = LE.Model.XmlHelpers.createChild(node, "timeMultiplierFormula");
            m_timeMultiplierFormula.save(speedFactorFormulaNode);
        }

        public void loadDataOnly(XmlNode node, bool loadActivableId, LE.Model.WorkProgress progress) {
            Name = GridGroup.loadName(node);
            if (loadActivableId) {
                try {
                    // The current id is the default when the child is missing. A
                    // ValidationException is logged as a warning only when progress is error
                    // tolerant, otherwise it propagates.
                    ActivableId = LE.Model.XmlHelpers.getOptionalChildAsString(node, "activableID", m_activableId);
                } catch (LE.Model.ValidationException e) {
                    if (progress.IsErrorTolerant) {
                        progress.logWarning("Group Id ignored: " + e.Message);
                    } else {
                        throw;
                    }
                }
            }
            XmlNode activationFormulaNode = LE.Model.XmlHelpers.getMandatoryChild(node, "activationFormula");
            m_activationFormula.load(activationFormulaNode);
            XmlNode speedFactorFormulaNode = LE.Model.XmlHelpers.getMandatoryChild(node, "timeMultiplierFormula");
            m_timeMultiplierFormula.load(speedFactorFormulaNode);
        }

        /// <summary>
        /// Static, so a caller can read a group's name from XML without building a group.
        /// </summary>
        public static string loadName(System.Xml.XmlNode node) {
            return LE.Model.XmlHelpers.getMandatoryChildAsString(node, "name");
        }

        public event ActivableItemDef.NameChangedHandler NameChanged;

        private string m_name;

        public string Name {
            get {
                return m_name;
            }

            set {
                // Ordinal comparison, while the name lookups below ignore case, so renaming "A" to
                // "a" raises NameChanged.
                if (m_name != value) {
                    m_name = value;
                    if (NameChanged != null) {
                        NameChanged(this, m_name);
                    }
                }
            }
        }

        public event ParentChangeHandler ParentChange;
        public GridGroup Parent {
            get {
                return m_group;
            }
            // Moves this group's subscription to the new parent's ParentChange, so a move anywhere
            // up the chain re-raises ParentChange here with this group's own parent. The setter
            // does not touch either parent's Groups list; addGroup and removeGroup do that.
            set {
                if (m_group != value) {
                    if (m_group != null) {
                        m_group.ParentChange -= new ParentChangeHandler(m_group_ParentChange);
                    }
                    m_group = value;
                    if (m_group != null) {
                        m_group.ParentChange += new ParentChangeHandler(m_group_ParentChange);
                    }
                    if (ParentChange != null) {
                        ParentChange(this, m_group);
                    }
                }
            }
        }

        void m_group_ParentChange(GridGroup group, GridGroup newParent) {
            if (ParentChange != null) {
                ParentChange(this, m_group);
            }
        }

        /// <summary>
        /// Checks only direct grids, ignoring case: "Grid1" matches "grid1".
        /// </summary>
        public bool isThereAGridWithThisName(string name) {
            foreach (GridSimulation g in Grids) {
                if (String.Compare(g.Name, name, true) == 0) {
                    return true;
                }
            }
            return false;
        }

        public bool isThereAGroupWithThisName(string name) {
            foreach (GridGroup g in Groups) {
                if (String.Compare(g.Name, name, true) == 0) {
                    return true;
                }
            }
            return false;
        }

        public event GridAddedHandler GridAdded;
        public void addGrid(GridSimulation grid) {
            // A grid already present is ignored and no GridAdded event is raised.
            if (m_grids.Contains(grid)) {
                return;
            }
            m_grids.Add(grid);
            if (GridAdded != null) {
                GridAdded(this, grid);
            }
        }

        /// <summary>
        /// Clears any warning still posted for a formula in error, then stops listening, so a
        /// deleted group leaves no status behind. onRestore reposts those warnings and listens
        /// again.
        /// </summary>
        public void onDelete() {
            if (m_activationFormula.Error != null) {
                M_Formula_FormulaChange(m_activationFormula);
            }
            if (m_timeMultiplierFormula.Error != null) {
                M_Formula_FormulaChange(m_timeMultiplierFormula);
            }
            unregisterFormulaEvents();
        }

        public void onRestore() {
            if (m_activationFormula.Error != null) {
                M_Formula_FormulaError(m_activationFormula);
            }
            if (m_timeMultiplierFormula.Error != null) {
                M_Formula_FormulaError(m_timeMultiplierFormula);
            }
            registerFormulaEvents();
        }

        public event GridRemovedHandler GridRemoved;

        public void removeGrid(GridSimulation grid) {
            if (!m_grids.Contains(grid)) {
                return;
            }
            m_grids.Remove(grid);
            if (GridRemoved != null) {
                GridRemoved(this, grid);
            }
        }

        /// <summary>
        /// The live list: changing it directly raises neither GridAdded nor GridRemoved.
        /// </summary>
        public List<GridSimulation> Grids {
            get {
                return m_grids;
            }
        }

        /// <summary>
        /// Lazily yields this group's own grids, then each subgroup's grids depth-first.
        /// </summary>
        public IEnumerable<GridSimulation> GridsRecursive {
            get {
                foreach (GridSimulation g in m_grids) {
                    yield return g;
                }
                foreach (GridGroup gg in m_groups) {
                    foreach (GridSimulation g in gg.GridsRecursive) {
                        yield return g;
                    }
                }
            }
        }

        /// <summary>
        /// Pre-order: each child group comes before its descendants, and this group itself is
        /// excluded.
        /// </summary>
        public IEnumerable<GridGroup> GroupsRecursive {
            get {
                foreach (GridGroup g in m_groups) {
                    yield return g;
                    foreach (GridGroup gg in g.GroupsRecursive) {
                        yield return gg;
                    }
                }
            }
        }

        public event GroupAddedHandler GroupAdded;
        public void addGroup(GridGroup group) {
            if (m_groups.Contains(group)) {
                return;
            }
            m_groups.Add(group);
            if (GroupAdded != null) {
                GroupAdded(this, group);
            }
        }

        public event GroupRemovedHandler GroupRemoved;

        public void removeGroup(GridGroup group) {
            if (!m_groups.Contains(group)) {
                return;
            }
            m_groups.Remove(group);
            if (GroupRemoved != null) {
                GroupRemoved(this, group);
            }
        }

        public List<GridGroup> Groups {
            get {
                return m_groups;
            }
        }

        public event ActivableItemDef.ActivationChangeHandler ActivationChange;

        public bool IsActivated {
            get {
                return m_wasActive;
            }
        }

        public BaseFormula ActivationFormula {
            get {
                return m_activationFormula;
            }
        }

        public BaseFormula TimeMultiplierFormula {
            get {
                return m_timeMultiplierFormula;
            }
        }

        /// <summary>
        /// True when the latest activation product is above zero, while IsActivated can still be
        /// false if time is not advancing.
        /// </summary>
        public bool IsActive {
            get {
                return m_activation > 0;
            }
        }

        public bool IsPaused {
            get {
                // Exact comparison with zero on the latest time increment.
                return m_timeInc == 0;
            }
        }

        public LE.Model.IConsole Console {
            get {
                return m_console;
            }
        }

        public string ActivableId {
            get {
                return m_activableId;
            }
            set {
                // The handler can veto by returning false or rewrite the new id through ref. With
                // several subscribers only the last one's return value counts.
                if (ActivableBeforeIdChange != null) {
                    if (!ActivableBeforeIdChange(this, m_activableId, ref value)) {
                        return;
                    }
                }
                if (m_activableId != value) {
                    m_activableId = value;
                    if (ActivableIdChanged != null) {
                        ActivableIdChanged(this);
                    }
                }
            }
        }

        public event ActivableItemDef.ActivableBeforeIdChangeHandler ActivableBeforeIdChange;
        public event ActivableItemDef.ActivableIdChangedHandler ActivableIdChanged;

        /// <summary>
        /// Example: parent activation 1, formula activation 50 and default speed 20 give activation
        /// 0.5. Speed 20 on the formula's 0–100 range maps to factor 1 on 0–5, so timeInc and the
        /// multiplier equal the parent's.
        /// </summary>
        public void preEvaluate(double parentActivation, double parentTimeInc, double parentTimeMultiplier, List<GridSimulation> gridsToBeEvaluated) {
            // These must be set before evaluate so the formulas see this pass's parent values.
            m_timeIncParentFct.Value = parentTimeInc;
            m_speedParentFct.Value = parentTimeMultiplier;
            // At 60 fps and a parent multiplier of 2 this is 30. A parent multiplier of 0 gives an
            // infinite or NaN value through double division.
            m_fpsOnSpeedParentFct.Value = m_console.SimulationFramesPerSecond / parentTimeMultiplier;
            m_activationFormula.evaluate();
            m_timeMultiplierFormula.evaluate();

            m_activation = parentActivation * LE.Model.Constants.scaleFromPercentRange(m_activationFormula.Value, 0, 1);
            double speedFactor = LE.Model.Constants.scale(m_timeMultiplierFormula.Value, m_timeMultiplierFormula.Minimum, m_timeMultiplierFormula.Maximum, 0, 5);
            m_timeMultiplier = parentTimeMultiplier * speedFactor;
            m_timeInc = parentTimeInc * speedFactor;

            // With activation above zero, children are pre-evaluated and grids collected even when
            // timeInc is zero or below; only the reported state turns inactive. With zero
            // activation the whole subtree is marked inactive and none of its grids is collected.
            if (m_activation > 0) {
                bool isActive = true;
                preEvaluateChildren(gridsToBeEvaluated);

                if (m_timeInc <= 0) {
                    isActive = false;
                }

                setIsActive(isActive);
            } else {
                evaluateAsNotActivated();
            }
        }

        /// <summary>
        /// Reports inactive for this group and every descendant grid and group, without changing
        /// the stored activation or time values.
        /// </summary>
        public void evaluateAsNotActivated() {
            setIsActive(false);
            foreach (GridGroup g in m_groups) {
                g.evaluateAsNotActivated();
            }
            foreach (GridSimulation g in m_grids) {
                g.evaluateAsNotActivated();
            }
        }

        public void evaluateGrid(GridSimulation grid) {
            // Uses the values from this group's latest preEvaluate, so it must follow that call in
            // the same pass.
            grid.evaluate(m_activation, m_timeInc, m_timeMultiplier);
        }

        void preEvaluateChildren(List<GridSimulation> gridsToBeEvaluated) {
            foreach (GridGroup g in m_groups) {
                g.preEvaluate(m_activation, m_timeInc, m_timeMultiplier, gridsToBeEvaluated);
            }
            foreach (GridSimulation i in m_grids) {
                i.preEvaluate();
            }
            // Subgroups add their grids first, so descendants' grids come before this group's own
            // grids in the list.
            gridsToBeEvaluated.AddRange(m_grids);
        }

        private void setIsActive(bool isActive) {
            // ActivationChange fires only on a transition, never twice in a row with the same
            // state.
            if (m_wasActive != isActive) {
                m_wasActive = isActive;
                if (ActivationChange != null) {
                    ActivationChange(isActive);
                }
            }
        }

        void initFormulas() {
            // The wrappers are created first because newHiddenFormulaLinkedToParentTime attaches
            // them to each formula.
            m_timeIncParentFct = new VariableWrapperFunction("__timeInc");
            m_fpsOnSpeedParentFct = new VariableWrapperFunction("__fpsOnSpeed");
            m_speedParentFct = new VariableWrapperFunction("__speed");

            m_activationFormula = newHiddenFormulaLinkedToParentTime();
            m_activationFormula.LogicalName = "activation";
            m_activationFormula.ScopeLevel = 3;
            m_activationFormula.setMinMax(0.0, 100.0);
            m_activationFormula.ActAsVariable = true;
            // Activation defaults to 100 on a 0–100 range, so a new group is fully active.
            m_activationFormula.Value = 100;
            m_activationFormula.LogicalMinimum = 0;
            m_activationFormula.LogicalMaximum = 100;
            m_activationFormula.Description = "Activation and intensity sub-master. 0% means deactivated.";

            // beginUpdate and endUpdate bracket the additions: console globals go in first, then
            // this group's two formulas.
            m_formulaSystem.beginUpdate();

            foreach (IFormula k in m_console.getGlobalFormulas()) {
                m_formulaSystem.addFormula(k);
            }

            m_timeMultiplierFormula = newHiddenFormulaLinkedToParentTime();
            m_timeMultiplierFormula.LogicalName = "speed";
            m_timeMultiplierFormula.setMinMax(0.0, 100.0);
            m_timeMultiplierFormula.ActAsVariable = true;
            // Speed defaults to 20 on a 0–100 range with a logical range of 0–5x.
            m_timeMultiplierFormula.Value = 20;
            m_timeMultiplierFormula.ScopeLevel = 3;
            m_timeMultiplierFormula.LogicalUnit = "x";
            m_timeMultiplierFormula.LogicalMinimum = 0;
            m_timeMultiplierFormula.LogicalMaximum = 5;
            m_timeMultiplierFormula.Description = "Speed sub-master.";

            m_formulaSystem.addFormula(m_activationFormula);
            m_formulaSystem.addFormula(m_timeMultiplierFormula);
            m_formulaSystem.endUpdate();
        }

        public IEnumerable<LE.Model.BaseFormula> Formulas {
            get {
                yield return m_activationFormula;
                yield return m_timeMultiplierFormula;
            }
        }

        void registerFormulaEvents() {
            // Unsubscribing first keeps repeated calls, such as onRestore after construction, from
            // subscribing twice; removing a handler that is not subscribed does nothing.
            unregisterFormulaEvents();
            foreach (BaseFormula f in Formulas) {
                f.FormulaError += new LE.Model.IFormula.FormulaErrorHandler(M_Formula_FormulaError);
                f.FormulaChange += new LE.Model.IFormula.FormulaChangeHandler(M_Formula_FormulaChange);
            }
        }

        void unregisterFormulaEvents() {
            foreach (BaseFormula f in Formulas) {
                f.FormulaError -= new LE.Model.IFormula.FormulaErrorHandler(M_Formula_FormulaError);
                f.FormulaChange -= new LE.Model.IFormula.FormulaChangeHandler(M_Formula_FormulaChange);
            }
        }

        void M_Formula_FormulaChange(LE.Model.IFormula formula) {
            // Keyed by the formula's Guid, so a change clears the warning that
            // M_Formula_FormulaError posted for the same formula.
            m_console.GlobalStatus.onChildEventCleared(formula.Guid, LE.Model.SubsystemStatus.EventLevel.warning);
        }

        void M_Formula_FormulaError(LE.Model.IFormula formula) {
            // Posts the formula's error text as a warning under its Guid, replacing the child
            // event for that formula.
            m_console.GlobalStatus.onChildEvent(formula.Guid, new LE.Model.SubsystemStatus.Event(LE.Model.SubsystemStatus.EventClass.warning, formula.Error, "") { Level = LE.Model.SubsystemStatus.EventLevel.warning });
        }

        private BaseFormula newHiddenFormulaLinkedToParentTime() {
            List<MTPARSERCOMLib.IMTFunction> variables = new List<MTPARSERCOMLib.IMTFunction>();
            variables.Add(m_fpsOnSpeedParentFct);
            variables.Add(m_speedParentFct);
            variables.Add(m_timeIncParentFct);
            // Created through the console with the three parent-time variables and marked hidden.
            BaseFormula result = m_console.newFormula("", variables);
            result.Hidden = true;
            return result;
        }

        public override string ToString() {
            // Null until a name is set.
            return Name;
        }
    }
}
