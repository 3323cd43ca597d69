/*
 * Turns event text from either of two inputs into one MvTEvent holding a name, time, optional
 * state, ordered key/value parameters and, for XML only, root attributes. createFromAEMProtocol
 * reads a newline-separated form, createFromXML reads an <event> document, and both return null
 * when the text does not fit. Format then renders an event through a template in which %name%,
 * %time%, %state% and %parameters.X% are replaced and %% gives a literal percent sign.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Obnodex.Core
{
    // Minimal interface for events
    internal class MvTEvent
    {
        public string Name { get; set; }
        public string Time { get; set; }
        public string State { get; set; }
        /// <summary>
        /// A list rather than a dictionary, so duplicate keys and their order are kept; Format uses
        /// the first match.
        /// </summary>
        public List<KeyValuePair<string, string>> Parameters;
        /// <summary>
        /// Filled only by createFromXML and left null when the root has no attributes.
        /// </summary>
        public Dictionary<string, string> Attributes;

        /// <summary>
        /// Expects at least three lines: name, time and state, then one "key=value" parameter per
        /// line. For "Door\nT1\nOpen\ncam=A=1\nbad", the result has Name "Door", State "Open" and
        /// one parameter cam = "A=1"; the "bad" line has no '=' and is dropped.
        /// </summary>
        public static MvTEvent createFromAEMProtocol(string data)
        {
            // Parse the data which follows the protocol
            string[] parsedData = data.Split('\n');
            // Text with fewer than three lines gives null.
            if (parsedData.Count() > 2)
            {
                MvTEvent myEvent = new MvTEvent();
                myEvent.Name = parsedData[0];
                myEvent.Time = parsedData[1];
                myEvent.State = parsedData[2];

                if (parsedData.Count() >= 3)
                {
                    myEvent.Parameters = new List<KeyValuePair<string, string>>();
                    for (int i = 3; i < parsedData.Count(); ++i)
                    {
                        // Splitting at most into two parts keeps any further '=' signs in the
                        // value.
                        var components = parsedData[i].Split(new[] { '=' }, 2);
                        if (components.Count() == 2)
                        {
                            // = is allowed in value or not
                            myEvent.Parameters.Add(new KeyValuePair<string, string>(components[0], components[1]));
                        }
                    }
                }
                return myEvent;
            }
            // Attributes is never set on this path, so it stays null.
            return null;
        }

        // Parse the xml data
        public static MvTEvent createFromXML(string data)
        {
            // We don't know the event type, try to parse as a event
            try
            {
                // parse data
                XmlDocument doc = new XmlDocument();
                // Malformed XML throws here and ends in the catch, which returns null.
                doc.LoadXml(data);

                XmlElement root = doc.DocumentElement;

                // Only a root element named "event" is accepted.
                if (root == null || root.Name != "event")
                {
                    return null;
                }

                XmlNode nameNode = doc.SelectSingleNode("/event/name/text()");
                XmlNode timeNode = doc.SelectSingleNode("/event/time/text()");

                // Name and time are required; a missing or empty <name> or <time> element gives
                // null.
                if(nameNode != null && nameNode.Value != null &&
                    timeNode != null && timeNode.Value != null)
                {
                    MvTEvent newEvent = new MvTEvent();

                    newEvent.Name = nameNode.Value;
                    newEvent.Time = timeNode.Value;

                    // state is an optional field
                    XmlNode stateNode = doc.SelectSingleNode("/event/state/text()");
                    // Stays null when <state> is absent or empty.
                    newEvent.State = null;
                    if(stateNode != null && stateNode.Value != null)
                    {
                        newEvent.State = stateNode.Value;
                    }

                    newEvent.Parameters = null;
                    newEvent.Attributes = null;

                    // if there are attributes, loop through them and add them to the generic event instance
                    if (root.Attributes.Count > 0)
                    {
                        newEvent.Attributes = new Dictionary<string, string>();
                    }
                    // When the root has no attributes, the loop body never runs, so the null
                    // Attributes is never touched.
                    foreach (XmlAttribute attr in root.Attributes)
                    {
                        newEvent.Attributes.Add(attr.Name, attr.Value);
                    }

                    // if there are parameters, loop through them and add them to the generic event instance
                    XmlNode parameters = doc.SelectSingleNode("/event/parameters");
                    if (parameters != null)
                    {
                        newEvent.Parameters = new List<KeyValuePair<string, string>>();

                        string key = "";
                        string value = "";
                        // Each child's element name becomes the key and all of its text becomes
                        // the value, in document order; repeated names give repeated entries.
                        foreach (XmlNode node in parameters.ChildNodes)
                        {
                            key = node.Name;
                            value = node.InnerText;
                            newEvent.Parameters.Add(new KeyValuePair<string, string> (key, value));
                        }
                    }

                    return newEvent;
                }
            }
            catch (Exception)
            {
                // we're dealing with an ALARM_FEEDBACK the parsing has failed and that's ok
            }

            // Reached for a root that is not <event>, missing name or time, or any parse error.
            return null;
        }

        // Parse the format and replace the items with their corresponding tokens
        // Examples of formaing rules:
        // 1. %name%
        // 2. test %name%: %state% %parameters.cameraName%, %parameters.zoneName%
        public string Format(string aFormatingRule)
        {
            // Walks the rule one character at a time and builds the output by appending. For "test
            // %name%: %state%" with Name "Door" and State "Open", the result is "test Door: Open".
            string currentString = "";
            int currentIndex = 0;
            while (currentIndex != aFormatingRule.Length)
            {
                if (aFormatingRule[currentIndex] == '%')
                {
                    ++currentIndex;
                    string tokenSearched = "";
                    // Collects characters up to the next '%'; currentIndex then points at the
                    // closing '%' or at the end of the rule.
                    for (; currentIndex != aFormatingRule.Length; ++currentIndex)
                    {
                        if (aFormatingRule[currentIndex] == '%')
                        {
                            break;
                        }
                        tokenSearched = tokenSearched + aFormatingRule[currentIndex];
                    }

                    if (currentIndex != aFormatingRule.Length)
                    {
                        // "%%" collects an empty token and yields a single '%'.
                        if (tokenSearched == "")
                        {
                            currentString += '%';
                        }
                        else if (tokenSearched == "name")
                        {
                            currentString += this.Name;
                        }
                        else if (tokenSearched == "time")
                        {
                            currentString += this.Time;
                        }
                        else if (tokenSearched == "state")
                        {
                            currentString += this.State;
                        }
                        else if (tokenSearched.Length > "parameters.".Length && 
                                 tokenSearched.Substring(0, "parameters.".Length) == "parameters." &&
                                 Parameters != null)
                        {
                            // For "parameters.cameraName", this gives "cameraName". A token that
                            // is exactly "parameters." or any other unknown token adds nothing, so
                            // it vanishes from the output.
                            string parameterName = tokenSearched.Substring("parameters.".Length);
                            var parameter = Parameters.FirstOrDefault(p => p.Key == parameterName);
                            // FirstOrDefault returns a pair with a null Key when nothing matches,
                            // so a missing parameter also adds nothing.
                            if (parameter.Key != null && parameter.Value != null)
                            {
                                currentString += parameter.Value;
                            }
                        }
                        // Steps past the closing '%'.
                        ++currentIndex;
                    }
                    else
                    {
                        // With no closing '%', the text is kept as written: "a %abc" renders as "a
                        // %abc".
                        currentString += '%' + tokenSearched;
                    }
                }
                else
                {
                    currentString += aFormatingRule[currentIndex];
                    ++currentIndex;
                }
            }
            return currentString;
        }
    }
}
