/*
 * Builds headset settings for phones from XML files kept beside the assembly, in an EhsSettings
 * folder and its Generic subfolder. The public lookups scan both folders on every call. They check
 * each file's root attributes and its PhoneModel hex value, then collect name, model and slider
 * position into a PhoneList, from which they return one field or all names. getEhsSettings instead
 * merges one phone's file onto the shared default file, matching Parm elements by their own and
 * their parent's name attribute, and turns each Parm's hex values into bytes, one byte list per
 * group of Parms under the same parent. Between calls the class keeps only the three paths set in
 * the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Linq;
using System.Reflection;
using System.Globalization;
using NLog;

namespace HeadsetApi
{
    public class EhsSetting
    {
        /// <summary>
        /// In-memory table of phones built fresh by getPhones for each lookup; entries are
        /// validated on add and queried by model (substring, case-insensitive) or by name (exact).
        /// </summary>
        private class PhoneList
        {
            #region Phone restrictions
            // name length
            public const int PHONE_NAME_MIN_VALUE = 1;
            public const int PHONE_NAME_MAX_VALUE = 50;

            // sliderPos length
            public const int PHONE_SLIDERPOS_MIN_VALUE = 1;
            /// <summary>
            /// Minimum and maximum are both 1, so a slider position must be exactly one character;
            /// "AB" or an empty value is rejected by allowAdd.
            /// </summary>
            public const int PHONE_SLIDERPOS_MAX_VALUE = 1;
            #endregion

            /// <summary>
            /// Two phones are equal when their models are equal, whatever their names or slider
            /// positions.
            /// </summary>
            private class Phone : IEquatable<Phone>
            {
                public string name { get; set; }
                public string model { get; set; }
                public string pos { get; set; }

                public override string ToString()
                {
                    return ("Model: " + model + "   Name: " + name + "   Slider position: " + pos);
                }
                public override bool Equals(object obj)
                {
                    if (obj == null)
                        return false;

                    Phone phoneObj = obj as Phone;
                    if (phoneObj == null)
                        return false;

                    return Equals(phoneObj);
                }
                // checks equality with another phone
                public bool Equals(Phone phone)
                {
                    if (phone == null)
                        return false;

                    return this.model.Equals(phone.model);
                }
                public override int GetHashCode()
                {
                    // Every phone gets the same hash code, which stays consistent with Equals
                    // because equal models can never produce different hashes.
                    return 0;
                }
            }

            /// <summary>
            /// Kept in insertion order, which the Find-based lookups rely on: when several phones
            /// match, the one added first is returned.
            /// </summary>
            private List<Phone> phones;

            public PhoneList()
            {
                phones = new List<Phone>();
            }

            // allow a new phone to be added to list (length restrictions and unique)   
            private bool allowAdd(string phoneModel, string phoneName, string sliderPos)
            {
                // check length
                if (phoneName.Length > PHONE_NAME_MAX_VALUE || phoneName.Length < PHONE_NAME_MIN_VALUE)
                {
                    // An empty name or one of 51 or more characters is only logged; add then drops
                    // the phone without telling its caller.
                    logger.Warn("Invalid length of phoneName=\"{0}\"", phoneName);
                    return false;
                }

                if (sliderPos.Length > PHONE_SLIDERPOS_MAX_VALUE || sliderPos.Length < PHONE_SLIDERPOS_MIN_VALUE)
                {
                    logger.Warn("Invalid length of sliderPos=\"{0}\"", sliderPos);
                    return false;
                }

                // check uniqueness of phone
                if (phones.Exists(x => x.model == phoneModel))
                {
                    // Models arrive here already uppercased by add, so "1a2b00" and "1A2B00" count
                    // as duplicates; this is an exact comparison, unlike the Contains match used
                    // by the lookups.
                    logger.Warn("phoneModel=\"{0}\" already exist", phoneModel);
                    return false;
                }

                if (phones.Exists(x => x.name == phoneName))
                {
                    // Names are compared case-sensitively, so "Phone" and "phone" may both be
                    // added.
                    logger.Warn("phoneName=\"{0}\" already exist", phoneName);
                    return false;
                }

                return true;
            }

            // force phoneModel and sliderPos to uppercase before adding a new phone to list
            public void add(string phoneModel, string phoneName, string sliderPos)
            {
                // Lookups uppercase their query too, which makes model matching case-insensitive;
                // a slider position "b" is stored as "B".
                phoneModel = phoneModel.ToUpper();
                sliderPos = sliderPos.ToUpper();

                // A rejected phone is left out with only a log entry; the list keeps the first
                // phone that claimed a model or name.
                if (allowAdd(phoneModel, phoneName, sliderPos))
                {
                    phones.Add(new Phone()
                    {
                        name = phoneName,
                        model = phoneModel,
                        pos = sliderPos
                    });
                }
            }


            // get name association with phoneModel
            public string getName(string phoneModel)
            {
                phoneModel = phoneModel.ToUpper();

                // Matches when the stored model contains the query anywhere: a stored "1A2B00" is
                // found by "1a2b" or by "2B". An empty query matches the first phone, and a null
                // query throws at ToUpper.
                Phone phone = phones.Find(x => x.model.Contains(phoneModel));

                if (phone != null)
                {
                    return phone.name;
                }

                return string.Empty;
            }

            // get sliderPos association with phoneModel
            public string getSliderPosFromModel(string phoneModel)
            {
                phoneModel = phoneModel.ToUpper();

                // Same substring rule as getName, so a partial model returns the slider position
                // of the first phone whose model contains it.
                Phone phone = phones.Find(x => x.model.Contains(phoneModel));

                if (phone != null)
                {
                    return phone.pos;
                }

                return string.Empty;
            }

            // get sliderPos association with phoneName
            public string getSliderPosFromName(string phoneName)
            {
                // The whole name must match, case-sensitively, unlike the model lookups. Names are
                // unique in the list, so at most one phone matches.
                Phone phone = phones.Find(x => x.name == phoneName);

                if (phone != null)
                {
                    return phone.pos;
                }

                return string.Empty;
            }

            // get model association with phoneName
            public string getModel(string phoneName)
            {
                Phone phone = phones.Find(x => x.name == phoneName);

                if (phone != null)
                {
                    return phone.model;
                }

                return string.Empty;
            }

            // get a list of all the names
            public List<string> getNames()
            {
                // Names come out in insertion order: Generic files first, then the main folder,
                // each in the order Directory.GetFiles returns them, which the platform does not
                // promise to be sorted.
                List<string> names = new List<string>();
                foreach (Phone phone in phones)
                {
                    names.Add(phone.name);
                }

                return names;
            }

            // get a list of all the models
            public List<string> getModels()
            {
                List<string> models = new List<string>();
                foreach (Phone phone in phones)
                {
                    models.Add(phone.model);
                }

                return models;
            }
            internal int Count()
            {
                // getPhones uses this to fail when no file produced a valid phone.
                return phones.Count;
            }
        }


        // directory name to find EhsSettings
        private const string EHS_DIRECTORY_NAME = "EhsSettings";
        /// <summary>
        /// Both paths are built in the constructor relative to the folder holding the assembly.
        /// </summary>
        private const string EHS_GENERIC_DIRECTORY_NAME = "Generic";
        /// <summary>
        /// Lives in the main folder; readPhones skips it there by exact file name, and it serves as
        /// the merge base and as the source of the PhoneModel size.
        /// </summary>
        private const string EHS_DEFINE_AND_DEFAULT = "Ehs_DefineAndDefault.xml";

        // XML element names
        private const string ELEMENT_ROOT = "Phone";
        private const string ELEMENT_STRUCT = "Struct";
        private const string ELEMENT_PARM = "Parm";

        // XML attriute names
        private const string ATTR_NAME = "name";
        /// <summary>
        /// Value of the name attribute that marks the Parm holding the phone model in every phone
        /// file and in the default file.
        /// </summary>
        private const string ATTR_NAME_VALUE_PHONEMODEL = "PhoneModel";
        private const string ATTR_SLIDER_POSITION = "sliderpos";
        private const string ATTR_HEX_VALUE = "hexvalue";
        private const string ATTR_BYTES = "bytes";
        private const string ATTR_SIZE = "size";
        private const string ATTR_DESC = "desc";

        // exception xml files that should not be used
        private const string TEST_XML_PREFIX = "__Test_";
        /// <summary>
        /// Separates the byte values inside a hexvalue attribute; the code mostly uses its first
        /// character, for Split and counting.
        /// </summary>
        private const string SEPERATOR_COMMA_STRING = ",";

        /// <summary>
        /// Static, so the nested PhoneList logs through the same logger.
        /// </summary>
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();
        // constructor
        public EhsSetting()
        {
            //get path to folder of .dll
            string dllFileDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Paths are joined with a backslash, not Path.Combine, and nothing here checks that
            // the folders exist; a missing folder makes Directory.GetFiles in getPhones throw, and
            // that exception is not caught on its way out of the public lookups.
            m_ehsSettingDirectory = dllFileDir + "\\" + EHS_DIRECTORY_NAME;
            m_ehsSettingGenericDirectory = m_ehsSettingDirectory + "\\" + EHS_GENERIC_DIRECTORY_NAME;
            m_defaultXmlFileName = m_ehsSettingDirectory + "\\" + EHS_DEFINE_AND_DEFAULT;
        }

        // get slider position from  phone model
        public string getSliderPositionFromModel(string phoneModel)
        {
            // Each call rescans and reparses every XML file in both folders; the result is empty
            // when no valid phone was found or none matches.
            string sliderPos = string.Empty;
            PhoneList phones = new PhoneList();

            if (getPhones(ref phones))
            {
                sliderPos = phones.getSliderPosFromModel(phoneModel);
            }

            return sliderPos;
        }

        // get slider position from phone name
        public string getSliderPositionFromName(string phoneName)
        {
            // The name must match a file's name attribute exactly, including case.
            string sliderPos = string.Empty;
            PhoneList phones = new PhoneList();

            if (getPhones(ref phones))
            {
                sliderPos = phones.getSliderPosFromName(phoneName);
            }

            return sliderPos;
        }

        // get phone name from phone model
        public string getPhoneName(string phoneModel)
        {
            // The model may be partial or in any case; the first phone whose model contains it
            // supplies the name.
            string phoneName = string.Empty;
            PhoneList phones = new PhoneList();

            if (getPhones(ref phones))
            {
                phoneName = phones.getName(phoneModel);
            }

            return phoneName;
        }

        // get a list of all the phone names
        public List<string> getPhoneNames()
        {
            // Stays empty when both folders yield no valid phone.
            List<string> names = new List<string>();
            PhoneList phones = new PhoneList();

            if (getPhones(ref phones))
            {
                names = phones.getNames();
            }

            return names;
        }

        // convert hex-string to readable string
        private string ConvertToReadableString(string hexString)
        {
            string readableString = string.Empty;

            try
            {
                // just to be sure
                hexString = hexString.Replace(SEPERATOR_COMMA_STRING, string.Empty);

                byte[] data = Enumerable.Range(0, hexString.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hexString.Substring(x, 2), 16)).ToArray();

                // convert data to string 
                readableString = new String(Encoding.ASCII.GetChars(data)).Trim('\0');
            }
            catch (Exception e)
            {
                logger.Error(e, "Not possible to convert hex-string to readable string, hexString={0}", hexString);
                return string.Empty;
            }

            return readableString;
        }

        // returns default phone model size in number of bytes
        private int getPhoneModelSizeDefined()
        {
            string sizeValue = string.Empty;
            int sizeDefined = 0;

            // read defined default xml
            try
            {
                // Loads the default file again on every call, so it is read once for each phone
                // file that reaches getPhoneModel.
                XDocument xDocDefault = XDocument.Load(m_ehsSettingDirectory + "\\" + EHS_DEFINE_AND_DEFAULT);

                // find phoneModel name
                foreach (XElement xEle in xDocDefault.Descendants())
                {
                    // Takes the first Parm named PhoneModel that has a size attribute, in document
                    // order.
                    if (xEle.Name.LocalName.Equals(ELEMENT_PARM) &&
                        xEle.Attribute(ATTR_NAME) != null &&
                        xEle.Attribute(ATTR_NAME).Value == ATTR_NAME_VALUE_PHONEMODEL &&
                        xEle.Attribute(ATTR_SIZE) != null)
                    {
                        sizeValue = xEle.Attribute(ATTR_SIZE).Value;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Required attribute: \"{0}\" size is not valid, fileName=\"{1}\"", ATTR_NAME_VALUE_PHONEMODEL, EHS_DEFINE_AND_DEFAULT);
                // 0 on load failure or, below, on a non-numeric size; getPhoneModel treats any
                // size under 1 as a mismatch and rejects the phone.
                return 0;
            }

            // check sizeValue type
            if (!int.TryParse(sizeValue, out sizeDefined))
            {
                logger.Warn("Required attribute: \"{0}\" size is not a valid number, sizeValue={1}, fileName=\"{2}\"", ATTR_NAME_VALUE_PHONEMODEL, sizeValue, EHS_DEFINE_AND_DEFAULT);
                return 0;
            }

            return sizeDefined;
        }

        // get phone model from XML, checks that length and type is correct
        private string getPhoneModel(ref XDocument xDoc)
        {
            string phoneModel = string.Empty;

            // find phoneModel name
            foreach (XElement xEle in xDoc.Descendants())
            {
                // Takes the first Parm named PhoneModel that carries a hexvalue, in document
                // order; if none is found phoneModel stays empty.
                if (xEle.Name.LocalName.Equals(ELEMENT_PARM) &&
                    xEle.Attribute(ATTR_NAME) != null &&
                    xEle.Attribute(ATTR_NAME).Value == ATTR_NAME_VALUE_PHONEMODEL &&
                    xEle.Attribute(ATTR_HEX_VALUE) != null)
                {
                    phoneModel = xEle.Attribute(ATTR_HEX_VALUE).Value;
                    break;
                }
            }

            // get number of bytes
            int bytesInModel = phoneModel.Count(f => f == SEPERATOR_COMMA_STRING[0]) + 1;

            // check length
            int sizeDefined = getPhoneModelSizeDefined();
            // The byte count is the number of commas plus one, so "1A,2B,00" counts 3 and must
            // equal the size from the default file.
            if (sizeDefined != bytesInModel || sizeDefined < 1)
            {
                logger.Warn("Phone model size is wrong, size should be {0}, but is {1}, phoneModel={2}", sizeDefined, bytesInModel, phoneModel);
                return string.Empty;
            }

            // hex string must be zero (null terminated) in order to fully replace old field in case old model was longer
            string lastHexValue = phoneModel.Substring(phoneModel.LastIndexOf(SEPERATOR_COMMA_STRING[0]));
            // Keeps only the text after the last comma; for "1A,2B,00" that is "00".
            lastHexValue = lastHexValue.Replace(SEPERATOR_COMMA_STRING, string.Empty);
            uint value = 0;
            // The last piece must parse as hex and equal zero: "00" passes, "0A" or "ZZ" rejects
            // the phone.
            if (!uint.TryParse(lastHexValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value) || value > 0)
            {
                logger.Warn("Last hex value in phone model must be null terminated, parsed={0}, lastHexValue={1}, phoneModel={2}, value={3}", uint.TryParse(lastHexValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value), lastHexValue, phoneModel, value);
                return string.Empty;
            }

            try
            {
                // Each piece must fit Convert.ToByte in base 16; a three-digit piece such as "100"
                // overflows and a non-hex piece fails to parse, and either rejects the phone.
                string[] hexValuePhoneModel = phoneModel.Split(SEPERATOR_COMMA_STRING[0]);
                foreach (string hex in hexValuePhoneModel)
                {
                    // check if all are valid hex values
                    Convert.ToByte(hex, 16);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Phone model has invalid hex values, phoneModel={0}", phoneModel);
                return string.Empty;
            }

            // ok, remove comma
            phoneModel = phoneModel.Replace(SEPERATOR_COMMA_STRING, string.Empty);

            // Returned without separators and still in the file's case, e.g. "1a,2b,00" becomes
            // "1a2b00"; PhoneList.add uppercases it to "1A2B00".
            return phoneModel;
        }

        // read all xml files in Generic and root folders to generate a list of all phones
        private bool getPhones(ref PhoneList phones)
        {
            // read generic first
            string[] fileEntries = Directory.GetFiles(m_ehsSettingGenericDirectory, "*.xml");
            // Generic files are added first, so when a main-folder file repeats a Generic model or
            // name, PhoneList rejects the main-folder phone and the Generic one stays.
            readPhones(fileEntries, ref phones);

            // read phone-specific files
            fileEntries = Directory.GetFiles(m_ehsSettingDirectory, "*.xml");
            // The main folder also holds the default file, which readPhones skips by name.
            readPhones(fileEntries, ref phones);


            // The results of readPhones are ignored. A file that fails to load is skipped, and the
            // rest of that folder is still read.
            if (phones.Count() == 0)
            {
                // Only an empty list is an error; rejected files were already logged one by one.
                logger.Error("Phone list is empty");
                return false;
            }

            return true;
        }

        // load an xml file; null, logged, when it cannot be loaded, so the caller skips to the next file
        private XDocument loadXml(string fileName)
        {
            try
            {
                // Any load error, such as a missing file or malformed XML, is reduced to null
                // here.
                return XDocument.Load(fileName);
            }
            catch (Exception e)
            {
                logger.Error(e, "Not possible to load xml file, fileName=\"{0}\" - skipping to next file", Path.GetFileName(fileName));
                return null;
            }
        }

        // read a list of xml files 
        private bool readPhones(string[] fileEntries, ref PhoneList phones)
        {
            // Bad files are skipped one by one, but an exception from a later step ends the loop
            // for this folder; phones already added stay in the list.
            try
            {
                foreach (string fileName in fileEntries)
                {
                    // test only, do not use these xml files
                    if (Path.GetFileName(fileName).StartsWith(TEST_XML_PREFIX) || Path.GetFileName(fileName).Equals(EHS_DEFINE_AND_DEFAULT))
                    {
                        continue;
                    }

                    // Test-prefixed files and the default file never get this far.
                    XDocument xDoc = loadXml(fileName);
                    if (xDoc == null)
                    {
                        continue;
                    }

                    // root name must be correct
                    if (!xDoc.Root.Name.LocalName.Equals(ELEMENT_ROOT))
                    {
                        // Only files whose root element is named Phone are treated as phone
                        // definitions.
                        logger.Warn("Incorrect root element name, fileName=\"{0}\" - skipping to next file", Path.GetFileName(fileName));
                        continue;
                    }

                    // check that root attributes exists
                    if (xDoc.Root.Attribute(ATTR_NAME) == null || xDoc.Root.Attribute(ATTR_SLIDER_POSITION) == null)
                    {
                        // name and sliderpos are required on the root; desc is not read here.
                        logger.Warn("Invalid attribute(s) in root element, fileName=\"{0}\" - skipping to next file", Path.GetFileName(fileName));
                        continue;
                    }

                    // get phone model
                    string phoneModel = getPhoneModel(ref xDoc);
                    // An empty model means getPhoneModel failed a size, terminator or hex check
                    // and has logged why.
                    if (phoneModel == string.Empty)
                    {
                        logger.Warn("Required attribute: \"{0}\" not found/invalid, fileName=\"{1}\" - skipping to next file", ATTR_NAME_VALUE_PHONEMODEL, Path.GetFileName(fileName));
                        continue;
                    }

                    // Their lengths and uniqueness are checked by PhoneList.add, not here.
                    string phoneName = xDoc.Root.Attribute(ATTR_NAME).Value;
                    string phoneSliderPosition = xDoc.Root.Attribute(ATTR_SLIDER_POSITION).Value;

                    // add phone with model and name
                    phones.add(phoneModel, phoneName, phoneSliderPosition);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Not possible to generate phone list from xml files");
                return false;
            }

            return true;
        }
        
        // get filename using root element phone name        
        private string getFileName(string phoneName)
        {
            // read phone-specific files first
            try
            {
                // Searches the main folder before Generic, the reverse of getPhones, so a
                // main-folder file with the given name wins here even though getPhones keeps the
                // Generic phone. Unlike readPhones, this search does not exclude the default file
                // or check the root element name.
                string[] fileEntries = Directory.GetFiles(m_ehsSettingDirectory, "*.xml");

                foreach (string fileNamePath in fileEntries)
                {
                    // exclude test files
                    if (Path.GetFileName(fileNamePath).StartsWith(TEST_XML_PREFIX))
                    {
                        continue;
                    }
                    XDocument xDoc = loadXml(fileNamePath);
                    if (xDoc == null)
                    {
                        continue;
                    }
                    
                    // Returns the first file, in directory order, whose root name attribute equals
                    // phoneName exactly.
                    if (xDoc.Root.Attribute(ATTR_NAME) != null &&
                        phoneName == xDoc.Root.Attribute(ATTR_NAME).Value)
                    {
                        return fileNamePath;
                    }
                }

                // read Generic files
                fileEntries = Directory.GetFiles(m_ehsSettingGenericDirectory, "*.xml");

                // Reached only when no main-folder file has that name.
                foreach (string fileNamePath in fileEntries)
                {
                    // exclude test files
                    if (Path.GetFileName(fileNamePath).StartsWith(TEST_XML_PREFIX))
                    {
                        continue;
                    }
                    XDocument xDoc = loadXml(fileNamePath);
                    if (xDoc == null)
                    {
                        continue;
                    }
                    
                    if (xDoc.Root.Attribute(ATTR_NAME) != null &&
                        phoneName == xDoc.Root.Attribute(ATTR_NAME).Value)
                    {
                        return fileNamePath;
                    }
                }

                // file not found
                logger.Error("Not possible to find file, phoneName=\"{0}\"", phoneName);
                // An empty result makes the following XDocument.Load in generatePhoneXml fail,
                // which its catch logs as "is invalid".
                return string.Empty;
            }
            catch (Exception e)
            {
                logger.Error(e, "Not possible to read file using root element, phoneName=\"{0}\"", phoneName);
                return string.Empty;
            }
        }

        // generate a phone xml file from default xml and the phone specific xml
        private XDocument generatePhoneXml(string phoneName)
        {
            // load default xml
            XDocument xDocPhone;
            try
            {
                // The default document is the base of the result; changes are made to this
                // in-memory tree, and the file on disk is not written here.
                xDocPhone = XDocument.Load(m_defaultXmlFileName);
            }
            catch (Exception e)
            {
                logger.Error(e, "Not possible to load phone default XML, fileName=\"{0}\"", m_defaultXmlFileName);
                return null;
            }

            // load phone specific xml
            string phoneXmlFileName = string.Empty;
            XDocument xDocSpecific;
            try
            {
                // Finding the file scans and parses both folders before the chosen file is loaded
                // again.
                phoneXmlFileName = getFileName(phoneName);
                xDocSpecific = XDocument.Load(phoneXmlFileName);
            }
            catch (Exception e)
            {
                string fileName = (phoneXmlFileName == string.Empty) ? ("is invalid") : ("\"" + Path.GetFileName(phoneXmlFileName) + "\"");
                logger.Error(e, "Not possible to load phone specific XML, fileName=\"{0}\"", fileName);
                return null;
            }

            // merge xDocSpecific with xDoc
            try
            {
                // Descendants of the document include the root element itself, in document order,
                // so the root case is handled first.
                foreach (XElement xEleSpecific in xDocSpecific.Descendants())
                {
                    // store name of Element
                    string specificName = xEleSpecific.Name.LocalName;

                    // do not merge root element, but check that attributes are ok
                    if (specificName == xDocSpecific.Root.Name.LocalName)
                    {
                        // The root is accepted only when it is named Phone in both documents and
                        // carries name and sliderpos.
                        if (specificName == ELEMENT_ROOT &&
                            specificName == xDocPhone.Root.Name.LocalName &&
                            xDocSpecific.Root.Attribute(ATTR_NAME) != null && 
                            xDocSpecific.Root.Attribute(ATTR_SLIDER_POSITION) != null)
                        {
                            // The default root must already have name and sliderpos, and desc when
                            // the phone file sets one, because their values are overwritten rather
                            // than added; a missing attribute throws and the catch below returns
                            // null.
                            xDocPhone.Root.Attribute(ATTR_NAME).Value = xDocSpecific.Root.Attribute(ATTR_NAME).Value;
                            xDocPhone.Root.Attribute(ATTR_SLIDER_POSITION).Value = xDocSpecific.Root.Attribute(ATTR_SLIDER_POSITION).Value;
                            if (xDocSpecific.Root.Attribute(ATTR_DESC) != null)
                            {
                                xDocPhone.Root.Attribute(ATTR_DESC).Value = xDocSpecific.Root.Attribute(ATTR_DESC).Value;
                            }
                            continue;
                        }
                        else
                        {
                            // getFileName rescans both folders just to name the file in this
                            // message.
                            logger.Warn("Root element was not merged, fileName=\"{0}\"", Path.GetFileName(getFileName(phoneName)));
                            return null;
                        }
                    }

                    // check that xml element is not a struct since it does not have any attributes
                    if (specificName != ELEMENT_STRUCT)
                    {
                        //  iterate over all the xDocPhone elements and find the one we want to modify based on Element type and name
                        bool founnd = false;
                        // Scans the default document for the Parm that this phone element
                        // overrides; the first match wins.
                        foreach (XElement xEle in xDocPhone.Descendants())
                        {
                            // exclude root and struct names since we know that they do not have any (needed) attributes
                            string name = xEle.Name.LocalName;
                            // StartsWith also skips any element whose name only begins with Phone
                            // or Struct.
                            if (name.StartsWith(ELEMENT_ROOT) || name.StartsWith(ELEMENT_STRUCT))
                            {
                                continue;
                            }

                            //  find parent and element which we want to modify
                            if (name.Equals(ELEMENT_PARM) &&
                                xEleSpecific.Parent.Attribute(ATTR_NAME) != null &&
                                xEleSpecific.Attribute(ATTR_NAME) != null &&
                                xEleSpecific.Attribute(ATTR_HEX_VALUE) != null)
                            {
                                // check if parens are the same and that the element names are the same
                                string parentElementName = xEle.Parent.Attribute(ATTR_NAME).Value;
                                // A match needs both the parent's and the element's name
                                // attributes equal; for a phone Parm "Gain" under a Struct
                                // "Audio", only the default's "Gain" inside "Audio" is
                                // overwritten.
                                string elementName = xEle.Attribute(ATTR_NAME).Value;

                                string parentElementNameSpecific = xEleSpecific.Parent.Attribute(ATTR_NAME).Value;
                                string elementNameSpecific = xEleSpecific.Attribute(ATTR_NAME).Value;

                                if (parentElementName == parentElementNameSpecific &&
                                    elementName == elementNameSpecific)
                                {
                                    // modify byte string in default phone xml
                                    xEle.Attribute(ATTR_HEX_VALUE).Value = xEleSpecific.Attribute(ATTR_HEX_VALUE).Value;

                                    // desc is optional attribute therefore not seen a error
                                    if (xEleSpecific.Attribute(ATTR_DESC) != null)
                                    {
                                        // As with the root, the default Parm must already carry
                                        // desc for the phone's desc to be copied.
                                        xEle.Attribute(ATTR_DESC).Value = xEleSpecific.Attribute(ATTR_DESC).Value;
                                    }

                                    founnd = true;
                                    break;
                                }
                            }
                        }

                        // Any non-Struct element left unmatched aborts the whole merge, including
                        // elements other than Parm, which can never match.
                        if (!founnd)
                        {
                            string attributeNAme = (xEleSpecific.Attribute(ATTR_NAME) == null) ? ("is invalid") : ("\"" + xEleSpecific.Attribute(ATTR_NAME).Value + "\"");
                            logger.Warn("Name attribute={0} was not merged, filename=\"{1}\"", attributeNAme, Path.GetFileName(getFileName(phoneName)));
                            return null;
                        }
                    }
                }

                // Holds every default value, with the phone file's hexvalue and desc in place of
                // those it overrides.
                return xDocPhone;

            }
            catch (Exception e)
            {
                logger.Error(e, "Not possible to merge XML file=\"{0}\"", Path.GetFileName(getFileName(phoneName)));
                return null;
            }
        }

        // add value to list
        private bool addToByteList(ref List<byte> byteList, string value, int bytes, string nameElement)
        {
            try
            {
                // Parses the whole text as a base-16 number; a value that is empty, not hex or
                // over 32 bits throws and ends in the catch below.
                UInt32 hexValue = Convert.ToUInt32(value, 16);

                if (bytes == 1)
                {
                    // "FF" passes, while "100" is rejected, since it needs two bytes.
                    if (hexValue > byte.MaxValue)
                    {
                        logger.Warn("{0}: {1}={2}: Attribute does not fit a byte", nameElement, ATTR_HEX_VALUE, value);
                        return false;
                    }

                    byte oneByte = (byte)hexValue;
                    byteList.Add(oneByte);
                }
                else if (bytes == 2)
                {
                    if (hexValue > UInt16.MaxValue)
                    {
                        logger.Warn("{0}: {1}={2}: Attribute does not fit 2 bytes", nameElement, ATTR_HEX_VALUE, value);
                        return false;
                    }

                    // BitConverter writes in the platform's byte order, so on a little-endian
                    // machine "1234" appends 0x34 then 0x12.
                    byte[] twoBytes = BitConverter.GetBytes((UInt16)hexValue);
                    byteList.AddRange(twoBytes);
                }
                else if (bytes == 4)
                {
                    if (hexValue > UInt32.MaxValue)
                    {
                        logger.Warn("{0}: {1}={2}: Attribute does not fit 4 bytes", nameElement, ATTR_HEX_VALUE, value);
                        return false;
                    }

                    // Same ordering: "01020304" appends 04, 03, 02, 01 on a little-endian machine.
                    byte[] fourBytes = BitConverter.GetBytes(hexValue);
                    byteList.AddRange(fourBytes);
                }
                else
                {
                    // Only 1, 2 and 4 bytes per value are supported; any other bytes attribute
                    // rejects the element.
                    logger.Warn("{0}: {1}={2}: Size not valid", nameElement, ATTR_BYTES, bytes.ToString());
                    return false;
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "{0}: {1}={2}: Attribute cannot be converted", nameElement, ATTR_HEX_VALUE, value);
                return false;
            }

            return true;
        }


        // parse XML and generate a list of byte lists that should be sent to headset
        public bool getEhsSettings(ref List<List<byte>> ehsSettings, string phoneName)
        {
            // merge default and phone specific xml
            XDocument xDocPhone = generatePhoneXml(phoneName);
            // Merge failures have already been logged in detail by generatePhoneXml.
            if (xDocPhone == null)
            {
                logger.Warn("xDocPhone == null");
                return false;
            }

            // parse phone XML
            try
            {
                // Collects the bytes of the current group until its last element is reached.
                List<byte> byteList = new List<byte>();

                foreach (XElement xEle in xDocPhone.Descendants())
                {
                    // exclude root and struct names since we know that they do not have any (needed) attributes
                    string name = xEle.Name.LocalName;
                    if (name.StartsWith(ELEMENT_ROOT) || name.StartsWith(ELEMENT_STRUCT))
                    {
                        continue;
                    }

                    if (name.Equals(ELEMENT_PARM))
                    {
                        // Every Parm must carry hexvalue and a numeric bytes attribute; a missing
                        // or bad one throws, and the catch below returns false.
                        string valueString = xEle.Attribute(ATTR_HEX_VALUE).Value;
                        int bytes = Int32.Parse(xEle.Attribute(ATTR_BYTES).Value);

                        // Without size the hexvalue is one number of the given width, not a comma
                        // list.
                        if (xEle.Attribute(ATTR_SIZE) == null)
                        {
                            // size, not a list
                            if (!addToByteList(ref byteList, valueString, bytes, name))
                            {
                                return false;
                            }
                        }
                        else
                        {
                            // a list that should be split
                            int size = Int32.Parse(xEle.Attribute(ATTR_SIZE).Value);

                            // all bytes should be in a list
                            List<int> valueSize = valueString.Split(SEPERATOR_COMMA_STRING[0]).Select(p => p.Count()).ToList();

                            // compare sizes
                            if (size == valueSize.Count)
                            {
                                // parse list
                                foreach (string hex in valueString.Split(SEPERATOR_COMMA_STRING[0]))
                                {
                                    // With size 3, bytes 1 and hexvalue "0A,0B,00", three bytes
                                    // 0A, 0B, 00 are appended; with bytes 2 each piece takes two
                                    // bytes, so 0A becomes 0A, 00 on a little-endian machine.
                                    if (!addToByteList(ref byteList, hex, bytes, name))
                                    {
                                        return false;
                                    }
                                }
                            }
                            else
                            {
                                // The count of comma-separated values must equal size exactly;
                                // three values with size 4 reject the whole document.
                                logger.Warn("{0}: Number of values and size attribute not the same (size {1} != valueSize.Count {2}", name, size, valueSize.Count);
                                return false;
                            }

                        }
                    }

                    // add byteList to list of byte list if last element in struct
                    if (xEle == xEle.Parent.Descendants().Last())
                    {
                        // A group closes at the last descendant of the element's parent: a Struct
                        // with Parms A (bytes 1, "01") and B (bytes 2, "0203") yields one list 01,
                        // 03, 02 on a little-endian machine. A new list is started so the one just
                        // added is left unchanged.
                        ehsSettings.Add(byteList);
                        byteList = new List<byte>();
                    }
                }
            }
            catch (Exception e)
            {
                // Byte lists added to ehsSettings before the failure are not removed.
                logger.Error(e, "Not possible to generate byte lists");
                return false;
            }

            return true;
        }

        // private variables
        private string m_ehsSettingDirectory;
        /// <summary>
        /// Set once in the constructor; the Generic folder is read first by getPhones and searched
        /// last by getFileName.
        /// </summary>
        private string m_ehsSettingGenericDirectory;
        /// <summary>
        /// Base of every merge in generatePhoneXml; getPhoneModelSizeDefined builds the same path
        /// again for itself.
        /// </summary>
        private string m_defaultXmlFileName;
    }
}
