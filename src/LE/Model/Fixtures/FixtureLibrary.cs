/*
 * Keeps an in-memory catalogue of fixture template descriptors, looked up by id and grouped by
 * manufacturer. The catalogue is backed by fixture XML files in a data subdirectory and by an
 * index file stored in that same directory. Construction first rebuilds the catalogue from the
 * index and, if the index is absent or unreadable, rescans the directory and writes a fresh index.
 * Save, duplicate and import write a file, read its header back into a descriptor, replace any
 * entry with the same id, save the index and raise FixtureChange; delete does the reverse. Every
 * add or remove bumps a counter that callers can poll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace LE.Model.Fixtures
{
    public class FixtureLibrary
    {
        #region Delegates

        /// <summary>
        /// Receives the descriptor that was just added, replaced or deleted.
        /// </summary>
        public delegate void FixtureChangeHanlder(FixtureTemplateDescriptor desc);

        #endregion;

        #region Members

        /// <summary>
        /// Incremented once per add and once per remove, so replacing a template raises it by two
        /// and loading N descriptors raises it by N.
        /// </summary>
        private int m_modificationId = 0;
        private FixtureIndexDocument m_fixtureIndex = new FixtureIndexDocument();
        /// <summary>
        /// Manufacturers in order of first appearance, not sorted; the list object is replaced on
        /// load or reload, so a reference obtained earlier from Manufacturers goes stale.
        /// </summary>
        private List<string> m_manufacturerNames = new List<string>();
        private Dictionary<string, FixtureTemplateDescriptor> m_templatesByIdList = new Dictionary<string, FixtureTemplateDescriptor>();
        /// <summary>
        /// Manufacturer to its descriptors keyed and ordered by id; stays null until
        /// loadFixtureIndex or enumerateFixtures assigns it.
        /// </summary>
        private SortedDictionary<string, SortedList<string, FixtureTemplateDescriptor>> m_manufacturerFixtures;
        private const string FIXTURE_FILE_EXT = "xml";
        private const string FIXTURE_ROOT_DIR = "Fixtures";
        /// <summary>
        /// Has no .xml extension, so the *.xml scan never picks up the index as a fixture.
        /// </summary>
        private const string FIXTURE_INDEX_FILE = "fixtures.index";

        #endregion;

        #region Constructor

        /// <summary>
        /// Default constructor.
        /// </summary>
        public FixtureLibrary()
        {
            // The index is only the fast path; any missing or corrupt index falls back to a full
            // directory scan, which also rewrites the index.
            if(!loadFixtureIndex())
                reload();
        }

        /// <summary>
        /// Reload the fixture library.
        /// </summary>
        public void reload()
        {
            try {
                enumerateFixtures();
            } catch (Exception e) {
                throw new Exception("Error enumerating fixtures. Directory: " + getFixtureRootDir(), e);
            }
        }

        #endregion;

        #region Properties

        /// <summary>
        /// List of available manufacturers.
        /// </summary>
        public List<string> Manufacturers { get { return m_manufacturerNames; } }

        #endregion;

        #region Events

        public event FixtureLibrary.FixtureChangeHanlder FixtureChange;

        #endregion;

        #region Methods

        /// <summary>
        /// Save fixture template to a fixture library file.
        /// </summary>
        /// <param name="fixtureTemplate"></param>
        /// <returns></returns>
        public void saveFixtureTemplateToFile(FixtureTemplate fixtureTemplate)
        {
            string path = computeFixtureFileName(fixtureTemplate.Id);
            fixtureTemplate.save(path);
            // Reads the saved file back so the catalogue and index reflect what is actually on
            // disk.
            createFixtureTemplateDescriptorFromFile(path);
        }

        private string computeFixtureFileName(string fixtureId)
        {
            FixtureTemplateDescriptor existing;
            // Reuses the existing file when the id is known, so a template imported under an
            // arbitrary file name is overwritten in place. Otherwise the name is derived from the
            // id, e.g. id "abc" gives Fixtures/abc.xml.
            if (m_templatesByIdList.TryGetValue(fixtureId, out existing) && File.Exists(existing.FilePath))
                return existing.FilePath;
            var directory = getFixtureRootDir();
            var path = Path.Combine(directory, fixtureId + '.' + FIXTURE_FILE_EXT);
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            return path;
        }

        /// <summary>
        /// Save a copy of a fixture template to a fixture library file.
        /// </summary>
        /// <param name="fixtureTemplate"></param>
        /// <returns></returns>
        public FixtureTemplate duplicateFixtureTemplate(FixtureTemplate fixtureTemplate)
        {
            FixtureTemplate newFixture = new FixtureTemplate();
            // The file name comes from the new template's Id, not the source's, so the copy is
            // written to its own file.
            string path = computeFixtureFileName(newFixture.Id);
            newFixture.saveDuplicate(path, fixtureTemplate);
            createFixtureTemplateDescriptorFromFile(path);            
            return newFixture;
        }

        /// <summary>
        /// Delete fixture template from a fixture library file.
        /// </summary>
        /// <param name="fixtureTemplate"></param>
        public void deleteFixtureTemplate(FixtureTemplate fixtureTemplate)
        {
            // Computed before the descriptor is removed; afterwards computeFixtureFileName could
            // no longer find the stored FilePath and would fall back to the id-based name.
            string path = computeFixtureFileName(fixtureTemplate.Id);
            try {
                FixtureTemplateDescriptor desc = getFixtureTemplate(fixtureTemplate.Id);
                removeFixtureTemplate(desc);
                m_fixtureIndex.save();
                File.Delete(path);
                if (FixtureChange != null)
                    FixtureChange(desc);
            } catch (NotFoundException) {
            }
        }

        /// <summary>
        /// Imports a fixture XML content and add its fixture template to the library.
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="fileName"></param>
        public void importFixtureTemplateXml(string xml, string fileName)
        {
            var directory = getFixtureRootDir();
            var path = Path.Combine(directory, fileName);
            // A trailing separator is appended so that a sibling such as FixturesX does not pass
            // the prefix test. Names like ../x.xml or absolute paths resolve outside the root and
            // are rejected.
            var fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(path).StartsWith(fullDirectory, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid fixture file name: " + fileName);
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            // Overwrites any existing file with that name.
            File.WriteAllText(path, xml);
            createFixtureTemplateDescriptorFromFile(path);
        }

        private bool loadFixtureIndex()
        {
            if (!File.Exists(getFixtureIndexPath()))
                return false;

            m_manufacturerFixtures = new SortedDictionary<string, SortedList<string, FixtureTemplateDescriptor>>();
            m_manufacturerNames = new List<string>();
            m_templatesByIdList = new Dictionary<string, FixtureTemplateDescriptor>();

            try
            {
                // Uses addFixtureTemplate rather than the index-adding variant because these
                // descriptors came from the index already; a duplicate id makes Dictionary.Add
                // throw and sends the caller to a rescan.
                foreach (FixtureTemplateDescriptor desc in m_fixtureIndex.load(getFixtureIndexPath()))
                    addFixtureTemplate(desc);
            }
            catch (Exception)
            {
                return false; // index is invalid, rereate it
            }

            return true;
        }

        private void createFixtureTemplateDescriptorFromFile(string file)
        {
            FixtureTemplateDescriptor desc;
            try
            {
                desc = new FixtureTemplateDescriptor(file);
            } catch (Exception e) {
                // The file stays on disk even though the catalogue was not updated.
                throw new Exception("Fixture template saved but error reading header back", e);
            }
            
            // The old entry must be removed first because addFixtureTemplate uses Dictionary.Add,
            // which throws on a duplicate id; removal also drops it from the index.
            if (m_templatesByIdList.ContainsKey(desc.Id))
            {
                FixtureTemplateDescriptor oldDesc = m_templatesByIdList[desc.Id];
                removeFixtureTemplate(oldDesc);
            }
            addFixtureTemplateAndToIndex(desc);
            m_fixtureIndex.save();
            
            if (FixtureChange != null)
                FixtureChange(desc);
        }

        /// <summary>
        /// Get list of fixture of a given manufacturer.
        /// </summary>
        /// <param name="manufacturer"></param>
        /// <returns></returns>
        public IList<FixtureTemplateDescriptor> getManufacturerFixtures(string manufacturer)
        {
            // Ordered by fixture id, not by any display name; throws if the manufacturer has no
            // fixtures.
            return getManufacturerFixtureList(manufacturer).Values;
        }

        /// <summary>
        /// Return information about a fixture.
        /// </summary>
        /// <param name="id">Fixture id</param>
        /// <returns></returns>
        public FixtureTemplateDescriptor getFixtureTemplate(string id)
        {
            FixtureTemplateDescriptor desc = null;
            m_templatesByIdList.TryGetValue(id, out desc);
            if (desc == null)
                throw new NotFoundException("Fixture not found, id: " + id);
            return desc;
        }

        public int ModificationId { get { return m_modificationId; } }


        private SortedList<string, FixtureTemplateDescriptor> getManufacturerFixtureList(string manufacturer)
        {
            SortedList<string, FixtureTemplateDescriptor> list;
            if (!m_manufacturerFixtures.TryGetValue(manufacturer, out list) || list == null)
                throw new Exception("Manufacturer not found: " + manufacturer);
            return list;
        }

        private void enumerateFixtures()
        {
            m_manufacturerFixtures = new SortedDictionary<string, SortedList<string, FixtureTemplateDescriptor>>();
            m_manufacturerNames = new List<string>();
            m_templatesByIdList = new Dictionary<string, FixtureTemplateDescriptor>();
            string[] files = enumerateFixtureFiles();
            // Starts a new index for the root directory before filling it from the scan.
            m_fixtureIndex.create(getFixtureIndexPath(), getFixtureRootDir());
            foreach (var file in files)
            {
                try {
                    FixtureTemplateDescriptor desc = new FixtureTemplateDescriptor(file);
                    addFixtureTemplateAndToIndex(desc);
                }
                catch
                {
                    // Handle invalid fixture file.
                }
            }
            m_fixtureIndex.save();
        }

        private void addFixtureTemplateAndToIndex(FixtureTemplateDescriptor desc)
        {
            addFixtureTemplate(desc);
            m_fixtureIndex.addFixtureTemplate(desc);
        }

        private void addFixtureTemplate(FixtureTemplateDescriptor desc)
        {
            // Runs first so a duplicate id throws before the manufacturer structures are touched.
            m_templatesByIdList.Add(desc.Id, desc);
            if (!m_manufacturerNames.Contains(desc.Manufacturer))
                m_manufacturerNames.Add(desc.Manufacturer);
            if (!m_manufacturerFixtures.ContainsKey(desc.Manufacturer))
                m_manufacturerFixtures.Add(desc.Manufacturer, new SortedList<string,FixtureTemplateDescriptor>());
            m_manufacturerFixtures[desc.Manufacturer].Add(desc.Id, desc);
            m_modificationId++;
        }

        private void removeFixtureTemplate(FixtureTemplateDescriptor desc)
        {
            m_fixtureIndex.removeFixtureTemplate(desc);
            m_templatesByIdList.Remove(desc.Id);
            if (m_manufacturerFixtures.ContainsKey(desc.Manufacturer))
            {
                m_manufacturerFixtures[desc.Manufacturer].Remove(desc.Id);
                // A manufacturer disappears from both Manufacturers and the grouping once its last
                // fixture is removed.
                if (m_manufacturerFixtures[desc.Manufacturer].Count == 0)
                {
                    m_manufacturerFixtures.Remove(desc.Manufacturer);
                    m_manufacturerNames.Remove(desc.Manufacturer);
                }
            }
            m_modificationId++;
        }

        private string[] enumerateFixtureFiles()
        {
            var directory = getFixtureRootDir();
            if (Directory.Exists(directory))
                return Directory.GetFiles(directory, "*." + FIXTURE_FILE_EXT);
            return new string[0];
        }

        private string getFixtureRootDir()
        {
            // The data directory is resolved on each call, so both the fixture files and the index
            // follow whatever Constants.getDataDirectory returns.
            return Path.Combine(Constants.getDataDirectory(), FIXTURE_ROOT_DIR);
        }

        private string getFixtureIndexPath()
        {
            return Path.Combine(getFixtureRootDir(), FIXTURE_INDEX_FILE);
        }

        #endregion
    }
}
