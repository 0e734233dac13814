/*
 * Exposes a grid simulation as a media source. The path is "@grid" followed by an XML node holding
 * the grid id, name and size. The constructor parses that path, subscribes to the grid manager's
 * add and delete events, and tries to bind the grid at once. If the grid is not there yet, play or
 * the GridAdded event binds it later. Consumers read the grid's numbers through Values; Output is
 * a fixed 1x1 bitmap. Dispose detaches the event handlers.
 */
using LE.Model;
using LE2;
using LE2.Model.Grid;
using System;
using System.Drawing;
using System.Xml;

namespace LE2.Model.Media
{
    public class GridMediaSource : MediaSource, IDisposable
    {
        public const string GRID_PREFIX = "@grid";
        private Guid m_gridId;
        private int m_width;
        private int m_height;
        private LE.Model.SubsystemStatus m_status = new LE.Model.SubsystemStatus();
        private bool m_isPlaying;
        private BitmapData m_bitmapData;
        private string m_path;
        private string m_name = "";
        private LE2.Model.Grid.GridSimulation m_grid;
        private System.Windows.Media.Imaging.BitmapSource m_thumbnail;
        private System.Xml.XmlDocument m_configDoc;

        /// <summary>
        /// Width and height start at 1, so attributes missing from the path keep that size. Bad
        /// XML, a missing gridId or an invalid Guid is recorded as a media error instead of being
        /// thrown. In that case the bitmap is never created and Output returns null.
        /// </summary>
        public GridMediaSource(string path, GridManager gridManager)
        {
            m_path = path;
            GridManager = gridManager;
            try
            {
                gridManager.GridAdded += GridManager_GridAdded;
                gridManager.GridDeleted += GridManager_GridDeleted;
                m_width = 1;
                m_height = 1;
                parsePathXml(path);
                tryAcquireGrid();
                m_bitmapData = new BitmapData(new Bitmap(1, 1));
            }
            catch(System.Exception e)
            {
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.MediaError, "Error loading grid media", e);
            }
        }

