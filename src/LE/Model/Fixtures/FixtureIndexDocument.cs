/*
 * Reads and writes the XML index of fixture templates: a versioned fixtureIndex root, holding a
 * templates node that names the template directory and lists one template element per descriptor.
 * create or load must run first, since they set the document, path and templates node that the
 * other methods use. addFixtureTemplate and removeFixtureTemplate edit only the in-memory
 * document; save writes it back to the path given earlier.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;

namespace LE.Model.Fixtures
{
    public class FixtureIndexDocument
    {
        private string m_path;
        private string m_fixtureDirectory;
        private XmlDocument m_doc;
        private XmlNode m_templatesNode;
        /// <summary>
        /// Written by create and required verbatim by load.
        /// </summary>
        private const string FILE_VERSION = "1";

        /// <summary>
        /// Starts a new, empty index and saves it at once, so the file exists even before anything
        /// is added; any failure is wrapped with a generic message.
        /// </summary>
        public void create(string path, string fixtureDirectory)
        {
            try
            {
                m_path = path;
                m_fixtureDirectory = fixtureDirectory;
                m_doc = new XmlDocument();
                var root = XmlHelpers.createChild(m_doc, "fixtureIndex");
                XmlHelpers.setAttribute(root, "version", FILE_VERSION);
                m_templatesNode = XmlHelpers.createChild(root, "templates");
                XmlHelpers.setAttribute(m_templatesNode, "directory", fixtureDirectory);
                m_doc.Save(path);
            }
            catch( Exception e)
            {
                throw new Exception("Error creating fixture template index file", e);
            }
        }

        /// <summary>
        /// Unlike create and save, this method does not wrap its errors. Elements other than
        /// template are skipped. Revision is parsed as a number and truncated to int, and each file
        /// attribute is joined with the directory to form FilePath.
        /// </summary>
        public List<FixtureTemplateDescriptor> load(string path)
        {
            m_path = path;
            m_doc = new XmlDocument();
            m_doc.Load(path);
            var root = XmlHelpers.getMandatoryChild(m_doc, "fixtureIndex");
            var version = XmlHelpers.getMandatoryAttributeAsString(root, "version");
            if( version != FILE_VERSION)
            {
                throw new Exception("Invalid version. Actual: "+ version + ", Required: " + FILE_VERSION);
            }
            m_templatesNode = XmlHelpers.getMandatoryChild(root, "templates");
            m_fixtureDirectory = XmlHelpers.getMandatoryAttributeAsString(m_templatesNode, "directory");
            List<FixtureTemplateDescriptor> descs = new List<FixtureTemplateDescriptor>();
            foreach(XmlNode node in m_templatesNode.ChildNodes)
            {
                if( node.Name == "template")
                {
                    FixtureTemplateDescriptor desc = new FixtureTemplateDescriptor();
                    desc.Id = XmlHelpers.getMandatoryAttributeAsString(node, "id");
                    desc.Manufacturer = XmlHelpers.getMandatoryAttributeAsString(node, "manufacturer");
                    desc.Name = XmlHelpers.getMandatoryAttributeAsString(node, "name");
                    desc.Revision = (int)XmlHelpers.getMandatoryAttributeAsDouble(node, "revision");
                    desc.FilePath = Path.Combine(m_fixtureDirectory, XmlHelpers.getMandatoryAttributeAsString(node, "file"));
                    desc.CanOpenInEditor = XmlHelpers.getMandatoryAttributeAsBool(node, "canOpenInEditor");
                    descs.Add(desc);
                }
            }
            return descs;
        }
        public void save()
        {
            try
            {
                m_doc.Save(m_path);
            }
            catch( Exception e )
            {
                throw new Exception("Error saving fixture template index file", e);
            }
        }

        public void addFixtureTemplate(FixtureTemplateDescriptor desc)
        {
            // Stores FileName, while load rebuilds FilePath by joining the stored name with the
            // directory.
            var node = XmlHelpers.createChild(m_templatesNode, "template");
            XmlHelpers.setAttribute(node, "manufacturer", desc.Manufacturer);
            XmlHelpers.setAttribute(node, "name", desc.Name);
            XmlHelpers.setAttribute(node, "id", desc.Id);
            XmlHelpers.setAttribute(node, "file", desc.FileName);
            XmlHelpers.setAttribute(node, "revision", desc.Revision);
            XmlHelpers.setAttribute(node, "canOpenInEditor", desc.CanOpenInEditor);
        }

        /// <summary>
        /// Removes only the first template element with the descriptor's id and does nothing if
        /// none matches; the file on disk changes only on save.
        /// </summary>
        public void removeFixtureTemplate(FixtureTemplateDescriptor desc)
        {
            XmlNode nodeToRemove = null;
            foreach( XmlNode node in m_templatesNode.ChildNodes)
            {
                if(node.Name == "template" && XmlHelpers.getMandatoryAttributeAsString(node, "id") == desc.Id)
                {
                    nodeToRemove = node;
                    break;
                }
            }
            if( nodeToRemove != null )
            {
                m_templatesNode.RemoveChild(nodeToRemove);
            }
        }
    }
}
