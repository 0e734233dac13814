using LE2.Model.Fixtures.Capabilities;
using System.IO;
using System;
using System.Collections.Generic;
using System.Xml;

// This file contains the classes for reading fixture templates

namespace LE.Model.Fixtures
{
    /// <summary>
    /// A fixture definition read from or written to XML. Modes are loaded either all at once or one
    /// by one on demand, and AreAllModesLoaded tells which.
    /// </summary>
    public class FixtureTemplate
    {
        private string m_id;
        private string m_manufacturer;
        private string m_name;
        private bool m_canOpenInEditor;
        private bool m_areAllModesLoaded;
        public const string XMLVERSION = "1.00";
        private Mode m_defaultMode;

        /// <summary>
        /// XML string for the "Modes" node
        /// </summary>
        const string XML_MODES_NODE = "Modes";

        /// <summary>
        /// Revision number, incremented each time the fixture is saved
        /// </summary>
        int m_revision = 1;

        /// <summary>
        /// Attributes for all mode.
        /// </summary>
        private Dictionary<string, Attribute> m_attributes = new Dictionary<string, Attribute>();

        /// <summary>
        /// Modes of this fixture in a dictionnary (key id, element mode)
        /// </summary>
        private Dictionary<string, Mode> m_modesDictionnary = new Dictionary<string, Mode>();
        /// <summary>
        /// Modes of this fixtures in a list. Allow access to the mode without knowing its id
        /// </summary>
        private List<Mode> m_modes = new List<Mode>();