        /// <summary>
        /// Builds a path of the prefix followed by a node element carrying only the gridId
        /// attribute. The constructor can parse it back.
        /// </summary>
        public static string PathForGrid(Guid gridId)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode node = XmlHelpers.createChild(doc, "node");
            XmlHelpers.setAttribute(node, "gridId", gridId.ToString());
            return GRID_PREFIX + node.OuterXml;
        }

        /// <summary>
        /// Removes the prefix and parses the rest with external resolution disabled. Name, width
        /// and height fall back to current values when absent. The document is kept so FilePath can
        /// rewrite it.
        /// </summary>
        private XmlNode parsePathXml(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.InnerXml = path.Replace(GRID_PREFIX, "");
            XmlNode node = XmlHelpers.getMandatoryChild(doc, "node");
            m_name = XmlHelpers.getOptionalAttributeAsString(node, "name", m_name);
            m_gridId = Guid.Parse(XmlHelpers.getMandatoryAttributeAsString(node, "gridId"));
            m_width = XmlHelpers.getOptionalAttributeAsInt(node, "width", m_width);
            m_height = XmlHelpers.getOptionalAttributeAsInt(node, "height", m_height);
            m_configDoc = doc;
            return node;
        }

        public string Name
        {
            get
            {
                return computeName(m_grid);
            }
        }

        /// <summary>
        /// Rewrites the stored node with the current name, id and size, so the path reflects the
        /// latest bound grid. It returns the constructor's path when parsing failed.
        /// </summary>
        public string FilePath
        {
            get
            {
                if (m_configDoc != null)
                {
                    string outer = GRID_PREFIX;
                    XmlNode node = XmlHelpers.getMandatoryChild(m_configDoc, "node");
                    XmlHelpers.setAttribute(node, "name", m_name);
                    XmlHelpers.setAttribute(node, "gridId", GridId.ToString());
                    XmlHelpers.setAttribute(node, "width", m_width);
                    XmlHelpers.setAttribute(node, "height", m_height);
                    return outer + m_configDoc.OuterXml;
                }
                else
                {
                    return m_path;
                }
            }
        }

        public MediaSourceType Type
        {
            get
            {
                return MediaSourceType.grid;
            }
        }

        public MediaSourceSubType SubType
        {
            get
            {
                return MediaSourceSubType.capture;
            }
        }

        public bool CanConfigue
        {
            get
            {
                return false;
            }
        }

        public void configure()
        {
        }

        public Size Dimensions
        {
            get
            {
                return new Size(m_width, m_height);
            }
        }

        public int DurationMs
        {
            get
            {
                return 0;
            }
        }

        public int PositionMs
        {
            get
            {
                return 0;
            }
        }

        public SubsystemStatus Status
        {
            get
            {
                return m_status;
            }
        }

        public bool IsErrorRecoverable
        {
            get
            {
                return true;
            }
        }

        public event MediaSourceThumbnailChangeHandler ThumbnailChange;
        public event MediaSourceDimensionsChangeHandler DimensionsChange;

        public System.Windows.Media.Imaging.BitmapSource Thumbnail
        {
            get
            {
                return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/images/grid.png"));
            }
        }

        public double PlayActivation
        {
            get;
            set;
        }

        public bool HasAudio
        {
            get
            {
                return false;
            }
        }

        public bool AudioMuted
        {
            get;
            set;
        }

        public double PlayRate
        {
            get
            {
                return 1;
            }
            set
            {
            }
        }

        /// <summary>
        /// Playing only if a grid is already bound or can be found now.
        /// </summary>
        public void play()
        {
            m_isPlaying = m_grid != null || tryAcquireGrid() != null;
        }

        /// <summary>
        /// Copies name and size from the found grid, subscribes to its name changes and binds it. A
        /// null result leaves the source unbound.
        /// </summary>
        private GridSimulation tryAcquireGrid()
        {
            GridSimulation grid = GridManager.findGridById(m_gridId);
            if (grid != null)
            {
                m_name = computeName(grid);
                m_width = grid.Width;
                m_height = grid.Height;
                grid.NameChanged += Grid_NameChanged;
                m_grid = grid;
                return grid;
            }
            return null; // Try again later
        }

        /// <summary>
        /// Walks from the grid's group up to the root, prepending each group name. Example: grid
        /// "G" in group "B" inside "A": the first step gives "B", the next gives "A&gt; B", so the
        /// result is "G (A&gt; B)". The result is cached in m_name, which is returned when no grid
        /// is bound.
        /// </summary>
        private string computeName(GridSimulation grid)
        {
            if (grid == null)
            {
                return m_name;
            }
            string groupPath = "";
            for (GridGroup group = grid.Group; group != grid.Console.GridManager.RootGroup; group = group.Parent)
            {
                if(groupPath != "")
                {
                    groupPath = "> " + groupPath;
                }
                groupPath = group.Name + groupPath;
            }
            m_name = grid.Name;
            if (groupPath != "")
            {
                m_name += " (" + groupPath + ")";
            }
            return m_name;
        }

        private void releaseGrid()
        {
            GridSimulation grid = m_grid;
            if (grid != null)
            {
                grid.NameChanged -= Grid_NameChanged;
                m_grid = null;
            }
        }

        /// <summary>
        /// Binds a grid that appears with the expected id and raises DimensionsChange so listeners
        /// pick up its size.
        /// </summary>
        private void GridManager_GridAdded(GridSimulation grid)
        {
            if (grid.Id == m_gridId)
            {
                m_grid = grid;
                m_name = computeName(grid);
                m_width = grid.Width;
                m_height = grid.Height;
                DimensionsChange?.Invoke(this);
            }
        }

        private void GridManager_GridDeleted(GridSimulation grid)
        {
            // Reference comparison with the bound grid. After release, Name returns the cached
            // name with the DELETED prefix.
            if (grid == m_grid)
            {
                releaseGrid();
                m_name = "DELETED " + m_name;
                m_isPlaying = false;
            }
        }

        private void Grid_NameChanged(ActivableItem item, string newName)
        {
        }

        public Guid GridId
        {
            get
            {
                return m_gridId;
            }
        }

        public GridSimulation Grid
        {
            get
            {
                return m_grid;
            }
        }

        /// <summary>
        /// Null while no grid is bound.
        /// </summary>
        public double[,] Values
        {
            get
            {
                return m_grid?.Values;
            }
        }

        public void restart()
        {
            m_isPlaying = false;
        }

        public void stop()
        {
            m_isPlaying = false;
        }

        public bool IsPlaying
        {
            get
            {
                return m_isPlaying;
            }
        }

        public BitmapData Output
        {
            get
            {
                return m_bitmapData;
            }
        }

        /// <summary>
        /// The requested size is ignored; the same 1x1 output is always returned.
        /// </summary>
        public BitmapData acquireOutput(int width, int height)
        {
            return Output;
        }

        public void releaseOutput(int width, int height)
        {
        }

        /// <summary>
        /// Unbinds the grid and detaches from the grid manager so it no longer calls into this
        /// source.
        /// </summary>
        public void Dispose()
        {
            releaseGrid();
            GridManager.GridAdded -= GridManager_GridAdded;
            GridManager.GridDeleted -= GridManager_GridDeleted;
            m_status.clear();
        }

        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
        }

        public GridManager GridManager { get; }
    }
}
