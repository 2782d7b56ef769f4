/*
 * Describes a device by id, number, description and a mex_active flag, built from plain values, an
 * XML element or a JSON object. Each constructor catches any exception and reports it through
 * ProgramManager.ReportException. Any field not yet assigned when an exception is caught keeps its
 * default, an empty string or false.
 */
using System;
using System.Json;


using GarneMex;
using Newtonsoft.Json.Linq;


namespace GarneMex.Contacts
{
    public class MEDevice
    {
        public string id = "";
        public string number = "";
        public string description = "";
        public Boolean mex_active = false;

        public MEDevice(string Id, string Number, string Description, bool Mex_active)
        {
            try
            {
                id = Id;
                number = Number;
                description = Description;
                mex_active = Mex_active;
            } catch (Exception e)
            {
                ProgramManager.ReportException("MEDevice Constructor", e, true);
            }
            

        }

        public MEDevice(XMLElement element)
        {
            // Attributes are read in order, so if one lookup throws, the fields after it keep
            // their defaults.
            try
            {
                id = element.Attribute("id").Value();
                number = element.Attribute("number").Value();
                description = element.Attribute("description").Value();
                mex_active = element.Attribute("mex_active").ValueAsBool();
            } catch (Exception e)
            {
                ProgramManager.ReportException("MEDevice Constructor", e, true);
            }
        }

        public MEDevice(JsonValue device)
        {
            // A failure on one JSON key here also leaves the later fields at their defaults.
            try
            {
                id = ProgramManager.ParseJsonValue(device["id"]);
                number = ProgramManager.ParseJsonValue(device["number"]);
                description = ProgramManager.ParseJsonValue(device["description"]);
                mex_active = ProgramManager.ParseJsonValueToBool(device["mex_active"]);
            } catch (Exception e)
            {
                ProgramManager.ReportException("MEDevice Constructor", e, true);
            }
        }

    }
}
