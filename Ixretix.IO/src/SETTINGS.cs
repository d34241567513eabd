/*
 * Stores application settings as child elements and attributes of one root element in small XML
 * files kept in a per-company, per-application folder under LocalApplicationData. The constructor
 * works out that folder and creates it. CreateApplicationSettingsFile then creates a file with a
 * MySettings root and fills it from a dictionary through SetSetting. Each Set or Get call loads
 * the file again, uses the first element with the requested tag name, and saves only when
 * something changed. Failures come back as negative int codes or "ERROR ..." strings, with the
 * detail in ERRORMESSAGE. LOGERRORMESSAGES uses LocalSettingsDirectory to place ErrorLog.txt.
 */
namespace Ixretix.IO
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// This Class allows writing and reading of settings to XmlDocuments.
    /// </summary>
    public class SETTINGS
    {
        /// <summary>
        /// Each constructor overwrites both values before LocalSettingsLocation reads them, so
        /// these initial values never reach the folder path.
        /// </summary>
        private string CompanyName = "Example_Company";
        private string ApplicationName = "SmartSearch";
        /// <summary>
        /// Set once by the constructor. An empty string means the folder could not be created.
        /// CreateApplicationSettingsFile then refuses to run, and LOGERRORMESSAGES falls back to
        /// the event log.
        /// </summary>
        private string _localSettingsDirectory = string.Empty;
        /// <summary>
        /// Written only by CreateApplicationSettingsFile, with either the full file path or the
        /// text "ERROR creating file.". It stays empty until that method runs.
        /// </summary>
        private string _applicationSettingsFilePath = string.Empty;
        /// <summary>
        /// Holds the latest failure text. No method resets it, so a value here can come from an
        /// earlier call; check a method's return value first.
        /// </summary>
        private string ErrorMSG = string.Empty;

        /// <summary>
        /// Gets the path for the Application Settings File.
        /// </summary>
        /// <value>
        /// The Path to the Application Settings File.
        /// </value>
        public string ApplicationSettingsFilePath
        {
            get { return _applicationSettingsFilePath; }
        }

        /// <summary>
        /// Gets the Local Settings Directory.
        /// </summary>
        /// <value>
        /// The Local Settings Directory.
        /// </value>
        public string LocalSettingsDirectory
        {
            get { return _localSettingsDirectory; }
        }

        /// <summary>
        /// Gets the Error Message.
        /// </summary>
        /// <value>
        /// The Error Message.
        /// </value>
        public string ERRORMESSAGE
        {
            get { return ErrorMSG; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SETTINGS"/> class, by looking up the Company Name and ApplicationName from the Ixretix.Branding.dll file.
        /// </summary>
        public SETTINGS()
        {
            // Company and product names come from the branding OEM object, so the settings folder
            // follows the branded product names and not the field defaults.
            Ixretix.Branding.OEM _OEM = new Ixretix.Branding.OEM();
            CompanyName = _OEM.Product_Company;
            ApplicationName = _OEM.Product_Name;
            // Resolving the folder also creates it on disk, so just constructing SETTINGS can
            // create directories under LocalApplicationData.
            _localSettingsDirectory = LocalSettingsLocation();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SETTINGS"/> class.
        /// </summary>
        /// <param name="companyName">Name of the company.</param>
        /// <param name="applicationName">Name of the application.</param>
        public SETTINGS(string companyName, string applicationName)
        {
            // Both names must be non-null, because LocalSettingsLocation calls Replace on them
            // outside its try block.
            CompanyName = companyName;
            ApplicationName = applicationName;
            _localSettingsDirectory = LocalSettingsLocation();
        }

        private string LocalSettingsLocation()
        {
            // Spaces become underscores before Trim, so only other leading or trailing whitespace
            // is trimmed. "My Company" and "Smart Search" give the relative path
            // "My_Company\Smart_Search".
            string _CompanyName = CompanyName.Replace(" ", "_").Trim();
            string _ApplicationName = ApplicationName.Replace(" ", "_").Trim();
            string localSettingsLocation = _CompanyName + @"\" + _ApplicationName;
            // The relative path is placed under the user's LocalApplicationData folder, e.g.
            // ...\AppData\Local\My_Company\Smart_Search on a typical Windows profile.
            string fullNetSettingsLocation = Path.Combine(ExpandedEnvironmentVariables(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)), localSettingsLocation);
            if (!Directory.Exists(fullNetSettingsLocation))
            {
                try
                {
                    // CreateDirectory also creates a missing company folder in the same call.
                    System.IO.Directory.CreateDirectory(fullNetSettingsLocation);
                }
                catch (Exception exc)
                {
                    ErrorMSG = "Unable to create directory: " + fullNetSettingsLocation + Environment.NewLine + exc.Message;
                    // An empty result is the failure signal that callers check with IsNullOrEmpty;
                    // the reason stays in ErrorMSG.
                    fullNetSettingsLocation = "";
                }
            }
            return fullNetSettingsLocation;
        }

        private string ExpandedEnvironmentVariables(string EnvironmentVariable)
        {
            // Only a value that begins with % is treated as holding variables. Anything else,
            // including an already expanded path, is returned untouched.
            if (EnvironmentVariable.StartsWith("%"))
            {
                return Environment.ExpandEnvironmentVariables(EnvironmentVariable);
            }
            return EnvironmentVariable;
        }

        /// <summary>
        /// Creates the application settings file.
        /// </summary>
        /// <param name="FileName">Name of the file.</param>
        /// <param name="settingsDic">The settings dic.</param>
        /// <returns></returns>
        public string CreateApplicationSettingsFile(string FileName, Dictionary<string, string> settingsDic)
        {
            string retVal = string.Empty;
            if(!string.IsNullOrEmpty(_localSettingsDirectory))
            {
                try
                {
                    // Any directory part of FileName is dropped, so the file always lands in the
                    // settings folder: "C:\x\app" becomes "app" and then "app.config".
                    FileName = Path.GetFileName(FileName);
                    if (string.IsNullOrEmpty(Path.GetExtension(FileName)))
                    {
                        FileName = FileName + ".config";
                    }
                    retVal = System.IO.Path.Combine(_localSettingsDirectory, FileName);
                    // CreateXmlDoc returns -2 when the file already exists. That is not treated as
                    // an error here, so an existing file is kept and the dictionary values are
                    // written into it.
                    int intRetVal = CreateXmlDoc(retVal, "MySettings");
                    if (intRetVal == -1)
                    {
                        retVal = "ERROR creating file.";
                    }
                    else
                    {
                        // Reset so that only the loop's result decides success. A null or empty
                        // dictionary leaves a new file with just the empty MySettings root.
                        intRetVal = 0;
                        if (settingsDic != null && settingsDic.Count > 0)
                        {
                            foreach (KeyValuePair<string, string> keyValuePair in settingsDic)
                            {
                                // Each pair becomes a child element of the root, or updates the
                                // first existing element with that tag. The first failing pair
                                // stops the loop, and the pairs before it stay saved.
                                intRetVal = SetSetting(retVal, "MySettings", keyValuePair.Key, keyValuePair.Value);
                                if (intRetVal != 0)
                                {
                                    retVal = "ERROR creating file.";
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    ErrorMSG = "Unable to create Application Settings file: " + exc.Message;
                    retVal = "ERROR creating file.";
                }
            }
            else
            {
                retVal = "ERROR creating file.";
            }
            // The error text is stored too, so ApplicationSettingsFilePath can hold "ERROR
            // creating file." in place of a path.
            _applicationSettingsFilePath = retVal;
            return retVal;
        }

        /// <summary>
        /// Creates the XML document.
        /// </summary>
        /// <param name="FullxDocPath">The full x document path.</param>
        /// <param name="RootElement">The root element.</param>
        /// <returns></returns>
        public int CreateXmlDoc(string FullxDocPath, string RootElement)
        {
            int intRetVal = 0;
            // An existing file is never overwritten; the method returns -2 without touching it.
            if(!File.Exists(FullxDocPath))
            {
                try
                {
                    // Spaces in the root name become underscores so that it forms a valid element
                    // name: "My Settings" gives <My_Settings></My_Settings>.
                    RootElement = RootElement.Replace(" ", "_");
                    XmlDocument xDoc = new XmlDocument();
                    string strXml = "<" + RootElement + "></" + RootElement + ">";
                    xDoc.LoadXml(strXml);
                    xDoc.Save(FullxDocPath);
                }
                catch (Exception exc)
                {
                    ErrorMSG = "Unable to create xml file: " + exc.Message;
                    // -1 means the XML could not be built or saved, for example because of an
                    // invalid root name or an unwritable path.
                    intRetVal = -1;
                }
            }
            else
            {
                ErrorMSG = "The file: " + Path.GetFileName(FullxDocPath) + " already exists.";
                intRetVal = -2;
            }
            return intRetVal;
        }

        /// <summary>
        /// Sets the setting.
        /// </summary>
        /// <param name="FullxDocPath">The full path to the xDocument.</param>
        /// <param name="RootElement">The root element.</param>
        /// <param name="Setting">The setting.</param>
        /// <param name="Value">The value.</param>
        /// <returns></returns>
        public int SetSetting(string FullxDocPath, string RootElement, string Setting, string Value)
        {
            int intRetVal = 0;
            // A missing file is first created with the given root; RootElement is used only for
            // that.
            if (!File.Exists(FullxDocPath))
            {
                intRetVal = CreateXmlDoc(FullxDocPath, RootElement);
            }
            if (intRetVal == 0)
            {
                try
                {
                    // The tag name gets the same space-to-underscore mapping as in GetSetting, so
                    // "Max Rows" is stored and found as Max_Rows.
                    Setting = Setting.Replace(" ", "_");
                    bool blnDocChanged = false;
                    XmlDocument xDoc = new XmlDocument();
                    // With no resolver, Load does not fetch external DTDs or entities that the
                    // file refers to.
                    xDoc.XmlResolver = null;
                    xDoc.Load(FullxDocPath);
                    XmlNode xNode;
                    // GetElementsByTagName searches the whole document, so the first element with
                    // this name at any depth is used, not only direct children of the root.
                    XmlNodeList xNodeList = xDoc.GetElementsByTagName(Setting);
                    if (xNodeList.Count > 0)
                    {
                        xNode = xNodeList[0];
                        // Comparing before assigning lets an unchanged value skip the save below.
                        if(xNode.InnerXml != Value)
                        {
                            // InnerXml parses Value as XML markup. Text such as "a<b" throws and
                            // is reported as -1, while markup such as "<x/>" becomes child nodes.
                            xNode.InnerXml = Value;
                            blnDocChanged = true;
                        }
                    }
                    else
                    {
                        // A new setting is appended as the last child of the root element.
                        xNode = xDoc.CreateNode(XmlNodeType.Element, Setting, null);
                        xNode.InnerXml = Value;
                        xDoc.DocumentElement.AppendChild(xNode);
                        blnDocChanged = true;
                    }
                    if (blnDocChanged)
                    {
                        // The file is rewritten only when a value changed or an element was added.
                        xDoc.Save(FullxDocPath);
                    }
                }
                catch (Exception exc)
                {
                    ErrorMSG = "Unable to add Setting: " + exc.Message;
                    intRetVal = -1;
                }
            }
            return intRetVal;
        }

        /// <summary>
        /// Sets the setting attribute.
        /// </summary>
        /// <param name="FullxDocPath">The full Path to the XDocument.</param>
        /// <param name="RootElement">The root element.</param>
        /// <param name="Setting">The setting.</param>
        /// <param name="Attribute">The attribute.</param>
        /// <param name="Value">The value.</param>
        /// <returns></returns>
        public int SetSettingAttribute(string FullxDocPath, string RootElement, string Setting, string Attribute, string Value)
        {
            int intRetVal = 0;
            if (!File.Exists(FullxDocPath))
            {
                intRetVal = CreateXmlDoc(FullxDocPath, RootElement);
            }
            if (intRetVal == 0)
            {
                try
                {
                    Setting = Setting.Replace(" ", "_");

                    bool blnDocChanged = false;

                    XmlDocument xDoc = new XmlDocument();
                    xDoc.XmlResolver = null;
                    xDoc.Load(FullxDocPath);
                    XmlElement xElement;
                    XmlNodeList xNodeList = xDoc.GetElementsByTagName(Setting);
                    if (xNodeList.Count > 0)
                    {
                        xElement = (XmlElement)xNodeList[0];
                        if (xElement.Attributes == null || xElement.Attributes.Count == 0)
                        {
                            xElement.SetAttribute(Attribute, Value);
                            // AppendChild on a node that is already in the document moves it, so
                            // this also makes the element the last child of the root.
                            xDoc.DocumentElement.AppendChild(xElement);
                            blnDocChanged = true;
                        }
                        else
                        {
                            // If other attributes exist but the requested one is missing, it is
                            // added alongside them.
                            if (!xElement.HasAttribute(Attribute))
                            {
                                xElement.SetAttribute(Attribute, Value);
                                blnDocChanged = true;
                            }
                            // Updates an existing attribute whose value differs. Right after the
                            // SetAttribute above the values already match, so in that case nothing
                            // changes here.
                            for (int attrCtr = 0; attrCtr < xElement.Attributes.Count; attrCtr++)
                            {
                                if (xElement.Attributes[attrCtr].Name == Attribute)
                                {
                                    if (xElement.Attributes[attrCtr].Value != Value)
                                    {
                                        xElement.Attributes[attrCtr].Value = Value;
                                        blnDocChanged = true;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A missing setting is created as an empty element that carries only the
                        // attribute, e.g. <Window Width="800"/>.
                        xElement = xDoc.CreateElement(Setting, null);
                        xElement.SetAttribute(Attribute, Value);
                        xDoc.DocumentElement.AppendChild(xElement);
                        blnDocChanged = true;
                    }
                    if (blnDocChanged)
                    {
                        xDoc.Save(FullxDocPath);
                    }
                }
                catch (Exception exc)
                {
                    ErrorMSG = "Unable to add Attribute: " + exc.Message;
                    intRetVal = -1;
                }
            }
            return intRetVal;
        }

        /// <summary>
        /// Gets the setting.
        /// </summary>
        /// <param name="FullxDocPath">The full path to the XDocument.</param>
        /// <param name="Setting">The setting.</param>
        /// <returns></returns>
        public string GetSetting(string FullxDocPath, string Setting)
        {
            // The failure text uses the name as it was passed in, before spaces become
            // underscores, so a missing "Max Rows" returns "ERROR getting Max Rows".
            string retVal = "ERROR getting " + Setting;
            if (File.Exists(FullxDocPath))
            {
                try
                {
                    Setting = Setting.Replace(" ", "_");
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.XmlResolver = null;
                    xDoc.Load(FullxDocPath);
                    XmlNode xNode;
                    XmlNodeList xNodeList = xDoc.GetElementsByTagName(Setting);
                    if (xNodeList.Count > 0)
                    {
                        xNode = xNodeList[0];
                        // InnerXml returns markup, so child elements come back as XML text and
                        // escaped characters stay escaped, e.g. &amp;.
                        retVal = xNode.InnerXml;
                    }
                    else
                    {
                        ErrorMSG = "The Setting: " + Setting + " does not exists.";
                    }
                }
                catch (Exception exc)
                {
                    ErrorMSG = "Unable to Get Setting: " + Setting + ". " + exc.Message;
                }
            }
            else
            {
                ErrorMSG = "The file: " + Path.GetFileName(FullxDocPath) + " does not exists.";
            }
            return retVal;
        }

        /// <summary>
        /// Gets the setting attribute.
        /// </summary>
        /// <param name="FullxDocPath">The full path to the XDocument.</param>
        /// <param name="Setting">The setting.</param>
        /// <param name="Attribute">The attribute.</param>
        /// <returns></returns>
        public string GetSettingAttribute(string FullxDocPath, string Setting, string Attribute)
        {
            // Follows the same pattern as GetSetting, with the attribute name in the failure text.
            string retVal = "ERROR getting " + Attribute;
            if (File.Exists(FullxDocPath))
            {
                try
                {
                    Setting = Setting.Replace(" ", "_");
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.XmlResolver = null;
                    xDoc.Load(FullxDocPath);
                    XmlNode xNode;
                    XmlNodeList xNodeList = xDoc.GetElementsByTagName(Setting);
                    if (xNodeList.Count > 0)
                    {
                        xNode = xNodeList[0];
                        // When the element has attributes but none named Attribute, the loop finds
                        // nothing and the "ERROR getting" text is returned without a new
                        // ERRORMESSAGE.
                        if (xNode.Attributes != null && xNode.Attributes.Count > 0)
                        {
                            for (int attrCtr = 0; attrCtr < xNode.Attributes.Count; attrCtr++)
                            {
                                // Names are compared exactly, so the match is case-sensitive.
                                if (xNode.Attributes[attrCtr].Name == Attribute)
                                {
                                    retVal = xNode.Attributes[attrCtr].Value;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            ErrorMSG = "The Attribute: " + Attribute + " does not exists.";
                        }
                    }
                    else
                    {
                        ErrorMSG = "The Setting: " + Setting + " does not exists.";
                    }
                }
                catch (Exception exc)
                {
                    ErrorMSG = "Unable to Get Attribute: " + Attribute + ". " + exc.Message;
                }
            }
            else
            {
                ErrorMSG = "The file: " + Path.GetFileName(FullxDocPath) + " does not exists.";
            }
            return retVal;
        }

    }
}
