/*
 * Extension methods on XmlNode for reading and writing child elements and attributes, with names
 * matched case-insensitively. Every lookup goes through getChildCaseInsensitive or
 * getAttributeCaseInsensitive, which try an exact match first and then scan for a match ignoring
 * case. Optional getters return the caller's default when the node is missing or its text cannot
 * be converted. Mandatory getters throw an Exception that names the missing or invalid item.
 * Setters reuse an existing child or attribute found that way and write numbers and booleans with
 * the invariant culture, which is the same culture the getters parse with, so values round-trip on
 * any machine locale.
 */
using System;
using System.Xml;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace LE.Model
{
    public static class XmlHelpers
    {
        //Functions that create new childs

        /// <summary>
        /// Add a child to an existing parent
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="childName"></param>
        /// <returns></returns>
        public static XmlNode createChild(this XmlNode parent, string childName) {
            XmlNode newChild;
            if (parent.OwnerDocument != null) {
                newChild = parent.OwnerDocument.CreateElement(childName);
            } else {
                if (parent is XmlDocument) {
                    newChild = (parent as XmlDocument).CreateElement(childName);
                } else {
                    throw new Exception("Unable to access the xml document to create child. Make sure the node has a parent document or it is actually the document.");
                }
            }
            parent.AppendChild(newChild);
            return newChild;
        }


        /// <summary>
        /// Returns an existing child or adds a new one to the parent (the lookup is case insensitive)
        /// </summary>
        /// <param name="parent">the parent node</param>
        /// <param name="childName">the name of the child</param>
        /// <returns>the child that is returned by this function was already added to the parent node</returns>
        public static XmlNode getOrCreateChild(this XmlNode parent, string childName)
        {
            // An existing child is reused whatever its case. Only a newly created child takes the
            // exact casing of childName.
            XmlNode child = getChildCaseInsensitive(parent, childName);
            if (child == null)
            {
                if (parent.OwnerDocument != null)
                {
                    child = parent.OwnerDocument.CreateElement(childName);
                }
                else
                {
                    if (parent is XmlDocument)
                    {
                        child = (parent as XmlDocument).CreateElement(childName);
                    }
                    else
                    {
                        throw new Exception("Unable to access the xml document to create child. Make sure the node has a parent document or it is actually the document.");
                    }
                }
                parent.AppendChild(child);
            }
            return child;
        }

        //Setter functions
        public static void setChildValue(this XmlNode parent, string childName, byte[] data)
        {
            XmlNode child = getOrCreateChild(parent, childName);
            // The bytes are stored as Base64 text, the format getOptionalChildAsByteArray decodes.
            child.InnerText = System.Convert.ToBase64String(data);
        }
        public static void setChildValue(this XmlNode parent, string childName, String value)
        {
            XmlNode child = getOrCreateChild(parent, childName);

            child.InnerText = value;
        }

        public static void setChildValue(this XmlNode parent, string childName, bool value)
        {
            XmlNode child = getOrCreateChild(parent, childName);
            // This writes "True" or "False", which Convert.ToBoolean reads back regardless of
            // case.
            child.InnerText = System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static void setChildValue(this XmlNode parent, string childName, Double value)
        {
            // Formatting with the invariant culture always uses '.' as the decimal point. For
            // example, 1.5 is written as "1.5" even on a machine whose locale would write "1,5".
            setChildValue(parent, childName, value.ToString(CultureInfo.InvariantCulture));
        }


        //Getter functions

        public static T getOptionalAttributeAsEnum<T>(this System.Xml.XmlNode node, string attributeName, T defaultValue) where T : struct {
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute == null) {
                return defaultValue;
            }
            try {
                T value;
                // Parsing ignores case, so "Warning" matches a member named warning. Enum.TryParse
                // also accepts a numeric string, even one that names no member.
                if(Enum.TryParse<T>(attribute.InnerText, true, out value)) {
                    return value;
                } else {
                    return defaultValue;
                }
            } catch {
                return defaultValue;
            }
        }

        ///<summary>
        /// Gets the inner text of an optional child. 
        ///<param name="parent">The node from which to get the child. If the node is null or can't be found, the default is returned.</param>
        /// <param name="childName">The name of the xml child to read</param>
        ///<param name="defaultValue">The value of the inner text is returned if the xml child cannot be found</param>
        /// </summary>
        
        public static string getOptionalChildAsString(this XmlNode parent, string childName, string defaultValue)
        {
            XmlNode child = getChildCaseInsensitive(parent, childName);
            if(child == null) {
                return defaultValue;
            }
            // The default applies only when the child is absent. An empty child returns "", and
            // InnerText joins the text of all descendants.
            return child.InnerText;
        }

        public static double getOptionalChildAsDouble(this XmlNode parent, string childName, double defaultValue)
        {
            XmlNode child = getChildCaseInsensitive(parent, childName);
            if (child == null)
            {
                return defaultValue;
            }
            try
            {
                return Convert.ToDouble(child.InnerText, CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        public static byte[] getOptionalChildAsByteArray(this System.Xml.XmlNode parent, string childName, byte[] defaultValue) {
            XmlNode child = getChildCaseInsensitive(parent, childName);
            if (child == null) {
                return defaultValue;
            }
            try {
                // Text that is not valid Base64 throws FormatException, which is caught here, so
                // the default is returned.
                return System.Convert.FromBase64String(child.InnerText);
            } catch {
                return defaultValue;
            }
        }

        public static int getOptionalChildAsInt(this XmlNode parent, string childName, int defaultValue)
        {
            XmlNode child = getChildCaseInsensitive(parent, childName);
            if (child == null)
            {
                return defaultValue;
            }
            try
            {
                // A non-integer such as "3.5", or a value beyond the int range such as
                // "2147483648", throws and yields the default.
                return Convert.ToInt32(child.InnerText, CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        public static bool getOptionalChildAsBool(this XmlNode parent, string childName, bool defaultValue)
        {
            XmlNode child = getChildCaseInsensitive(parent, childName);
            if (child == null)
            {
                return defaultValue;
            }
            try
            {
                // Only "true" or "false" in any case, with surrounding whitespace allowed,
                // converts. Text such as "1" or "yes" yields the default.
                return Convert.ToBoolean(child.InnerText, CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Returns the inner text of a mandatory child as a string. Throws an exception if the xml child does not exist.
        /// </summary>
        /// <param name="parent">The xml node from which to get the child</param>
        /// <param name="childName">The name of the child</param>
        public static string getMandatoryChildAsString(this XmlNode parent, string childName)
        {
            // InnerText of the found child is returned as is, so an empty child yields "" without
            // an error.
            return getMandatoryChild(parent, childName).InnerText;
        }

        /// <summary>
        /// Reads a mandatory child and converts the inner text to a double
        /// </summary>
        /// <param name="parent">The node from which the child is returned</param>
        /// <param name="childName">The child name that is returned</param>
        /// <remarks>Double.MaxValue and Double.MinValue is handled correctly</remarks>
        public static double getMandatoryChildAsDouble(this XmlNode parent, string childName)
        {
            XmlNode child = getMandatoryChild(parent, childName);
            try
            {
                // The OverflowException handler comes first so that the two extremes can be
                // recovered before the general handler wraps everything else.
                return Convert.ToDouble(child.InnerText, CultureInfo.InvariantCulture);
            }
            catch (OverflowException e)
            {
                // Overflowing text is compared with the invariant string forms of Double.MinValue
                // and Double.MaxValue. A value written by setChildValue(double) at either extreme
                // therefore reads back as that extreme instead of failing. Any other overflow is
                // wrapped with the node's XML like other parse failures.
                if (child.InnerText == Double.MinValue.ToString(CultureInfo.InvariantCulture))
                {
                    return Double.MinValue;
                }
                else if (child.InnerText == Double.MaxValue.ToString(CultureInfo.InvariantCulture))
                {
                    return Double.MaxValue;
                }
                throw new Exception("Invalid double value for node: " + child.OuterXml, e);
            }
            catch (Exception e)
            {
                throw new Exception("Invalid double value for node: " + child.OuterXml, e);
            }
        }

        public static bool getMandatoryChildAsBool(this XmlNode parent, string childName)
        {
            XmlNode child = getMandatoryChild(parent, childName);
            try
            {
                // Any conversion failure is rethrown with the node's full OuterXml in the message
                // and the original exception as its inner exception.
                return Convert.ToBoolean(child.InnerText, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                throw new Exception("Invalid bool value for node: " + child.OuterXml, e);
            }
        }

        public static XmlNode getMandatoryChild(this XmlNode node, string childName)
        {
            // The lookup rule is the same as for the optional getters, so a mandatory child named
            // "Speed" is also found as "speed".
            XmlNode child = getChildCaseInsensitive(node, childName);
            if (child == null)
            {
                throw new Exception("Missing mandatory node: " + childName);
            }
            return child;
        }

        public static XmlNode getOptionalChild(this XmlNode node, string childName)
        {
            // Returns null when absent, leaving the handling of a missing child to the caller.
            return getChildCaseInsensitive(node, childName);
        }

        public static XmlNode getChildCaseInsensitive(this XmlNode parent, string childName)
        {
            // The indexer returns the first child element whose name matches exactly, so an exact
            // match wins over an earlier match that differs only in case. For example, with
            // children <Value/> and <value/>, a lookup of "value" returns the second.
            XmlNode child = parent[childName];
            if(child!=null) {
                return child;
            }
            // The fallback scans every child node in document order and returns the first whose
            // name equals childName ignoring case.
            foreach(XmlNode child2 in parent.ChildNodes) {
                if (String.Equals(child2.Name, childName, StringComparison.OrdinalIgnoreCase)) {
                    return child2;
                }
            }
            return null;
        }

        //Attribute handling

        public static double getOptionalAttributeAsDouble(this XmlNode node, string attributeName, double defaultValue)
        {
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute == null)
            {
                return defaultValue;
            }
            try
            {
                // Like the child reader, this parses with the invariant culture, so '.' is the
                // decimal point and the default covers missing or unparseable text.
                return Convert.ToDouble(attribute.InnerText, CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        public static int getOptionalAttributeAsInt(this XmlNode node, string attributeName, int defaultValue)
        {
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute == null)
            {
                return defaultValue;
            }
            try
            {
                // Unparseable or out-of-range text yields the default rather than an exception.
                return Convert.ToInt32(attribute.InnerText, CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Reads an optional string attribute
        /// </summary>
        /// <param name="node">The xml node from which the attribute is read</param>
        /// <param name="attributeName">The attribute name. The comparison is case insensitive</param>
        /// <param name="defaultValue">This value is returned if the attribute is not found or is invalid</param>
        public static string getOptionalAttributeAsString(this XmlNode node, string attributeName, string defaultValue)
        {
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute == null)
            {
                return defaultValue;
            }
            try
            {
                // Attribute text is returned without conversion, so an empty attribute yields ""
                // and not the default.
                return attribute.InnerText;
            }
            catch
            {
                return defaultValue;
            }
        }

        public static bool getOptionalAttributeAsBool(this XmlNode node, string attributeName, bool defaultValue)
        {
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute == null)
            {
                return defaultValue;
            }
            try
            {
                // Only true or false, ignoring case, converts; anything else yields the default.
                return Convert.ToBoolean(attribute.InnerText, CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        public static string getMandatoryAttributeAsString(this XmlNode node, string attributeName)
        {
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute == null)
            {
                // Missing and invalid values throw different messages, both naming the attribute
                // so the caller can tell which one failed.
                throw new Exception("Missing mandatory xml attribute: " + attributeName);
            }
            try
            {
                return attribute.InnerText;
            }
            catch
            {
                throw new Exception("Invalid xml attribute value: " + attributeName);
            }
        }

        /// <summary>
        /// Reads the inner text of a mandatory attribute as int
        /// </summary>
        /// <param name="node">the node of which the attribute is read</param>
        /// <param name="attributeName">The name of the attribute. The comparison is case insensitive.</param>
        public static int getMandatoryAttributeAsInt(this XmlNode node, string attributeName)
        {
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute == null)
            {
                throw new Exception("Missing mandatory xml attribute: " + attributeName);
            }
            try
            {
                return Convert.ToInt32(attribute.InnerText, CultureInfo.InvariantCulture);
            }
            catch
            {
                // The conversion error is replaced, not wrapped, so the thrown message names only
                // the attribute and not its value.
                throw new Exception("Invalid xml attribute value: " + attributeName);
            }
        }

        /// <summary>
        /// Reads the inner text of a mandatory attribute as bool
        /// </summary>
        /// <param name="node">the node of which the attribute is read</param>
        /// <param name="attributeName">The name of the attribute. The comparison is case insensitive.</param>
        public static bool getMandatoryAttributeAsBool(this XmlNode node, string attributeName)
        {
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute == null)
            {
                throw new Exception("Missing mandatory xml attribute: " + attributeName);
            }
            try
            {
                // The accepted text is the same as in getOptionalAttributeAsBool, but failures
                // throw instead of defaulting.
                return Convert.ToBoolean(attribute.InnerText, CultureInfo.InvariantCulture);
            }
            catch
            {
                throw new Exception("Invalid xml attribute value: " + attributeName);
            }
        }

        public static double getMandatoryAttributeAsDouble(this XmlNode node, string attributeName)
        {
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);
            if (attribute == null)
            {
                throw new Exception("Missing mandatory xml attribute: " + attributeName);
            }
            try
            {
                return Convert.ToDouble(attribute.InnerText, CultureInfo.InvariantCulture);
            }
            catch(OverflowException)
            {
                // Overflowing text that equals the invariant form of Double.MinValue or
                // Double.MaxValue is returned as that extreme, matching what setAttribute(double)
                // writes. Any other overflow throws.
                if (attribute.InnerText == Double.MinValue.ToString(CultureInfo.InvariantCulture))
                {
                    return Double.MinValue;
                }
                else if (attribute.InnerText == Double.MaxValue.ToString(CultureInfo.InvariantCulture))
                {
                    return Double.MaxValue;
                }
                throw new Exception("Invalid xml attribute value: " + attributeName);
            }
            catch
            {
                throw new Exception("Invalid xml attribute value: " + attributeName);
            }
        }

        public static XmlAttribute getAttributeCaseInsensitive(this XmlNode node, string attributeName)
        {
            // The indexer is tried first so that an exact-case attribute wins. The loop below runs
            // only when no exact match exists.
            XmlAttribute attribute = node.Attributes[attributeName];
            if (attribute != null)
            {
                return attribute;
            }

            
            foreach (XmlAttribute attrib in node.Attributes)
            {
                // The first attribute whose name matches ignoring case is returned, in the node's
                // attribute order.
                if (String.Equals(attrib.Name, attributeName, StringComparison.OrdinalIgnoreCase))
                {
                    return attrib;
                }
            }
            return null;
        }

        /// <summary>
        /// Sets a non-case-sensitive attribute. Creates a new attribute if it does not exist yet
        /// </summary>
        public static void setAttribute(this XmlNode node, String attributeName, String value) {
            bool newAttribute = false;

            // An existing attribute keeps its original name casing and only its value changes. For
            // example, setAttribute("id", "5") on a node with Id="3" leaves Id="5".
            XmlAttribute attribute = getAttributeCaseInsensitive(node, attributeName);

            if (attribute == null) {
                // A new attribute takes the exact casing of attributeName and is appended only
                // after its value is set.
                attribute = node.OwnerDocument.CreateAttribute(attributeName);
                newAttribute = true;
            }

            attribute.Value = value;

            if (newAttribute) {
                node.Attributes.Append(attribute);
            }
        }

        public static void setAttribute(this XmlNode node, String attributeName, int value) {
            // The invariant culture keeps the output parseable by getOptionalAttributeAsInt on any
            // locale.
            setAttribute(node, attributeName, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void setAttribute(this XmlNode node, String attributeName, bool value) {
            // This writes "True" or "False", which the bool attribute readers accept.
            setAttribute(node, attributeName, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void setAttribute(this XmlNode node, String attributeName, double value) {
            // The invariant format uses '.' as the decimal point, matching how the double
            // attribute readers parse it.
            setAttribute(node, attributeName, value.ToString(CultureInfo.InvariantCulture));
        }
    }
}
