/*
 * Thin wrappers over LINQ to XML for reading and editing XML. An XMLElement holds one XElement and
 * returns new wrappers for its children, plus an XMLAttribute for a named attribute. All wrappers
 * share the same nodes, so edits made through any of them show up in the one tree that Save
 * writes. Floats are written and parsed with the invariant culture, and the ValueAs methods throw
 * on text that does not parse.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;

namespace GarneMex
{
    public class XMLAttribute
    {
        private string name;
        private XElement element;

        public XMLAttribute(XElement element, string name)
        {
            this.name = name;
            this.element = element;
        }

        /// <summary>
        /// Every call looks the attribute up again. XElement.Attribute returns null for a missing
        /// name, so access throws unless HasAttribute is true or AddAttribute has created the
        /// attribute.
        /// </summary>
        public void SetValue(string value) { element.Attribute(name).Value = value; }
        public void SetValue(int value) { element.Attribute(name).Value = value.ToString(); }
        /// <summary>
        /// With the invariant culture, 1.5f is written as "1.5" in any locale, which matches what
        /// ValueAsFloat parses.
        /// </summary>
        public void SetValue(float value) { element.Attribute(name).Value = value.ToString(CultureInfo.InvariantCulture); }
        public void SetValue(bool value) { element.Attribute(name).Value = value.ToString(); }
        public string Value() { return element.Attribute(name).Value; }
        public int ValueAsInt() { return int.Parse(element.Attribute(name).Value); }
        public float ValueAsFloat() { return float.Parse(element.Attribute(name).Value, CultureInfo.InvariantCulture); }
        public bool ValueAsBool() { return bool.Parse(element.Attribute(name).Value); }
    }

    public class XMLElement
    {
        public XElement element;

        public XMLElement(string name)
        {
            element = new XElement(name);
        }
        public XMLElement(XElement element)
        {
            this.element = element;
        }

        /// <summary>
        /// On any load error the error is reported and an empty element named "fail" is wrapped and
        /// returned, so no exception reaches the caller and Name() returns "fail".
        /// </summary>
        public static XMLElement Load(string file) {
            XElement element;
            try
            {
                element = XElement.Load(file);
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("XMLElement Load", ex, true);
                element = new XElement("fail");
            }
            return new XMLElement(element);
        }

        public bool HasElement(string name) {
            return element.Elements(name).Count() != 0;
        }

        /// <summary>
        /// If no child has this name, the wrapper holds null and any call on it throws, so check
        /// HasElement first.
        /// </summary>
        public XMLElement Element(string name) { return new XMLElement(element.Element(name)); }
        public List<XMLElement> Elements(string name) 
        {
            List<XMLElement> newList = new List<XMLElement>();
            List<XElement> tmp = element.Elements(name).ToList();
            foreach (XElement element in tmp)
            {
                newList.Add(new XMLElement(element));
            }
            return newList;
        }
        public List<XMLElement> Elements()
        {
            List<XMLElement> newList = new List<XMLElement>();
            List<XElement> tmp = element.Elements().ToList();
            foreach (XElement element in tmp)
            {
                newList.Add(new XMLElement(element));
            }
            return newList;
        }

        public void AddAttribute(string name, int value) { element.Add(new XAttribute(name, value)); }
        /// <summary>
        /// XAttribute formats these values for XML itself, so floats use a dot and bools are
        /// written as lowercase true or false, which the ValueAs methods read back.
        /// </summary>
        public void AddAttribute(string name, float value) { element.Add(new XAttribute(name, value)); }
        public void AddAttribute(string name, bool value) { element.Add(new XAttribute(name, value)); }
        public void AddAttribute(string name, string value) { element.Add(new XAttribute(name, value)); }
        public void AddElement(XMLElement element) { this.element.Add(element.element); }

        public XMLAttribute Attribute(string name) { return new XMLAttribute(element, name); }
        public bool HasAttribute(string name) { return element.Attributes(name).Count() != 0; }

        public string Name() { return element.Name.LocalName; }

        /// <summary>
        /// This is the concatenated text of all descendant text nodes, not only the direct text.
        /// </summary>
        public string Value() { return element.Value; }
        public int ValueAsInt() { return int.Parse(element.Value); }
        public float ValueAsFloat() { return float.Parse(element.Value, CultureInfo.InvariantCulture); }
        public bool ValueAsBool() { return bool.Parse(element.Value); }

        public void Save(string filename) { element.Save(filename); }
        /// <summary>
        /// Remove detaches this node from its parent. RemoveAll drops both child nodes and
        /// attributes, while Clear drops only child nodes.
        /// </summary>
        public void Remove() { element.Remove(); }
        public void RemoveAll() { element.RemoveAll(); }
        public void Clear() { element.RemoveNodes(); }
        
        public override string ToString()
        {
            return element.ToString();
        }
    }
}
