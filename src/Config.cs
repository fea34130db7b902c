/*
 * Holds a supply's command definitions and framing, loaded from a command-definition XML file:
 * the frame layout for each link, the framing bytes, the scalings, and one Command with its
 * Parameters for each command name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace MiriTra
{
    /// <summary>
    /// All of this state is static and shared by every Comms and form. Each Load replaces it.
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// Format elements name these members as text, and Parts converts them with Enum.Parse. The
        /// spelling must therefore match exactly.
        /// </summary>
        public enum CmdParts { CmdPreamble, CmdString, CmdSeparator, CmdSeparatorArgs, CmdArgs, CmdIntegrity, CmdEnd, CmdCarriageReturn, CmdNewline }

        /// <summary>
        /// This is set true only as the last step of Load. If Load throws, it keeps its previous
        /// value, even though some fields may already be overwritten.
        /// </summary>
        public static bool initialized = false;
        /// <summary>
        /// The key is each Command element's name attribute. When two elements share a name, the
        /// later one replaces the earlier.
        /// </summary>
        public static Dictionary<string, Command> commands = new Dictionary<string, Command>();

        // An empty response list means the response has the same layout as the command.
        public static List<CmdParts> serialFormat = new List<CmdParts>();
        public static List<CmdParts> ipFormat = new List<CmdParts>();
        public static List<CmdParts> usbFormat = new List<CmdParts>();
        public static List<CmdParts> serialResponse = new List<CmdParts>();
        public static List<CmdParts> ipResponse = new List<CmdParts>();
        public static List<CmdParts> usbResponse = new List<CmdParts>();

        /// <summary>
        /// Any of these attributes that is absent reads as 0.
        /// </summary>
        public static byte start, stop, rstart, rstop, separator;
        // Null where single-byte framing is used.
        public static string startString, stopString, respStartString, respStopString;
        /// <summary>
        /// These flags are true only for the exact text "true". "True" or a missing attribute gives
        /// false.
        /// </summary>
        public static bool separatorAfterLastArg, includeEndCharInChecksum, isSimulation;

        /// <summary>
        /// Every one of these attributes must be present. A missing one reads as "" and
        /// double.Parse throws.
        /// </summary>
        public static double kvScaling, maScaling, kvRdbkScaling, maRdbkScaling, phScaling, fmScaling, tmScaling;
        public static double simMaxKV, simMaxmA, tmCritical;
        public static string modelNumber, factoryPassword;

        /// <summary>
        /// Reads a command-definition file into the fields above and marks the data initialized.
        /// </summary>
        public static void Load(string xmlFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(xmlFile);
            XmlElement root = doc.DocumentElement;

            // The Framing and Scaling children must exist. A missing one gives a null element, and
            // the helper calls on it throw.
            XmlElement framing = (XmlElement)root.SelectSingleNode("Framing");
            start = Byte(framing, "start");
            stop = Byte(framing, "stop");
            rstart = Byte(framing, "rstart");
            rstop = Byte(framing, "rstop");
            separator = Byte(framing, "separator");
            startString = Text(framing, "startString");
            stopString = Text(framing, "stopString");
            respStartString = Text(framing, "respStartString");
            respStopString = Text(framing, "respStopString");
            separatorAfterLastArg = Text(framing, "separatorAfterLastArg") == "true";
            includeEndCharInChecksum = Text(framing, "includeEndCharInChecksum") == "true";
            isSimulation = Text(root, "simulation") == "true";
            modelNumber = Text(root, "model");
            factoryPassword = Text(root, "factoryPassword");

            serialFormat = Parts(root, "SerialFormat");
            ipFormat = Parts(root, "IPFormat");
            usbFormat = Parts(root, "USBFormat");
            serialResponse = Parts(root, "SerialResponse");
            ipResponse = Parts(root, "IPResponse");
            usbResponse = Parts(root, "USBResponse");

            XmlElement scaling = (XmlElement)root.SelectSingleNode("Scaling");
            kvScaling = Number(scaling, "kv");
            maScaling = Number(scaling, "ma");
            kvRdbkScaling = Number(scaling, "kvRdbk");
            maRdbkScaling = Number(scaling, "maRdbk");
            phScaling = Number(scaling, "ph");
            fmScaling = Number(scaling, "fm");
            tmScaling = Number(scaling, "tm");
            simMaxKV = Number(scaling, "simMaxKV");
            simMaxmA = Number(scaling, "simMaxmA");
            tmCritical = Number(scaling, "tmCritical");

            // Load builds a new dictionary instead of clearing the old one. Code still holding the
            // old dictionary keeps the old commands.
            commands = new Dictionary<string, Command>();
            foreach (XmlElement c in root.SelectNodes("Command"))
            {
                Command cmd = new Command();
                // The id must parse as an int, so a missing id attribute throws FormatException.
                cmd.commandID = int.Parse(c.GetAttribute("id"));
                cmd.commandString = c.GetAttribute("command");
                // Without a response attribute, the response string equals the command string.
                cmd.responseString = c.HasAttribute("response") ? c.GetAttribute("response") : cmd.commandString;
                cmd.commandDescription = c.GetAttribute("description");
                cmd.commandExample = c.GetAttribute("example");
                // An empty example gives an empty array, not the single empty string that Split
                // would return. "2048,5" gives ["2048","5"].
                cmd.exampleArgs = cmd.commandExample.Length > 0 ? cmd.commandExample.Split(',') : new string[0];
                cmd.arguments = Parameters(c, "Argument");
                cmd.responses = Parameters(c, "Response");
                commands[c.GetAttribute("name")] = cmd;
            }
            initialized = true;
        }

        private static Parameter[] Parameters(XmlElement cmd, string kind)
        {
            List<Parameter> list = new List<Parameter>();
            foreach (XmlElement p in cmd.SelectNodes(kind))
            {
                Parameter param = new Parameter();
                param.paramName = p.GetAttribute("name");
                param.description = p.GetAttribute("description");
                // When the length attribute is absent, paramLen is 0.
                param.paramLen = p.HasAttribute("length") ? uint.Parse(p.GetAttribute("length")) : 0;
                list.Add(param);
            }
            return list.ToArray();
        }

        private static List<CmdParts> Parts(XmlElement root, string name)
        {
            List<CmdParts> parts = new List<CmdParts>();
            // A missing element, or one with only whitespace, yields an empty list. For the
            // response lists, that means the response uses the command's layout.
            XmlNode node = root.SelectSingleNode(name);
            if (node != null)
                foreach (string part in node.InnerText.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    parts.Add((CmdParts)Enum.Parse(typeof(CmdParts), part));
            return parts;
        }

        private static string Text(XmlElement e, string name)
        {
            // Returning null for a missing attribute keeps "absent" apart from an attribute set to
            // "".
            return e.HasAttribute(name) ? e.GetAttribute(name) : null;
        }

        private static byte Byte(XmlElement e, string name)
        {
            // The value is decimal text, so "13" gives 13. A value above 255 throws
            // OverflowException.
            return e.HasAttribute(name) ? byte.Parse(e.GetAttribute(name)) : (byte)0;
        }

        private static double Number(XmlElement e, string name)
        {
            // The invariant culture makes "0.5" parse the same way under any system locale.
            return double.Parse(e.GetAttribute(name), CultureInfo.InvariantCulture);
        }
    }
}