        /// <summary>
        /// Constructor
        /// </summary>
        public FixtureTemplate()
        {
            // A fresh GUID id. Loading a header replaces it with the id stored in the file.
            m_id = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Read the fixture from a file
        /// </summary>
        /// <param name="file">File from which the fixture definition must be loaded.</param>
        /// <param name="headerOnly">Load only the header (not the modes) if true, load the whole definition if false</param>
        public void load(string file, bool headerOnly)
        {
            XmlDocument doc;
            try
            {
                doc = new XmlDocument();
                doc.Load(file);
            }
            catch (Exception e)
            {
                throw new Exception("Error loading fixture xml file: " + file, e);
            }
            load(doc, headerOnly);
        }

        /// <summary>
        /// Read the fixture from a file
        /// </summary>
        /// <param name="xml">XmlDocument from which the fixture definition must be loaded.</param>
        /// <param name="headerOnly">Load only the header (not the modes) if true, load the whole definition if false</param>
        public void load(XmlDocument xml, bool headerOnly)
        {
            XmlNode root = XmlHelpers.getMandatoryChild(xml, "fixture");
            if(headerOnly)
                loadHeader(root);
            else
                loadTemplate(root);
        }

        /// <summary>
        /// Load the fixture template header and the mode of the requested id from the XML definition.
        /// </summary>
        /// <param name="xml">XmlDocument from which the fixture definition must be loaded.</param>
        /// <param name="modeId">ID of the mode to load from the XML definition</param>
        public Mode load(XmlDocument xml, string modeId)
        {
            XmlNode root = XmlHelpers.getMandatoryChild(xml, "fixture");
            loadHeader(root);
            
            // Only the requested mode is read, and null is returned when no mode node has exactly
            // this id. AreAllModesLoaded and DefaultMode are left unchanged.
            return loadMode(XmlHelpers.getMandatoryChild ( root, XML_MODES_NODE), modeId);
        }
        /// <summary>
        /// Save the fixture to a file
        /// </summary>
        /// <param name="file">File that must be saved</param>
        public void save(string file)
        {
            // The revision is raised before writing, so a template loaded with revision 3 is saved
            // as 4. It stays raised even if writing fails.
            m_revision++;
            XmlDocument doc = new XmlDocument();
            try
            {
                // <fixture>
                XmlNode fixtureNode = doc.CreateElement("fixture");

                // Template description
                saveTemplate(fixtureNode);

                doc.AppendChild(fixtureNode);
                doc.Save(file);
            }
            catch (Exception e)
            {
                throw new Exception("Error saving fixture xml file: " + file, e);
            }
        }

        /// <summary>
        /// Save the definition of a source fixture to a file under the id of this fixture.
        /// This fixture takes the content of the source.
        /// </summary>
        /// <param name="file">File that must be saved</param>
        /// <param name="source">Source FixtureTemplate to be duplicated</param>
        public void saveDuplicate(string file, FixtureTemplate source)
        {
            // Loading the copy overwrites m_id with the source id, so this id is kept aside and
            // restored. The source is saved too, so its revision rises as well: a source at
            // revision 3 is written as 4, reloaded here, and saved again as 5.
            string templateId = this.Id;

            // Save the source definition to the target file
            source.save(file);

            // Reload the whole definition from the new file
            load(file, false);

            // Restore the id of this fixture and save it again
            m_id = templateId;
            save(file);
        }

        /// <summary>
        /// The default mode when other modes are not specified (when none are loaded)
        /// </summary>
        public Mode DefaultMode
        {
            get { return m_defaultMode; }
        }

        /// <summary>
        /// Read only accessor to the id of the fixture
        /// </summary>
        public string Id
        {
            get { return m_id; }
        }

        
        /// <summary>
        /// Accessor for  revision number
        /// </summary>
        public int Revision
        {
            get { return m_revision; }
        }


        /// <summary>
        ///  Fixture manufacturer name
        /// </summary>
        public string Manufacturer
        {
            get { return m_manufacturer; }
            set { m_manufacturer = value; }
        }

        /// <summary>
        /// Fixture name
        /// </summary>
        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        /// <summary>
        /// True if all modes are loaded
        /// </summary>
        public bool AreAllModesLoaded
        {
            get { return m_areAllModesLoaded; }
        }

        /// <summary>
        /// Modes of this fixtures in a list. Allow access to the mode without knowing its id.
        /// </summary>
        public IList<Mode> Modes
        {
            get { return m_modes; }
            // Replaces all modes, keyed by lowercased id. Two ids differing only in case make
            // Dictionary.Add throw, leaving the modes added so far in place. DefaultMode is not
            // changed.
            set
            {
                m_modesDictionnary.Clear();
                m_modes.Clear();
                foreach (Mode mode in value)
                {
                    m_modes.Add(mode);
                    m_modesDictionnary.Add(mode.Id.ToLower(), mode);
                }
                m_areAllModesLoaded = true;
            }
        }

        /// <summary>
        /// True if this fixture has a custom built-in editor
        /// </summary>
        public bool CanOpenInEditor
        {
            get { return m_canOpenInEditor; }
            set { m_canOpenInEditor = value; }
        }


        /// <summary>
        /// Retrieve a mode from its id
        /// </summary>
        /// <param name="id">Mode ID to search for</param>
        /// <returns>The mode if found, exception if not found</returns>
        public Mode getModeById(string id)
        {
            // Lookup ignores case because keys are stored lowercased. An unknown id throws.
            string lId = id.ToLower();
            Mode foundMode = null;
            m_modesDictionnary.TryGetValue(lId, out foundMode);
            if (foundMode == null)
            {
                throw new Exception("No mode has this id: " + id);
            }
            return foundMode;
        }

        /// <summary>
        /// Retrieve a mode from its name
        /// </summary>
        /// <param name="name">Mode name to search for</param>
        /// <returns>The mode if found, exception if not found</returns>
        public Mode getModeByName(string name)
        {
            // Linear scan with a case-insensitive ordinal compare, and the first mode with a
            // matching name wins.
            foreach (Mode mode in m_modes)
            {
                if(string.Equals(mode.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return mode;
                }
            }
            throw new Exception("No mode has this name: " + name);
        }

        /// <summary>
        /// Clear all attributes definition
        /// </summary>
        public void clearAttributes()
        {
            m_attributes.Clear();
        }

        /// <summary>
        /// Add an attribute in the fixture shared attribute definition
        /// </summary>
        public void addAttribute(Attribute attribute)
        {
            // Keys are lowercased, so an id differing only in case from an existing one throws.
            m_attributes.Add(attribute.Id.ToLower(), attribute);

        }

        /// <summary>
        /// Find an attribute by its ID
        /// </summary>
        /// <param name="id">ID of attribute to retrieve</param>
        /// <returns>The attribute definition</returns>
        public Attribute findAttributeById(string id)
        {
            string lId = id.ToLower();
            Attribute attribute = null;
            // Returns null for an unknown id, unlike the mode lookups, which throw.
            m_attributes.TryGetValue(lId, out attribute);
            return attribute;
        }

        /// <summary>
        /// Load the header of the fixture
        /// </summary>
        /// <param name="root">XML node that points to the 'fixture' element of the XML definition</param>
        private void loadHeader(XmlNode root)
        {
            try
            {
                // Check version
                string version = XmlHelpers.getMandatoryChildAsString(root, "version");
                // Revision is optional and keeps its current value when absent. It is read before
                // the version check is made.
                m_revision = XmlHelpers.getOptionalChildAsInt(root, "revision", m_revision);

                // Exact string compare, so any other spelling such as "1.0" is rejected.
                if (version != XMLVERSION)
                {
                    throw new Exception("Incompatible fixture file version. Is " + version + ", but should be 1.00");
                }

                m_id = XmlHelpers.getMandatoryChildAsString(root, "Id");
                m_name = XmlHelpers.getMandatoryChildAsString(root, "Name");
                m_manufacturer = XmlHelpers.getMandatoryChildAsString(root, "Manufacturer");
                m_canOpenInEditor = XmlHelpers.getOptionalChildAsBool(root, "CanOpenInEditor", false);
            }
            catch (Exception e)
            {
                throw new Exception("Error loading fixture file header", e);
            }


        }

        /// <summary>
        /// Load the template from XML into memory
        /// </summary>
        /// <param name="root">XML node that points to the 'fixture' element of the XML definition</param>
        private void loadTemplate(XmlNode root)
        {
            try
            {
                loadHeader(root);

                // Modes of operation
                XmlNode modesNode = XmlHelpers.getMandatoryChild(root, XML_MODES_NODE);
                loadModes(modesNode);
            }
            catch (Exception e)
            {
                throw new Exception("Error loading fixture", e);
            }
        }

        /// <summary>
        /// Save the template to XML
        /// </summary>
        /// <param name="root">XML node that points to the 'fixture' element</param>
        private void saveTemplate(XmlNode root)
        {
            XmlHelpers.setChildValue(root, "Id", m_id);
            XmlHelpers.setChildValue(root, "Name", m_name);
            XmlHelpers.setChildValue(root, "Manufacturer", m_manufacturer);
            XmlHelpers.setChildValue(root, "CanOpenInEditor", m_canOpenInEditor);

            XmlHelpers.setChildValue(root, "version", XMLVERSION);
            XmlHelpers.setChildValue(root, "revision", (double)m_revision);
            
            // Modes node
            XmlNode modesNode = XmlHelpers.getOrCreateChild(root, XML_MODES_NODE);
            // Written only when a default mode exists. Without the attribute, loading picks the
            // first mode.
            if (m_defaultMode != null) XmlHelpers.setAttribute(modesNode, "default", m_defaultMode.Id);
            foreach (Mode mode in m_modes)
            {
                mode.save(modesNode);
            }
        }


        /// <summary>
        /// Load a single mode of operation
        /// </summary>
        /// <param name="node">XML node that points to the 'modes' element of the XML definition</param>
        /// <param name="modeId">ID of the mode to load</param>
        private Mode loadMode(XmlNode node, string modeId)
        {
            string lModeId = modeId.ToLower();
            // The cache check ignores case, but the XML match below compares ids exactly. An id
            // differing in case from the file is therefore found only if it is already cached.
            if(m_modesDictionnary.ContainsKey(lModeId))
                return m_modesDictionnary [lModeId];

            foreach (XmlNode modeNode in node.ChildNodes)
            {
                try
                {
                    if (modeNode.Name == "mode")
                    {
                        if( Mode.idFromXmlRootNode( modeNode) == modeId)
                        {
                            // Constructor parameter provides a link to this fixture template
                            Mode mode = new Mode(this, modeNode);
                            // Adds to the same collections as a full load, without marking all
                            // modes loaded.
                            m_modesDictionnary.Add(lModeId, mode);
                            m_modes.Add(mode);
                            return mode;
                        }
                    }
                }
                catch (Exception e)
                {
                    throw new Exception("Error loading mode node: " + modeNode.Name, e);
                }
            }

            return null;
        }

        /// <summary>
        /// Load modes of operations
        /// </summary>
        /// <param name="node">XML node that points to the 'modes' element of the XML definition</param>
        private void loadModes(XmlNode node)
        {
            // A missing attribute gives "", which selects the first mode below.
            string defaultModeId = XmlHelpers.getOptionalAttributeAsString ( node, "default", "");
            // Collections are cleared before parsing. If a mode node throws, the modes already
            // read stay in place.
            m_modesDictionnary.Clear();
            m_modes.Clear ();

            foreach (XmlNode modeNode in node.ChildNodes)
            {
                try
                {
                    if (modeNode.Name == "mode")
                    {
                        // Constructor parameter provides a link to this fixture template
                        Mode mode = new Mode(this, modeNode);
                        string lModeId = mode.Id.ToLower();
                        // Mode ids must be unique regardless of case.
                        if (m_modesDictionnary.ContainsKey(lModeId))
                        {
                            throw new Exception("Id '" + mode.Id + "' used multiple times. Mode id must be unique.");
                        }
                        m_modesDictionnary.Add(lModeId, mode);
                        m_modes.Add(mode);
                    }
                }
                catch (Exception e)
                {
                    throw new Exception("Error loading mode node: " + modeNode.Name, e);
                }
            }

            // At least one mode is required, so DefaultMode is never null after a full load.
            if (m_modes.Count == 0)
                throw new Exception("No mode defined in the fixture template. At least 1 mode is needed.");

            // Locate the default mode, or use the first one if no default is specified.
            if ( defaultModeId != "")
            {
                // Throws when the default attribute names no loaded mode.
                m_defaultMode = getModeById(defaultModeId);
            }
            else
            {
                m_defaultMode = m_modes[0];
            }

            m_areAllModesLoaded = true;
        }
    }

    public class FixtureTemplateDescriptor
    {
        private XmlDocument m_xml;
        private bool m_canOpenInEditor;
        private string m_manufacturer;
        private string m_name;
        private string m_path;
        private string m_id;
        private int m_revision = 1;

        /// <summary>
        /// Empty constructor for serializers
        /// </summary>
        public FixtureTemplateDescriptor()
        {

        }

        /// <summary>
        /// Create a descriptor by loading the fixture header from a path.
        /// </summary>
        /// <param name="path"></param>
        public FixtureTemplateDescriptor(string path)
        {
            // Only the header is read here. The full XML is loaded later, on first access to
            // XmlDocument.
            m_path = path;

            FixtureTemplate template = new FixtureTemplate();
            template.load(path, true);
            m_name = template.Name;
            m_manufacturer = template.Manufacturer;
            m_canOpenInEditor = template.CanOpenInEditor;
            m_id = template.Id;
            m_revision = template.Revision;
        }

        public string Id
        {
            get { return m_id; }
            set { m_id = value; }
        }
        public int Revision
        {
            get { return m_revision; }
            set { m_revision = value; }
        }

        public bool CanOpenInEditor
        {
            get { return m_canOpenInEditor; }
            set { m_canOpenInEditor = value; }
        }
        public string Manufacturer
        {
            get { return m_manufacturer; }
            set { m_manufacturer = value; }
        }
        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }
        public string FilePath
        {
            get { return m_path; }
            set { m_path = value; }
        }

        /// <summary>
        /// Returns only the file name without path
        /// </summary>
        public string FileName
        {
            get { return Path.GetFileName(m_path); }
        }

        /// <summary>
        /// Returns the raw XML for the fixture definition file
        /// </summary>
        /// <returns></returns>
        public string getRawXML()
        {
            // Returns the root element only, without any XML declaration.
            return XmlDocument.DocumentElement.OuterXml;
        }

        public XmlDocument XmlDocument
        {
            get
            {
                // Loaded once from FilePath and cached, so later changes to the file or to
                // FilePath are not picked up.
                if (m_xml == null)
                {
                    XmlDocument doc;
                    try
                    {
                        doc = new XmlDocument();
                        doc.Load(FilePath);
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Error loading fixture xml file: " + FilePath, e);
                    }
                    m_xml = doc;
                }
                return m_xml;
            }
        }


        public override string ToString()
        {
            return this.Manufacturer + " " + this.Name;
        }

    }
}
