/*
 * A typed, labelled data item that can be built from plain values, from a JSON object with keys
 * type, label and data, or from an XML element carrying the same attribute names. It can also be
 * written back out as a Field XML element.
 */
using System;
using System.Json;

using GarneMex;
using Newtonsoft.Json.Linq;


namespace GarneMex.Contacts {
    public class Field {

        #region Public Fields

        public string Type;
        public string Label;
        public string Data;
        #endregion
        #region Constructors

        public Field(string type, string label, string data) {
            Type = type;
            Label = label;
            Data = data;
        }

        public Field(JsonValue json) {

            Type = ProgramManager.ParseJsonValue(json["type"]);
            Label = ProgramManager.ParseJsonValue(json["label"]);
            Data = ProgramManager.ParseJsonValue(json["data"]);

        }

        public Field(XMLElement element) {
            Type = element.Attribute("type").Value();
            Label = element.Attribute("label").Value();
            Data = element.Attribute("data").Value();
        }

        /// <summary>
        /// Writes the same three attribute names the XML constructor reads, so its output can be
        /// passed back into Field(XMLElement).
        /// </summary>
        public XMLElement GetAsXML() {
            XMLElement el = new XMLElement("Field");
            el.AddAttribute("type", Type);
            el.AddAttribute("label", Label);
            el.AddAttribute("data", Data);
            return el;

        }
        #endregion
    }
}
