/*
 * Builds and runs a console's board of faders: two master formulas taken from the console and 64
 * user sliders, each a hidden global formula paired with a SliderFixture that exposes one 0–100 %
 * attribute. The constructor fills the Users and SliderFixtures lists in the same loop, so index i
 * in both refers to the same slider. On each cycle evaluate asks every fixture for its value,
 * either the live attribute or the formula, and pushes it into the parser taken from the first
 * user formula, by zero-based index. save and load persist only user sliders that differ from
 * their defaults, matched back by Name, and reset restores those defaults.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LE.Model.Fixtures;
using MTPARSERCOMLib;
using LE2.Model.Fixtures.Capabilities;

namespace LE.Model.Board
{
    public class BoardManager
    {
        /// <summary>
        /// Count of user sliders built by createUserSliders; their positions run 1 to 64 and their
        /// default names slider1 to slider64.
        /// </summary>
        public const int NB_USER_SLIDERS = 64;

        /// <summary>
        /// m_status is a field initialised before this body runs, so its Parent can be linked to
        /// the console status before the sliders are created; a failure during creation is reported
        /// through that status.
        /// </summary>
        public BoardManager(IConsole console)
        {
            this.m_console = console;
            this.Status.Parent = console.Status;
            this.createMasterSliders();
            this.createUserSliders();
        }

        /// <summary>
        /// Writes a slider element only for user sliders that differ from a fresh one: a slider
        /// still acting as a variable, at value 0 and with its default logical name is skipped. The
        /// index counts every slider, skipped or not, so the slider at index 2 is compared with the
        /// name slider3.
        /// </summary>
        public void save(XmlNode node)
        {
            XmlNode usersNode = XmlHelpers.createChild(node, "users");
            int sliderIndex = 0;
            foreach (BaseFormula baseFormula in this.Users)
            {
                if (!baseFormula.ActAsVariable || baseFormula.Value != 0.0 || !(baseFormula.LogicalName == this.defaultNameFor(sliderIndex)))
                {
                    XmlNode sliderNode = XmlHelpers.createChild(usersNode, "slider");
                    XmlHelpers.setAttribute(sliderNode, "logicalName", baseFormula.LogicalName);
                    XmlHelpers.setAttribute(sliderNode, "name", baseFormula.Name);
                    baseFormula.save(XmlHelpers.createChild(sliderNode, "formula"));
                }
                sliderIndex++;
            }
        }

        /// <summary>
        /// A missing users element leaves every slider as it is. Sliders not mentioned in the XML
        /// are also left unchanged, so load on its own does not return them to defaults.
        /// </summary>
        public void load(XmlNode node)
        {
            XmlNode optionalChild = XmlHelpers.getOptionalChild(node, "users");
            if (optionalChild != null)
            {
                foreach (object obj in optionalChild.ChildNodes)
                {
                    XmlNode xmlNode = (XmlNode)obj;
                    if (xmlNode.Name == "slider")
                    {
                        string text = XmlHelpers.getMandatoryAttributeAsString(xmlNode, "name");
                        string logicalName = XmlHelpers.getMandatoryAttributeAsString(xmlNode, "logicalName");
                        // Each element is matched to an existing user formula by its name
                        // attribute, not by logicalName, and an element whose name matches none is
                        // ignored. Within this class Name is only set at creation (slider1 to
                        // slider64), while LogicalName can be renamed, so Name serves as the
                        // lookup key.
                        BaseFormula baseFormula = System.Linq.Enumerable.FirstOrDefault<BaseFormula>(this.Users, (BaseFormula s) => s.Name == text);
                        if (baseFormula != null)
                        {
                            baseFormula.LogicalName = logicalName;
                            baseFormula.load(XmlHelpers.getMandatoryChild(xmlNode, "formula"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs a FormulaManualInputMode over all user formulas, calling set then apply. Afterwards
        /// it restores each logical name to its default and each value to 0, leaving Name
        /// untouched; for example the fifth slider gets the logical name slider5.
        /// </summary>
        public void reset()
        {
            FormulaManualInputMode formulaManualInputMode = new FormulaManualInputMode
            {
                Formulas = this.Users
            };
            formulaManualInputMode.set();
            formulaManualInputMode.apply();
            int i = 0;
            foreach (BaseFormula baseFormula in this.Users)
            {
                baseFormula.LogicalName = this.defaultNameFor(i);
                baseFormula.Value = 0.0;
                i++;
            }
        }

        /// <summary>
        /// Turns a zero-based index into the one-based default name: index 0 gives slider1, index
        /// 63 gives slider64.
        /// </summary>
        private string defaultNameFor(int sliderIndex)
        {
            return string.Format("slider{0}", sliderIndex + 1);
        }

        public SubsystemStatus Status
        {
            get
            {
                return this.m_status;
            }
        }

        /// <summary>
        /// Takes the parser from the first user formula, so Users must not be empty, because First
        /// throws otherwise. Values go to the parser by zero-based index in list order, so the
        /// fixture at position 1 sets slider index 0. readyToEvaluateAttributes is passed through
        /// to each fixture, which decides whether its attribute overrides its formula.
        /// </summary>
        public void evaluate(bool readyToEvaluateAttributes)
        {
            int sliderIndex = 0;
            MTParser parser = System.Linq.Enumerable.First<BaseFormula>(this.m_users).getParser();
            foreach (SliderFixture sliderFixture in this.m_sliderFixtures)
            {
                double sliderValue = sliderFixture.evaluate(readyToEvaluateAttributes);
                parser.setSliderValue(sliderIndex, sliderValue);
                sliderIndex++;
            }
        }

        public List<IFormula> Masters
        {
            get
            {
                return this.m_masters;
            }
        }

        public List<BaseFormula> Users
        {
            get
            {
                return this.m_users;
            }
        }

        public List<SliderFixture> SliderFixtures
        {
            get
            {
                return this.m_sliderFixtures;
            }
        }

        /// <summary>
        /// Any failure is wrapped as a parsing error on Status via setErrorAndThrow. Masters ends
        /// up holding the time multiplier formula first and the master intensity formula second.
        /// </summary>
        private void createMasterSliders()
        {
            try
            {
                this.addMasterSlider(this.m_console.TimeMultiplierFormula);
                this.addMasterSlider(this.m_console.MasterIntensityFormula);
            }
            catch (Exception e)
            {
                this.Status.setErrorAndThrow(new SubsystemStatus.Event(SubsystemStatus.EventClass.PARSING_ERROR, "Error creating master board sliders", e));
            }
        }

        private void addMasterSlider(IFormula formula)
        {
            this.m_masters.Add(formula);
        }

        /// <summary>
        /// Each slider gets a hidden global formula that acts as a variable, with a 0 to 100 %
        /// range and a starting value of 0, plus a fixture with the one-based position i. Both are
        /// added in the same iteration, which keeps Users and SliderFixtures aligned by index.
        /// </summary>
        private void createUserSliders()
        {
            try
            {
                for (int i = 1; i <= NB_USER_SLIDERS; i++)
                {
                    string text = this.defaultNameFor(i - 1);
                    BaseFormula baseFormula = this.m_console.newGlobalHiddenFormula();
                    baseFormula.ActAsVariable = true;
                    baseFormula.Name = text;
                    baseFormula.LogicalName = text;
                    baseFormula.LogicalUnit = "%";
                    baseFormula.LogicalMinimum = 0.0;
                    baseFormula.LogicalMaximum = 100.0;
                    baseFormula.ScopeLevel = 97;
                    baseFormula.Value = 0.0;
                    baseFormula.setMinMax(0.0, 100.0);
                    this.addUserFormula(baseFormula);
                    this.m_sliderFixtures.Add(new BoardManager.SliderFixture(baseFormula, i, this.m_console));
                }
            }
            catch (Exception e)
            {
                this.Status.setErrorAndThrow(new SubsystemStatus.Event(SubsystemStatus.EventClass.PARSING_ERROR, "Error creating user board sliders", e));
            }
        }

        /// <summary>
        /// A change on a formula clears the warning that Formula_FormulaError recorded under that
        /// formula's Guid.
        /// </summary>
        private void Formula_FormulaChange(IFormula formula)
        {
            this.Status.onChildEventCleared(formula.Guid, SubsystemStatus.EventLevel.WARNING);
        }

        /// <summary>
        /// Records the formula's error text as a range-check child event at warning level, keyed by
        /// the formula's Guid.
        /// </summary>
        private void Formula_FormulaError(IFormula formula)
        {
            this.Status.onChildEvent(formula.Guid, new SubsystemStatus.Event(SubsystemStatus.EventClass.RANGE_CHECK, formula.Error, "")
            {
                Level = SubsystemStatus.EventLevel.WARNING
            });
        }

        /// <summary>
        /// Both status handlers are hooked before the formula joins Users, so every user formula
        /// reports its errors and changes to Status.
        /// </summary>
        private void addUserFormula(BaseFormula formula)
        {
            formula.FormulaError += this.Formula_FormulaError;
            formula.FormulaChange += this.Formula_FormulaChange;
            this.m_users.Add(formula);
        }

        private IConsole m_console;

        private SubsystemStatus m_status = new SubsystemStatus();

        private List<IFormula> m_masters = new List<IFormula>();

        private List<BaseFormula> m_users = new List<BaseFormula>();

        private List<SliderFixture> m_sliderFixtures = new List<SliderFixture>();

        /// <summary>
        /// Exposes one user slider to the fixture system. It carries a single 0–100 % slider
        /// attribute, follows its formula's logical name for Group and Name, and registers itself
        /// with the console as an internal fixture.
        /// </summary>
        public class SliderFixture : Fixture
        {
            public SliderFixture(BaseFormula formula, int position, IConsole console) : base(null, console)
            {
                // Builds the id from the position padded to two characters, with spaces turned
                // into zeros: position 5 gives "SLI 5" and then SLI05, while position 64 gives
                // SLI64.
                string text = string.Format("SLI{0,2}", position).Replace(' ', '0');
                this.m_formula = formula;
                this.Group = formula.LogicalName;
                this.Id = text;
                this.Position = position;
                // Keeps Group in step with later renames of the formula; onDelete removes this
                // handler again.
                formula.LogicalNameChanged += this.Formula_LogicalNameChanged;
                this.initAttributes();
                console.Registrar.addInternalFixture(this);
                console.addUnusedAttributes(this.Attributes);
            }

            /// <summary>
            /// Undoes the constructor's registration: it unhooks the rename handler, removes the
            /// fixture from the registrar and withdraws its attributes from the console's unused
            /// attributes.
            /// </summary>
            public void onDelete()
            {
                this.m_formula.LogicalNameChanged -= this.Formula_LogicalNameChanged;
                this.Console.Registrar.removeInternalFixture(this);
                this.Console.removeUnusedAttributes(this.Attributes);
            }

            /// <summary>
            /// When attributes may be read, a modified attribute is committed and its value
            /// overrides the formula, while an unmodified one clears the override. When they may
            /// not be read, the override flag from the last ready call stays as it was. The formula
            /// is evaluated only while it is not overridden, and its value is returned either way.
            /// </summary>
            public double evaluate(bool readyToEvaluateAttributes)
            {
                if (readyToEvaluateAttributes)
                {
                    if (this.m_attribute.IsModified)
                    {
                        this.m_attribute.commitValue();
                        this.m_formula.IsOverridden = true;
                        this.m_formula.Value = this.m_attribute.Value;
                    }
                    else
                    {
                        this.m_formula.IsOverridden = false;
                    }
                }
                if (!this.m_formula.IsOverridden)
                {
                    this.m_formula.evaluate();
                }
                return this.m_formula.Value;
            }

            private void initAttributes()
            {
                // Creates a single attribute named slider with a 0 to 100 range, default 0, unit %
                // and HTP merge mode. Its value is committed at once and it sits at offset 0;
                // m_attribute keeps it for evaluate.
                LE.Model.Fixtures.GenericAttribute genericAttribute = new LE.Model.Fixtures.GenericAttribute(new AttributeInfo("slider", LE.Model.Fixtures.Attribute.EAttributeType.slider, "effect", 0.0, 100.0, 0.0, "%", LE.Model.Fixtures.Attribute.EMergeMode.HTP));
                genericAttribute.setup(this);
                genericAttribute.commitValue();
                genericAttribute.FixtureOffset = 0;
                this.m_attributes.Add(genericAttribute);
                this.m_attribute = genericAttribute;
            }

            public override List<LE.Model.Fixtures.Attribute> Attributes
            {
                get
                {
                    return this.m_attributes;
                }
            }

            private void Formula_LogicalNameChanged(BaseFormula formula)
            {
                this.Group = formula.LogicalName;
            }

            /// <summary>
            /// Reports the formula's logical name, so renaming a slider also renames its fixture.
            /// </summary>
            public override string Name
            {
                get
                {
                    return this.m_formula.LogicalName;
                }
            }

            public override List<Output> Outputs
            {
                get
                {
                    return this.m_outputs;
                }
            }

            /// <summary>
            /// Left empty, so the generated SLInn ids are accepted as they are.
            /// </summary>
            protected override void validateId(ref string id)
            {
            }

            /// <summary>
            /// Orders fixtures by the base-26 value of the upper-cased Id plus a fixed offset of
            /// one million.
            /// </summary>
            protected override ulong computeIdOrder()
            {
                return base.convertBase26ToInt(base.Id.ToUpperInvariant()) + 1000000UL;
            }

            private BaseFormula m_formula;

            private LE.Model.Fixtures.Attribute m_attribute;

            private List<LE.Model.Fixtures.Attribute> m_attributes = new List<LE.Model.Fixtures.Attribute>();

            /// <summary>
            /// This class never adds to this list.
            /// </summary>
            private List<Output> m_outputs = new List<Output>();
        }
    }
}
