/*
 * Models one patched fixture: a template descriptor, the mode chosen from it, a DMX universe and a
 * zero-based start address, plus an id, a position and a group. A fixture is built either by
 * createFromTemplate or by load from XML; both end in setup, which sets the mode and claims the
 * address range in the universe's address space. save writes the same fields back. Mode, address
 * and universe changes release and re-claim slots in that address space and try to restore the
 * previous state when a claim fails, while events report property changes and evaluate writes any
 * running action into a DMX buffer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;

namespace LE.Model.Fixtures
{
    public class Fixture
    {
        #region Exceptions
        /// <summary>
        /// Raised when no free block is large enough; carries the universe that was searched.
        /// </summary>
        public class UniverseFullException : ValidationException
        {
            DMXUniverse m_universe;
            public UniverseFullException(DMXUniverse universe, string msg) : base(msg, "")
            {
                m_universe = universe;
            }
            public DMXUniverse Universe { get { return m_universe; } }
        }

        /// <summary>
        /// Wraps any non-validation failure in load together with the saved identity of the
        /// fixture.
        /// </summary>
        public class LoadFixtureException : System.Exception
        {
            public string Id;
            public string templateId;
            public string modeId;
            public int address;
            public DMXUniverse universe;

            public LoadFixtureException(
                DMXUniverse universe,
                string id,
                string fixtureManufacturer,
                string fixtureName,
                string templateId,
                string modeId,
                int dmxAddress,
                Exception inner) :
                base("Error loading fixture " + id + " (" +
                                 fixtureManufacturer + " " + fixtureName + ")", inner)
            {
                Id = id;
                this.templateId = templateId;
                this.modeId = modeId;
                this.address = dmxAddress;
                this.universe = universe;
            }
        }
        public class ChangeFixtureAddressException : ValidationException
        {
            public Fixture fixture;
            public DMXUniverse universe;
            public int address;
            public Fixture conflictingFixture;

            /// <summary>
            /// Builds a message with the one-based address and, when known, the fixture that holds
            /// it.
            /// </summary>
            static string formatMsg(DMXUniverse universe, int dmxAddress, Fixture conflictingFixture)
            {
                string msg = string.Format("Cannot patch fixture at universe {0}:{1}.", universe.ToString(), dmxAddress + 1);
                if (conflictingFixture != null)
                {
                    msg += " Conflict with fixture " + conflictingFixture.ToString() + ".";
                }
                return msg;
            }

            public ChangeFixtureAddressException(
                Fixture fixture,
                DMXUniverse universe,
                int dmxAddress,
                Fixture conflictingFixture) :
                base(formatMsg(universe, dmxAddress, conflictingFixture), "")
            {
                this.fixture = fixture;
                this.universe = universe;
                this.address = dmxAddress;
                this.conflictingFixture = conflictingFixture;
            }
        }
        #endregion

        private string m_id;
        private bool m_isDeleted;
        private Mode m_mode;
        private int m_position;
        private ulong m_idOrder;
        private IConsole m_console;
        private FixtureTemplate m_template;
        private FixtureTemplateDescriptor m_templateDescriptor;
        private DMXUniverse m_dmxUniverse;
        private ActionExecution m_currentAction;
        /// <summary>
        /// Stays -1 until setup assigns a real address.
        /// </summary>
        private int m_dmxAddress = -1;
        private string m_group = "";

        public Fixture(DMXUniverse dmxUniverse, IConsole console)
        {
            m_dmxUniverse = dmxUniverse;
            m_console = console;
        }
        /// <summary>
        /// Loads only the requested mode when a mode id is given. With no id, or when that mode
        /// comes back null, it loads the whole template and uses its default mode. Address, id,
        /// position and group are then chosen before setup patches the fixture.
        /// </summary>
        public void createFromTemplate(FixtureTemplateDescriptor template, NewFixtureConfiguration configuration)
        {
            m_templateDescriptor = template;
            Mode mode = null;
            if( configuration.modeId != "")
            {
                mode = loadTemplateMode(template, configuration.modeId);
            }
            if(mode == null)
            {
                loadTemplate(template);
                mode = m_template.DefaultMode;
            }
            var dmxAddress = configuration.dmxAddress;
            if (configuration.useNextAvailableAddress)
            {
                // Here the configured address serves as the search offset. When the universe
                // allows overlap, the search returns 0 whatever the offset.
                dmxAddress = m_dmxUniverse.AddressSpace.findFirstAvailableBlock(mode.NbChannels, configuration.dmxAddress, configuration.alignment);
                if (dmxAddress == -1)
                {
                    throw new Fixture.UniverseFullException(m_dmxUniverse, "Universe " + m_dmxUniverse.ToString() + " is full. Required channels for this fixture: " + mode.NbChannels + ".");
                }
            }
            // An empty id leaves the current id untouched rather than going through validation.
            if (configuration.id.Length > 0)
            {
                Id = configuration.id;
            }
            
            Position = configuration.position;

            if (configuration.group != "")
            {
                Group = configuration.group;
            }
            else
            {
                Group = template.Name;
            }

            // Runs last, since setup claims address slots and needs the mode's channel count.
            setup(mode, dmxAddress);
        }

       /// <summary>
       /// Restores a fixture from its saved XML node. The template is looked up by id, and the mode
       /// by saved id, with the saved mode name as a last resort.
       /// </summary>
       public void load(XmlNode fixtureNode, FixtureLibrary library)
       {
            var loadedId = XmlHelpers.getMandatoryChildAsString(fixtureNode, "id");
            var templateId = XmlHelpers.getMandatoryChildAsString(fixtureNode, "templateId");
            var manufacturer = XmlHelpers.getMandatoryChildAsString(fixtureNode, "manufacturer");
            var name = XmlHelpers.getMandatoryChildAsString(fixtureNode, "name");
            var modeId = XmlHelpers.getMandatoryChildAsString(fixtureNode, "mode");
            var modeName = XmlHelpers.getOptionalChildAsString(fixtureNode, "modeName", "Unknown");
            var dmxAddress = (int)XmlHelpers.getMandatoryChildAsDouble(fixtureNode, "dmxAddress");
            // Position and group are set before the try, so their errors are not wrapped in
            // LoadFixtureException.
            Position = (int)XmlHelpers.getMandatoryChildAsDouble(fixtureNode, "position");
            Group = XmlHelpers.getOptionalChildAsString(fixtureNode, "group", name);
            try
            {
                m_templateDescriptor = library.getFixtureTemplate(templateId);
                var mode = loadTemplateMode(m_templateDescriptor, modeId);
                if(mode == null)
                {
                    try
                    {
                        // The FixtureTemplate property loads every mode first, so this can find a
                        // mode that the single-mode load did not return.
                        mode = FixtureTemplate.getModeById(modeId);
                    }
                    catch (Exception)
                    {
                        mode = FixtureTemplate.getModeByName(modeName);
                    }
                    
                }
                // Setting Id validates it, so a bad id throws before any address slot is claimed.
                Id = loadedId;
                setup(mode, dmxAddress);
                // Applied after setup because the Mode setter resets these settings to those
                // carried from any previous mode, or to defaults.
                if (mode.HasPanOrTilt)
                {
                    mode.IsPanInverted = XmlHelpers.getOptionalAttributeAsBool(fixtureNode, "panInverted", false);
                    mode.IsTiltInverted = XmlHelpers.getOptionalAttributeAsBool(fixtureNode, "tiltInverted", false);
                    mode.PanOffsetDegrees = XmlHelpers.getOptionalAttributeAsDouble(fixtureNode, "panOffset", 0);
                    mode.MonitorPanOffsetDegrees = XmlHelpers.getOptionalAttributeAsDouble(fixtureNode, "monitorPanOffset", 0);
                    mode.TiltOffsetDegrees = XmlHelpers.getOptionalAttributeAsDouble(fixtureNode, "tiltOffset", 0);
                }
            }
            catch (ValidationException)
            {
                // Validation errors such as address conflicts keep their own message; everything
                // else is wrapped with the fixture's identity.
                throw;
            }
            catch (Exception e)
            {
                throw new LoadFixtureException(m_dmxUniverse, loadedId, manufacturer, name, templateId, modeId, dmxAddress, e);
            }
        }

        /// <summary>
        /// Base fixtures report no activable item.
        /// </summary>
        public virtual LE2.Model.Grid.ActivableItem AssociatedActivableItem { get { return null; } }

        public DMXUniverse DMXUniverse
        {
            get { return m_dmxUniverse; }
            // Moving to another universe keeps the current address; assigning the same universe
            // object does nothing.
            set
            {
                if (value == DMXUniverse)
                {
                    return;
                }
                setUniverse(value, DMXAddress);
            }
        }

        public void setUniverseAndAddress(DMXUniverse universe, int newAddress)
        {
            setUniverse(universe, newAddress);
        }

        /// <summary>
        /// Writes the fields that load reads. The pan and tilt attributes are written only when
        /// they differ from the defaults load assumes, so a missing attribute reads back as the
        /// same value.
        /// </summary>
        public void save(XmlNode fixtureNode)
        {
            if (Mode == null)
            {
                throw new Exception("Must setup the fixture before saving");
            }
            try
            {
                XmlHelpers.setChildValue(fixtureNode, "id", Id);
                XmlHelpers.setChildValue(fixtureNode, "manufacturer", m_templateDescriptor.Manufacturer);
                XmlHelpers.setChildValue(fixtureNode, "name", m_templateDescriptor.Name);
                XmlHelpers.setChildValue(fixtureNode, "templateId", m_templateDescriptor.Id);
                XmlHelpers.setChildValue(fixtureNode, "mode", Mode.Id);
                XmlHelpers.setChildValue(fixtureNode, "modeName", Mode.Name);
                XmlHelpers.setChildValue(fixtureNode, "dmxAddress", DMXAddress);
                XmlHelpers.setChildValue(fixtureNode, "position", Position);
                XmlHelpers.setChildValue(fixtureNode, "group", Group);
                if (Mode.HasPanOrTilt)
                {
                    if (Mode.IsPanInverted)
                    {
                        XmlHelpers.setAttribute(fixtureNode, "panInverted", true);
                    }
                    if (Mode.IsTiltInverted)
                    {
                        XmlHelpers.setAttribute(fixtureNode, "tiltInverted", true);
                    }
                    if (Mode.PanOffsetDegrees != 0)
                    {
                        XmlHelpers.setAttribute(fixtureNode, "panOffset", Mode.PanOffsetDegrees);
                    }
                    if (Mode.MonitorPanOffsetDegrees != 0)
                    {
                        XmlHelpers.setAttribute(fixtureNode, "monitorPanOffset", Mode.MonitorPanOffsetDegrees);
                    }
                    if (Mode.TiltOffsetDegrees != 0)
                    {
                        XmlHelpers.setAttribute(fixtureNode, "tiltOffset", Mode.TiltOffsetDegrees);
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("Error saving fixture " + Id, e);
            }
        }

       public IConsole Console { get { return m_console; } }

        public bool canChangeAddress(int newAddress, out Fixture conflictingFixure)
        {
            return m_dmxUniverse.AddressSpace.canChangeFixtureAddress( this, newAddress, out conflictingFixure );
        }

        /// <summary>
        /// Tests the fixture's current address against another address space without changing
        /// either space.
        /// </summary>
        public bool canChangeUniverse( DMXUniverseAddressSpace universe, out Fixture conflictingFixure)
        {
            return universe.canChangeFixtureAddress(this, DMXAddress, out conflictingFixure);
        }

        /// <summary>
        /// Re-claims the slots released by delete; clearing first removes any existing entry so the
        /// fixture is not listed twice. If fillAddresses throws because another fixture took those
        /// addresses, the fixture stays marked deleted.
        /// </summary>
        public void restore()
        {
            if( m_isDeleted)
            {
                m_dmxUniverse.AddressSpace.clearAddresses(this);
                m_dmxUniverse.AddressSpace.fillAddresses(this);
                m_isDeleted = false;
            }
        }

        /// <summary>
        /// Releases the slots but keeps mode, address and universe, so restore can patch the
        /// fixture back in place.
        /// </summary>
        public void delete()
        {
            m_dmxUniverse.AddressSpace.clearAddresses(this);
            m_isDeleted = true;
        }

        public FixtureTemplateDescriptor FixtureTemplateDescriptor { get { return m_templateDescriptor; } }

        public IList<Mode> Modes
        {
            get
            {
                return FixtureTemplate.Modes;
            }
        }

        /// <summary>
        /// On first use, loads every mode when the template was created with only one. m_template
        /// must already exist, which createFromTemplate and load arrange.
        /// </summary>
        FixtureTemplate FixtureTemplate
        {
            get
            {
                if (!m_template.AreAllModesLoaded)
                {
                    m_template.load(m_templateDescriptor.XmlDocument, false);
                }
                return m_template;
            }
        }

        private void setup(Mode mode, int dmxAddress)
        {
            // m_dmxAddress is set before Mode so the Mode setter claims slots at the target
            // address. The DMXAddress assignment then matches the stored value and returns at
            // once.
            m_dmxAddress = dmxAddress;
            Mode = mode;
            DMXAddress = dmxAddress;
        }

        public Mode getModeById(string id)
        {
            return FixtureTemplate.getModeById(id);
        }

        public Mode Mode
        {
            get { return m_mode; }
            set
            {
                bool panInverted = false;
                bool tiltInverted = false;
                double panOffset = 0;
                double monitorPanOffset = 0;
                double tiltOffset = 0;
                if (value == null)
                {
                    return;
                }
                // Modes are compared by Id, so assigning the same mode again keeps the current
                // slots and settings.
                if( m_mode != null && m_mode.Id == value.Id)
                {
                    return;
                }
                // Pan and tilt settings carry over from the outgoing mode; with no previous mode
                // they start at defaults.
                if (m_mode != null)
                {
                    panInverted = m_mode.IsPanInverted;
                    tiltInverted = m_mode.IsTiltInverted;
                    panOffset = m_mode.PanOffsetDegrees;
                    monitorPanOffset = m_mode.MonitorPanOffsetDegrees;
                    tiltOffset = m_mode.TiltOffsetDegrees;
                }
                // Slots are released before the switch because the new mode may have a different
                // width; setDMXAddress then checks and claims the range with that new width.
                m_dmxUniverse.AddressSpace.clearAddresses(this);
                Mode prevMode = m_mode;
                m_mode = value;
                m_mode.use(this);
                try
                {
                    // Calls setDMXAddress directly, because the DMXAddress setter would skip an
                    // address that has not changed.
                    setDMXAddress(m_dmxAddress);
                }
                catch(Exception)
                {
                    // On failure the previous mode is reinstated and its slots re-claimed. On a
                    // first setup there is no previous mode, and the exception simply propagates.
                    if( prevMode != null )
                    {
                        m_dmxUniverse.AddressSpace.clearAddresses(this);
                        m_mode = prevMode;
                        m_mode.use(this);
                        m_dmxUniverse.AddressSpace.fillAddresses(this);
                    }
                    throw;
                }
                if (m_mode.HasPanOrTilt)
                {
                    m_mode.IsPanInverted = panInverted;
                    m_mode.IsTiltInverted = tiltInverted;
                    m_mode.PanOffsetDegrees = panOffset;
                    m_mode.MonitorPanOffsetDegrees = monitorPanOffset;
                    m_mode.TiltOffsetDegrees = tiltOffset;
                }
            }
        }

        public int DMXAddress
        {
            get { return m_dmxAddress; }
            set
            {
                if (value == DMXAddress)
                {
                    return;
                }
                setDMXAddress(value);
            }
        }

        private void setUniverse( DMXUniverse universe, int newAddress )
        {
            if( universe.Id == DMXUniverse.Id)
            {
                // A universe with the same Id reduces to an address change.
                DMXAddress = newAddress;
                return;
            }
            Fixture conflictingFixture;
            if (!universe.AddressSpace.canChangeFixtureAddress(this, newAddress, out conflictingFixture))
            {
                throw new ChangeFixtureAddressException(this, universe, newAddress, conflictingFixture);
            }
            var prevAddress = m_dmxAddress;
            try
            {
                m_dmxAddress = newAddress;
                // Slots in the target space are claimed before the old ones are released, and
                // m_dmxUniverse switches only afterwards. A failed claim therefore leaves the
                // fixture patched where it was, with its old address restored.
                universe.AddressSpace.fillAddresses(this);
                m_dmxUniverse.AddressSpace.clearAddresses(this);
                m_dmxUniverse = universe;
                // Every output is forced to report a changed value after the move.
                forceValueChanged();
            }
            catch (Exception e)
            {
                m_dmxAddress = prevAddress;
                throw new Exception("Unable to change universe: " + universe.ToString(), e);
            }
            Mode.DMXAddress = newAddress;
            // DMXAddressChange fires only when the address actually moved; DMXUniverseChange fires
            // after every successful move.
            if (prevAddress != newAddress && DMXAddressChange != null)
                DMXAddressChange(this);
            if (DMXUniverseChange != null)
                DMXUniverseChange(this);
        }

        /// <summary>
        /// Returns the logical part whose range holds the start address, or the first part when
        /// none does.
        /// </summary>
        public DMXUniverse.LogicalPart computeDMXUniverseLogicialPart()
        {
            foreach( var lpart in DMXUniverse.LogicalParts )
            {
                if( DMXAddress >= lpart.addressOffset && DMXAddress < lpart.addressOffset + lpart.nbAddresses)
                {
                    return lpart;
                }
            }
            return DMXUniverse.LogicalParts[0];
        }
        int findNextValidAddress(int startAddress, int inc)
        {
            if( inc == 0)
            {
                inc = 1;
            }
            var testAddress = startAddress + inc;
            Fixture conflictingFixture = null;
            while(!canChangeAddress(testAddress, out conflictingFixture))
            {
                testAddress += inc;
                if(testAddress < 0 || testAddress >= 511)
                {
                    return -1;
                }
            }
            return testAddress;
        }
        /// <summary>
        /// Runs a precheck, then releases and re-claims the slots. A conflict caught by the
        /// precheck leaves the slots untouched.
        /// </summary>
        void setDMXAddress(int value)
        {
            if (Mode == null)
            {
                throw new Exception("Call setup before changing the dmx value");
            }
            Fixture conflictingFixture;
            if (!canChangeAddress(value, out conflictingFixture))
            {
                throw new ChangeFixtureAddressException(this, m_dmxUniverse, value, conflictingFixture);
            }
            var prevAddress = m_dmxAddress;
            try
            {
                m_dmxUniverse.AddressSpace.clearAddresses(this);
                m_dmxAddress = value;
                m_dmxUniverse.AddressSpace.fillAddresses(this);
            }
            catch (Exception e)
            {
                // Restores the old address and tries to re-claim it; a second failure is ignored
                // so that the original error is the one reported.
                m_dmxAddress = prevAddress;
                try
                {
                    m_dmxUniverse.AddressSpace.fillAddresses(this);
                }
                catch
                {
                }
                throw new Exception("Unable to change the dmx address", e);
            }

            Mode.DMXAddress = value;

            // Unlike in setUniverse, this event fires after every successful call, including the
            // call from the Mode setter where the address stays the same.
            if (DMXAddressChange != null)
                DMXAddressChange(this);
        }

        public int NbChannels { get { return Mode.NbChannels; }}

        public virtual string Id 
        { 
            get { return m_id; } 
            set 
            { 
                setId(value);
            } 
        }

        /// <summary>
        /// validateId normalises the value and throws before anything changes. BeforeIdChange runs
        /// while Id still returns the old id; then the id, its sort key and IdChange follow.
        /// </summary>
        void setId(string value)
        {
            validateId(ref value);
            if (value != m_id)
            {
                if (BeforeIdChange != null)
                {
                    BeforeIdChange(this, value);
                }
                m_id = value;
                m_idOrder = computeIdOrder();
                fireIdChange();
            }
        }

        protected virtual ulong computeIdOrder()
        {
            return convertBase26ToInt(m_id);
        }

        protected void fireIdChange()
        {
            if (IdChange != null)
                IdChange(this);
        }

        /// <summary>
        /// Trims and upper-cases the id in place, then requires 1 to 4 characters that
        /// Constants.isAllLetters accepts.
        /// </summary>
        protected virtual void validateId(ref string id)
        {
            id = id.Trim();
            id = id.ToUpper();
            if (id.Length == 0)
            {
                throw new ValidationException("I see no id but emptiness.", "");
            }
            if (id.Length > 4)
            {
                throw new ValidationException(id + " is too long. Try using at most " + 4 + " characters.", "");
            }
            if (!Constants.isAllLetters(id))
            {
                throw new ValidationException(id + " contains unhealthy characters. Use only letters since numbers are appended to attribute groups.", "");
            }
        }

        public delegate void IdChangeDelegate(Fixture fixture);
        public delegate void BeforeIdChangeDelegate(Fixture fixture, string newName);

        public event IdChangeDelegate IdChange;
        public event BeforeIdChangeDelegate BeforeIdChange;

        public delegate void DMXAddressChangeDelegate(Fixture fixture);
        public event DMXAddressChangeDelegate DMXAddressChange;
        public delegate void DMXUniverseChangeDelegate(Fixture fixture);
        public event Constants.FixturePositionChangeHanlder PositionChange;
        public event DMXUniverseChangeDelegate DMXUniverseChange;

        public ulong IdOrder { get { return m_idOrder; } }

        public int Position
        {
            get
            {
                return m_position;
            }
            set
            {
                setPosition(value);
            }
        }

        void setPosition( int value )
        {
            // PositionChange fires only when the value actually differs; setGroup follows the same
            // rule for GroupChange.
            if (m_position != value)
            {
                m_position = value;
                if (PositionChange != null)
                    PositionChange(this);
            }
        }

        public event Constants.FixtureGroupChangeHanlder GroupChange;
        public string Group
        {
            get
            {
                return m_group;
            }
            set
            {
                setGroup(value);
            }
        }
        
        void setGroup( string group)
        {
            if (m_group != group)
            {
                m_group = group;
                if (GroupChange != null)
                    GroupChange(this);
            }
        }

        public string Manufacturer { get { return m_templateDescriptor.Manufacturer; } }
        public virtual string Name { get { return m_templateDescriptor.Name; } }


        public virtual List<Attribute> Attributes { get { return Mode.Attributes; } }
        /// <summary>
        /// Ordinal, case-sensitive match over the current mode's attributes; throws
        /// NotFoundException rather than returning null.
        /// </summary>
        public Attribute getAttributeById(string id)
        {
            foreach (var att in Attributes)
            {
                if (string.Equals(att.Id, id, StringComparison.Ordinal))
                {
                    return att;
                }
            }
            throw new NotFoundException("No attribute has this id: " + id);
        }

        public virtual List<Output> Outputs { get { return Mode.Outputs; } }

        /// <summary>
        /// Starts the named action and returns it. It returns null without starting anything when a
        /// non-cancelled action is running or the mode has no used action of that name. A cancelled
        /// action that evaluate has not yet cleared can be replaced.
        /// </summary>
        public LE2.Model.Fixtures.Capabilities.FixtureAction executeAction(string name)
        {
            if(m_currentAction != null && !m_currentAction.cancelled)
            {
                return null;
            }
            var action = Mode.getActionByName(name);
            if (action == null || !action.isUsed)
            {
                return null;
            }
            m_currentAction = new ActionExecution(action);
            return action;
        }
        public void cancelAction()
        {
            if(m_currentAction != null)
            {
                m_currentAction.cancel();
            }
        }

        /// <summary>
        /// Reads m_currentAction once into a local and works on that copy. The action writes at the
        /// fixture's start address on each call. It ends when cancelled, or once its Duration in
        /// seconds has passed since it started, with -1 meaning no time limit. Ending clears the
        /// action and forces every output to report a change.
        /// </summary>
        public void evaluate(IDMXBuffer dmx)
        {
            var action = m_currentAction;
            if (action != null)
            {
                action.execute(m_dmxAddress, dmx);
                if (action.cancelled || (action.currentAction.Duration != -1 && DateTime.Now - action.startTime > TimeSpan.FromSeconds(action.currentAction.Duration)))
                {
                    m_currentAction = null;
                    forceValueChanged();
                }
            }
        }

        void forceValueChanged()
        {
            foreach (var output in Outputs)
            {
                output.forceValueChanged();
            }
        }

        public override string ToString()
        {
            return Id + " (" + Manufacturer + " " + Name + ")";
        }

        void loadTemplate(FixtureTemplateDescriptor template)
        {
            m_templateDescriptor = template;
            m_template = new FixtureTemplate();
            m_template.load(template.XmlDocument, false);
        }

        /// <summary>
        /// Replaces m_template with one loaded for a single mode; callers treat a null result as
        /// that mode not being available.
        /// </summary>
        Mode loadTemplateMode(FixtureTemplateDescriptor template, string modeId)
        {
            m_template = new FixtureTemplate();
            return m_template.load(template.XmlDocument, modeId);
        }

        /// <summary>
        /// Reads letters as digits A=1 to Z=26 in base 27, so no letter counts as zero and longer
        /// ids sort after shorter ones. For example "Z" is 26, "AA" is 27+1=28 and "AB" is 27+2=29.
        /// </summary>
        protected ulong convertBase26ToInt(string number)
        {
            ulong dec = 0;
            int pos = number.Length - 1;
            var chars = number.ToCharArray();
            foreach (var cc in chars)
            {
                int digit = (cc - 'A') + 1;

                dec += (ulong)(Math.Pow(27, pos) * digit);

                pos--;
            }
            return dec;
        }
        /// <summary>
        /// Increments an uppercase id like an odometer, starting from the last letter and wrapping
        /// Z to A with a carry. "AZ" gives "BA", and "ZZ" carries out and gains a leading A, giving
        /// "AAA".
        /// </summary>
        public string generateNextId(string id)
        {
            bool carry = true;
            string newId = "";
            for (int i = id.Length - 1; i >= 0; --i)
            {
                char c = id[i];
                if (carry)
                {
                    c = (char)(id[i] + 1);
                }
                if (c > 'Z')
                {
                    // The character after 'Z' maps back to 'A': its excess over 'Z' is 1, and
                    // 1+'A'-1 is 'A'.
                    c = (char)((c - 'Z') + 'A' - 1);
                    carry = true;
                }
                else
                {
                    carry = false;
                }
                newId = c + newId;
            }
            if (carry)
            {
                newId = "A" + newId;
            }
            return newId;
        }
        /// <summary>
        /// Holds the start time and cancel flag of the running action. cancel only sets the flag;
        /// evaluate drops the action on its next call.
        /// </summary>
        private class ActionExecution
        {
            public DateTime startTime;
            public LE2.Model.Fixtures.Capabilities.FixtureAction currentAction;
            public bool cancelled;

            public ActionExecution(LE2.Model.Fixtures.Capabilities.FixtureAction action)
            {
                startTime = DateTime.Now;
                currentAction = action;
            }
            public void execute(int address, IDMXBuffer buffer)
            {
                currentAction.execute(address, buffer);
            }
            public void cancel()
            {
                cancelled = true;
            }
        }
    }
}
