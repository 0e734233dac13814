using LE2.Model.Fixtures.Capabilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace LE.Model.Fixtures
{
    /// <summary>
    /// Fixture mode.
    /// It contains all capabilities definitions, outputs, attributes and actions.
    /// It has all the structure to setup the fixture in the patcher, and during runtime all the instructions necessary to control it.
    /// </summary>
    public class Mode
    {
        /// <summary>
        /// Mode ID
        /// </summary>
        string m_id;
        /// <summary>
        /// Mode name
        /// </summary>
        string m_name;
        /// <summary>
        /// Mode description
        /// </summary>
        string m_description;

        /// <summary>
        /// NB of channels in use by this mode
        /// </summary>
        int m_nbChannels;

        /// <summary>
        /// DMX start address for this mode
        /// </summary>
        int m_dmxAddress;

        /// <summary>
        /// Fixture Template
        /// </summary>
        FixtureTemplate m_fixtureTemplate;

        Fixture m_fixture;

        /// <summary>
        /// Actions that can be applied to this mode
        /// </summary>
        List<FixtureAction> m_actions = new List<FixtureAction>(4);

        /// <summary>
        /// List of all capabilities known by this mode
        /// </summary>
        List<FixtureCapability> m_capabilities = new List<FixtureCapability>();

        /// <summary>
        /// List of all attributes formed by all capabilities.
        /// </summary>
        List<Attribute> m_attributes = new List<Attribute>();

        /// <summary>
        /// List of all outputs using one or several attributes each
        /// </summary>
        List<Output> m_outputs = new List<Output>();

        /// <summary>
        /// Create a new mode with a new id and the default actions
        /// </summary>
        public Mode(FixtureTemplate fixtureTemplate)
        {
            m_fixtureTemplate = fixtureTemplate;
            m_id = Guid.NewGuid().ToString();
            createDefaultActions();
        }

        /// <summary>
        /// Load an existing mode from a XML definition
        /// </summary>
        /// <param name="root"></param>
        public Mode(FixtureTemplate fixtureTemplate, XmlNode root)
        {
            m_fixtureTemplate = fixtureTemplate;
            // Default actions are created before loading, so an XML action with the same name
            // overwrites a default rather than adding a second one.
            createDefaultActions();
            // The id comes from the XML, unlike the other constructor, which makes a new GUID.
            load(root);

        }

        /// <summary>
        /// Load the mode from a xml node
        /// </summary>
        /// <param name="root"></param>
        private void load(XmlNode root)
        {
            loadHeader(root);

            // Capabilities
            XmlNode capNode = XmlHelpers.getMandatoryChild(root, "capabilities");
            // Capabilities are loaded before actions, so NbChannels is already known when
            // loadActions copies it into each action.
            loadCapabilities(capNode);

            XmlNode actionsNode = XmlHelpers.getOptionalChild(root, "actions");
            if (actionsNode != null)
            {
                loadActions(actionsNode);
            }
        }

        /// <summary>
        /// Load the header of the Mode from a xml node
        /// </summary>
        /// <param name="root"></param>
        public void loadHeader(XmlNode root)
        {
            // The id is mandatory; name and description fall back to "Unknown" and an empty
            // string.
            m_id = idFromXmlRootNode(root);
            m_name = XmlHelpers.getOptionalAttributeAsString(root, "name", "Unknown");
            m_description = XmlHelpers.getOptionalAttributeAsString(root, "description", "");
        }

        /// <summary>
        /// Get the Id prom the xml root node of a "mode" definition
        /// </summary>
        /// <param name="root">XML node pointing to the 'mode' element</param>
        /// <returns>The id of the mode</returns>
        public static string idFromXmlRootNode(XmlNode root)
        {
            return XmlHelpers.getMandatoryAttributeAsString(root, "id");
        }

        /// <summary>
        /// Save the Mode into XML representation
        /// </summary>
        /// <param name="parent"></param>
        public void save(XmlNode parent)
        {
            XmlNode modeNode = XmlHelpers.createChild(parent, "mode");
            XmlHelpers.setAttribute(modeNode, "id", m_id);
            XmlHelpers.setAttribute(modeNode, "name", m_name);
            XmlHelpers.setAttribute(modeNode, "description", m_description);

            XmlNode capNode = XmlHelpers.createChild(modeNode, "capabilities");
            foreach (FixtureCapability fc in m_capabilities)
            {
                fc.save(capNode);
            }

            // The actions element is always written, even if empty. The defaults are written too,
            // so a reload gives the same list.
            XmlNode actionsNode = XmlHelpers.createChild(modeNode, "actions");
            foreach (FixtureAction action in m_actions)
            {
                action.save(XmlHelpers.createChild(actionsNode, "action"));
            }
        }

        /// <summary>
        /// Duplicate a mode from an existing source mode
        /// </summary>
        /// <param name="mode"></param>
        public void duplicate(Mode mode)
        {
            // The id and description of this mode are kept; only the name, capabilities and
            // actions come from the source.
            m_name = "Copy of " + mode.Name;
            
            // Duplicate by saving the source into a temporary document
            // and loading it back into this mode.
            XmlDocument doc = new XmlDocument();
            // Saving and reloading builds new capability and action objects, so the copy shares no
            // instances with the source.
            XmlNode root = doc.CreateElement("root");

            XmlNode capNode = XmlHelpers.createChild(root, "capabilities");
            foreach (FixtureCapability fc in mode.Capabilities)
            {
                fc.save(capNode);
            }

            XmlNode actionsNode = XmlHelpers.createChild(root, "actions");
            foreach (FixtureAction action in mode.Actions)
            {
                action.save(XmlHelpers.createChild(actionsNode, "action"));
            }

            // Load into this mode the temporary document
            loadCapabilities(capNode);
            // Actions are merged by name into the existing list. Same-named actions are
            // overwritten; others stay.
            loadActions(actionsNode);
        }

        /// <summary>
        /// Load capabilities into the list
        /// </summary>
        private void loadCapabilities( XmlNode capNode)
        {
            int nbChannels = 0;
            // Loading replaces the capability list; the count is rebuilt from scratch.
            m_capabilities.Clear();
            foreach(XmlNode capability in capNode.ChildNodes)
            {
                FixtureCapability fc = FixtureCapability.fromXml(capability);
                m_capabilities.Add(fc);
                nbChannels += fc.NbChannels;
            }

            setNbChannels(nbChannels);
        }

        /// <summary>
        /// Set the NB of channels of the fixture, and update the actions to produce the proper messages
        /// </summary>
        /// <param name="nbChannels"></param>
        private void setNbChannels( int nbChannels)
        {
            m_nbChannels = nbChannels;

            // Update the NB of channels to produce actions for this fixtures
            foreach(FixtureAction fa in m_actions)
            {
                // Each action needs the mode's channel count to produce messages of the right
                // size, so it must be kept in step whenever the count changes.
                fa.NbChannels = m_nbChannels;
            }
        }

        /// <summary>
        /// Compute a capability list
        /// </summary>
        private void computeCapabilities( out List<AttributeInfo> capAttributes, out List<OutputInfo> capOutputs , out Dictionary<string, List<CapAttributeInfo>> attributeDictionary)
        {
            // Build the final list of attributes from the list of capability
            // and index them by formula name, so attributes having the same name can be found.

            // Pass 1 for the capabilities to fill the capability attributes
            // We create a dictionnary to search easily and allow easy correction in a second pass 
            attributeDictionary = new Dictionary<string, List<CapAttributeInfo>>();
            capAttributes = new List<AttributeInfo>();
            capOutputs = new List<OutputInfo>();
            int nbChannels = 0;
            // Dimmer, vdimmer and intensity attributes are collected over all capabilities,
            // because their merge rules depend on what the whole mode contains, not on one
            // capability.
            List<CapAttributeInfo> dimmers = new List<CapAttributeInfo>();
            List<CapAttributeInfo> vdimmers = new List<CapAttributeInfo>();
            List<CapAttributeInfo> intensities = new List<CapAttributeInfo>();
            foreach (FixtureCapability capability in m_capabilities)
            {
                List<AttributeInfo> foundAttributes;
                List<OutputInfo> foundOutputs;
                capability.compute(out foundAttributes, out foundOutputs);
                capAttributes.AddRange(foundAttributes);
                capOutputs.AddRange(foundOutputs);

                foreach (AttributeInfo attributeInfo in foundAttributes)
                {
                    // The same lowercase key must be used here and when clashes are checked in
                    // use().
                    string attrFormulaNameLower = attributeInfo.formulaName.ToLower();
                    if (!attributeDictionary.ContainsKey(attrFormulaNameLower))
                    {
                        attributeDictionary[attrFormulaNameLower] = new List<CapAttributeInfo>();
                    }
                    CapAttributeInfo infos = new CapAttributeInfo(capability, attributeInfo);
                    attributeDictionary[attrFormulaNameLower].Add ( infos);

                    // Special handling for dimmers!
                    if(infos.attribute.type == Attribute.EAttributeType.dimmer)
                    {
                        dimmers.Add(infos);
                    }
                    else if(infos.attribute.type == Attribute.EAttributeType.vdimmer)
                    {
                        vdimmers.Add(infos);
                    }
                    else if (infos.attribute.type == Attribute.EAttributeType.intensity)
                    {
                        intensities.Add(infos);
                    }
                    else if (infos.attribute.type == Attribute.EAttributeType.effectDimmable)
                    {
                        // Dimmable effects are modulated whatever other attributes exist.
                        infos.attribute.isIntensityModulated = true;
                    }
                }

                nbChannels += capability.NbChannels;
            }

            // Set the number of channels
            setNbChannels(nbChannels);

            // Special handling for layouts that have dimmers or vdimmers
            if (
                dimmers.Any() ||
                vdimmers.Any())
            {

                // the dimmers are always modulated
                foreach ( CapAttributeInfo cai in dimmers)
                {
                    cai.attribute.isIntensityModulated = true;
                }

                // If there are no dimmers, the vdimmers are modulated
                if( !dimmers.Any())
                {
                    foreach (CapAttributeInfo cai in vdimmers)
                    {
                        cai.attribute.isIntensityModulated = true;
                    }
                }
                else
                {
                    // If there are both dimmers and vdimmers,
                    // the vdimmers use ACTIVATION_HTP
                    foreach (CapAttributeInfo cai in vdimmers)
                    {
                        cai.attribute.mergeMode = Attribute.EMergeMode.ACTIVATION_HTP;
                    }
                }

                // If there are dimmers/vdimmers, the intensity must become an 
                // ACTIVATION HTP non-modulated with a default of 50
                foreach (CapAttributeInfo cai in intensities)
                {
                    // Intensity is not modulated here. It gets a default of 50 and merges with
                    // ACTIVATION_HTP.
                    cai.attribute.def = 50;
                    cai.attribute.mergeMode = Attribute.EMergeMode.ACTIVATION_HTP;
                }

            }
            else
            {
                // In the case there are no dimmer or vdimmers, 
                // the intensity channel must be modulated.
                foreach (CapAttributeInfo cai in intensities)
                {
                    cai.attribute.isIntensityModulated = true;
                }

            }
            

        }

        /// <summary>
        /// Load fixture actions from xml definition
        /// </summary>
        /// <param name="node">XML Node pointing to the "actions" element</param>
        private void loadActions(XmlNode node)
        {
            foreach (XmlNode actionNode in node.ChildNodes)
            {
                // Child nodes that are not "action" elements are ignored.
                if (actionNode.Name == "action")
                {
                    // The "name" attribute identifies the action; it is matched against existing
                    // actions with getActionByName.
                    string id = XmlHelpers.getMandatoryAttributeAsString(actionNode, "name");
                    FixtureAction action = getOrCreateAction(id);
                    action.load(actionNode);
                    // Loading an action may overwrite its channel count, so it is reset to the
                    // mode's value afterwards.
                    action.NbChannels = NbChannels;
                }
            }
        }

        /// <summary>
        /// Retrieve the action with the given name or create it if it does not exists
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private FixtureAction getOrCreateAction(string name)
        {
            FixtureAction action = getActionByName(name);
            if (action == null)
            {
                action = new FixtureAction();
                action.Name = name;
                // New actions are appended after the four defaults.
                m_actions.Add(action);
            }
            return action;
        }


        /// <summary>
        /// Use the mode to prepare the fixture.
        /// This prepares the attribute values based on the available capabilities and prepares the outputs that should be generated from the attributes.
        /// </summary>
        /// <param name="fixture"></param>
        public void use(Fixture fixture)
        {
            m_fixture = fixture;
            List < LE2.Model.Fixtures.Capabilities.AttributeInfo > capAttributes;
            List < LE2.Model.Fixtures.Capabilities.OutputInfo > capOutputs ;
            Dictionary<string, List<CapAttributeInfo>> dictionary;

            // Compute the capabilities
            computeCapabilities(out capAttributes, out capOutputs, out dictionary);

            // Find any duplicate names in the attributes and correct them
            foreach ( string attrFormulaName in dictionary.Keys)
            {
                if( dictionary[attrFormulaName].Count > 1)
                {
                    short cnt = 1;
                    foreach (CapAttributeInfo info in dictionary[attrFormulaName])
                    {
                        // Keys are lowercased formula names, so "Pan" and "pan" count as
                        // duplicates. Each capability in a clashing group gets a 1-based "capN."
                        // prefix. The level never goes below an index the capability already has,
                        // so a reused capability keeps its number. Example: three capabilities all
                        // at index 0 get "cap1.", "cap2.", "cap3."; one already at index 3 gets
                        // "cap4.".
                        int level = Math.Max((int)info.capability.DifferenciatorIndex, cnt-1 );
                        info.capability.Prefix = "cap"+(level +1 ).ToString () +".";
                        // The level is stored back so that a later call to use() starts from at
                        // least this index and keeps the same prefix.
                        info.capability.DifferenciatorIndex = (Int16)level;
                        cnt++;
                    }
                }
            }

            // Recompute the capabilities to have the names right
            computeCapabilities(out capAttributes, out capOutputs, out dictionary);

            // Create the attributes
            setupAttributes(fixture, capAttributes);

            // Create the outputs
            setupOutputs(capOutputs);
        }

        /// <summary>
        /// DMX address of the fixture
        /// </summary>
        public int DMXAddress
        {
            get { return m_dmxAddress; }
            set
            {
                m_dmxAddress = value;

                // Outputs are laid out back to back from the start address in list order. Example:
                // start 10 with outputs of 2, 1 and 3 channels gives 10, 12 and 13. Before use()
                // the list is empty, so only the start address is stored. Outputs created later
                // get their addresses only when this setter runs again.
                int address = value;
                foreach (Output output in m_outputs)
                {
                    output.DMXAddress = address;
                    address += output.NbChannels;
                }

            }
        }

        /// <summary>
        /// Create the attributes using the capability attributes
        /// </summary>
        /// <param name="capAttributes"></param>
        private void setupAttributes(Fixture fixture, List<LE2.Model.Fixtures.Capabilities.AttributeInfo> capAttributes)
        {
            short offset = 0;
            // The template's attributes are replaced by this mode's, so the template always
            // reflects the mode used last.
            m_fixtureTemplate.clearAttributes();
            m_attributes.Clear();
            m_attributes.Capacity = capAttributes.Count;

            bool hasPan = false;
            bool hasTilt = false;

            foreach ( LE2.Model.Fixtures.Capabilities.AttributeInfo capAttr in capAttributes)
            {
                Attribute attribute = null;
                if (capAttr.type == Attribute.EAttributeType.hue)
                {
                    attribute = new HueAttribute(capAttr);
                } else if (capAttr.type == Attribute.EAttributeType.saturation)
                {
                    attribute = new SaturationAttribute(capAttr);
                } else
                {
                    attribute = new GenericAttribute(capAttr);
                }

                attribute.setup(fixture);
                // The offset is the attribute's position in capability order, starting at 0.
                attribute.FixtureOffset = offset;
                if( attribute.Type == Attribute.EAttributeType.pan)
                {
                    hasPan = true;
                } else
                {
                    if( attribute.Type == Attribute.EAttributeType.tilt)
                    {
                        hasTilt = true;
                    }
                }
                m_attributes.Add(attribute);
                m_fixtureTemplate.addAttribute(attribute);
                offset++;
            }
            // HasPan and HasTilt are only set here, so they stay false until use() runs. Until
            // then the pan/tilt getters return their defaults and copyPanTilt does nothing.
            HasPan = hasPan;
            HasTilt = hasTilt;
        }

        /// <summary>
        /// Create the outputs using the output information from the capabilities
        /// </summary>
        /// <param name="capOutputs"></param>
        private void setupOutputs(List<LE2.Model.Fixtures.Capabilities.OutputInfo> capOutputs)
        {
            // Create the outputs
            m_outputs.Clear();
            foreach ( var capOutputInfo in capOutputs)
            {
                Output output = new Output(m_fixtureTemplate, capOutputInfo);
                m_outputs.Add(output);
            }
        }

        /// <summary>
        /// MOde ID
        /// </summary>
        public string Id
        {
            get { return m_id; }
        }

        /// <summary>
        /// Mode name
        /// </summary>
        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        /// <summary>
        /// Nb of channels used by the fixture in the DMX universe
        /// </summary>
        public int NbChannels
        {
            get { return m_nbChannels; }
        }

        /// <summary>
        /// The capabilities that compose a mode
        /// </summary>
        public List<FixtureCapability> Capabilities
        {
            get { return m_capabilities; }
            set
            {
                // The outputs exist only after use(). From then on the capabilities are locked,
                // because attributes and outputs were built from them.
                if (m_outputs.Count != 0)
                {
                    throw new Exception("Mode already associated with a fixture. Cannot change capabilities.");
                }
                else
                {
                    m_capabilities = value;

                    // Compute attributes and outputs
                    List<LE2.Model.Fixtures.Capabilities.AttributeInfo> capAttributes;
                    List<LE2.Model.Fixtures.Capabilities.OutputInfo> capOutputs;
                    Dictionary<string, List<CapAttributeInfo>> dictionary;
                    // The attribute and output lists are thrown away. This call only updates the
                    // channel count and the actions' channel counts for the new capabilities.
                    computeCapabilities(out capAttributes, out capOutputs, out dictionary);
                }


            }
        }

        /// <summary>
        /// The atributes for this mode
        /// </summary>
        public List<Attribute> Attributes
        {
            get { return m_attributes; }
        }

        /// <summary>
        /// The outputs for this mode
        /// </summary>
        public List<Output> Outputs
        {
            get { return m_outputs; }
        }

        /// <summary>
        /// The actions possible to apply to the fixture when using this mode
        /// </summary>
        public List<FixtureAction> Actions
        {
            get { return m_actions; }
        }

        /// <summary>
        ///Get an action 
        /// </summary>
        /// <returns></returns>
        public FixtureAction getActionByName(string name)
        {
            foreach (FixtureAction action in m_actions)
            {
                // Names are compared case-sensitively and the first match wins.
                if (action.Name == name)
                {
                    return action;
                }
            }
            return null;
        }

        /// <summary>
        /// Copy the PanTilt relations if the fixture has a PanTilt
        /// </summary>
        /// <returns></returns>
        public void copyPanTilt( Mode other)
        {
            // Do both modes have a pan or a tilt ?
            if( !this.HasPanOrTilt || !other.HasPanOrTilt)
            {
                return;
            }

            this.IsPanInverted = other.IsPanInverted;
            this.IsTiltInverted = other.IsTiltInverted;
            this.MonitorPanOffsetDegrees = other.MonitorPanOffsetDegrees;
            this.PanOffsetDegrees = other.PanOffsetDegrees;
            this.TiltOffsetDegrees = other.TiltOffsetDegrees;
        }


        /// <summary>
        /// Is there any pan or tilt control ?
        /// </summary>
        /// <returns></returns>
        public bool HasPanOrTilt
        {
            get { return HasPan || HasTilt; }
        }

        /// <summary>
        /// Is there any pan control ?
        /// </summary>
        /// <returns></returns>
        public bool HasPan
        {
            get;
            private set;
        }

        /// <summary>
        /// Is there any tilt control ?
        /// </summary>
        /// <returns></returns>
        public bool HasTilt
        {
            get;
            private set;
        }

        /// <summary>
        /// Is the pan inverted or not ?
        /// </summary>
        /// <returns></returns>
        public bool IsPanInverted
        {
            get {
                if (!HasPan)
                    return false; // Should not be called if no pan

                // The first pan attribute is read; the setter writes every pan attribute, so they
                // normally agree.
                return this.m_attributes.FirstOrDefault(a => a.Type == Attribute.EAttributeType.pan)?.IsInverted ?? false;
            }
            set {
                List<Attribute> attributes = m_attributes.FindAll(a => a.Type == Attribute.EAttributeType.pan);
                foreach ( Attribute attribute in attributes)
                {
                    attribute.IsInverted = value;
                }
            }
        }

        /// <summary>
        /// Is the tilt inverted or not ?
        /// </summary>
        /// <returns></returns>
        public bool IsTiltInverted
        {
            get {

                if (!HasTilt)
                    return false; // Should not be called if no tilt

                // The first tilt attribute is read; the setter writes every tilt attribute.
                return this.m_attributes.FirstOrDefault(a => a.Type == Attribute.EAttributeType.tilt)?.IsInverted ?? false;

            }
            set {
                List<Attribute> attributes = m_attributes.FindAll(a => a.Type == Attribute.EAttributeType.tilt);
                foreach (Attribute attribute in attributes)
                {
                    attribute.IsInverted = value;
                }
            }
        }


        /// <summary>
        /// Pan offset in degrees used by the monitors
        /// </summary>
        public double MonitorPanOffsetDegrees
        {
            get {
                if (!HasPan)
                    return 0; // Should not be called if no pan

                // The first pan attribute is read; the setter writes every pan attribute.
                return this.m_attributes.FirstOrDefault(a => a.Type == Attribute.EAttributeType.pan)?.MonitorOffsetDegrees?? 0;
            }
            set
            {
                List<Attribute> attributes = m_attributes.FindAll(a => a.Type == Attribute.EAttributeType.pan);
                foreach (Attribute attribute in attributes)
                {
                    attribute.MonitorOffsetDegrees = value;
                }
            }
        }

        /// <summary>
        /// Pan offset in degrees of the pan attributes
        /// </summary>
        public double PanOffsetDegrees
        {
            get {
                if (!HasPan)
                    return 0; // Should not be called if no pan

                // The first pan attribute is read; the setter writes every pan attribute.
                return this.m_attributes.FirstOrDefault(a => a.Type == Attribute.EAttributeType.pan)?.OffsetDegrees?? 0;
            }
            set
            {
                List<Attribute> attributes = m_attributes.FindAll(a => a.Type == Attribute.EAttributeType.pan);
                foreach (Attribute attribute in attributes)
                {
                    attribute.OffsetDegrees = value;
                }
            }
        }

        /// <summary>
        /// Tilt offset in degrees of the tilt attributes
        /// </summary>
        public double TiltOffsetDegrees
        {
            get
            {
                if (!HasTilt)
                    return 0; // Should not be called if no tilt

                // The first tilt attribute is read; the setter writes every tilt attribute.
                return this.m_attributes.FirstOrDefault(a => a.Type == Attribute.EAttributeType.tilt)?.OffsetDegrees ?? 0;
            }
            set
            {
                List<Attribute> attributes = m_attributes.FindAll(a => a.Type == Attribute.EAttributeType.tilt);
                foreach (Attribute attribute in attributes)
                {
                    attribute.OffsetDegrees = value;
                }
            }
        }

        public override string ToString()
        {
            // Example: a mode named "Wash" with 16 channels shows as "Wash (16 ch.)".
            return this.Name + " (" + m_nbChannels.ToString()+ " ch.)";
        }

        /// <summary>
        /// Create all default actions
        /// </summary>
        private void createDefaultActions()
        {
            // Default actions.
            FixtureAction locateAction = new FixtureAction();
            locateAction.Name = "Locate";
            locateAction.isDangerous = false;
            locateAction.Duration = -1;
            locateAction.IsBlocking = false;

            FixtureAction lampOnAction = new FixtureAction();
            lampOnAction.Name = "Lamp on";
            lampOnAction.isDangerous = false;
            lampOnAction.Duration = 2 ;

            FixtureAction lampOffAction = new FixtureAction();
            lampOffAction.Name = "Lamp off";
            lampOffAction.isDangerous = true;
            lampOffAction.Duration = 6;

            FixtureAction resetAction = new FixtureAction();
            resetAction.Name = "Reset";
            resetAction.isDangerous = true;
            resetAction.Duration = 6;

            // This order is the order the actions are saved in and shown in.
            m_actions.Add(locateAction);
            m_actions.Add(lampOnAction);
            m_actions.Add(lampOffAction);
            m_actions.Add(resetAction);
        }


        /// <summary>
        /// Inner class
        /// </summary>
        private class CapAttributeInfo
        {
            /// <summary>
            /// Keeping the capability with each attribute lets use() set the prefix on the
            /// capability that produced a clashing attribute name.
            /// </summary>
            public FixtureCapability capability;
            public AttributeInfo attribute;
            public CapAttributeInfo(FixtureCapability capability, AttributeInfo attribute)
            {
                this.capability = capability;
                this.attribute = attribute;
            }
        }

    }
}
