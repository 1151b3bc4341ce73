using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Launcher.Configuration {
    /// <summary>
    /// Minimal INI reader and writer. Sections and keys live in dictionaries keyed by trimmed,
    /// case-sensitive names. A repeated section or key merges into the existing entry instead of
    /// creating a second one.
    /// </summary>
    public class INIConfigurationLoader {

        /// <summary>
        /// One named section. Enumerating it yields KeyValuePair&lt;string, MbIniKey&gt; entries,
        /// which getSectionValues relies on.
        /// </summary>
        public class MbIniSection : IEnumerable {

            //
            // Section name.
            //

            private string mName;

            public string getName() {

                return mName;
            }

            //
            // Key map that is stored in the current section.
            //

            private Dictionary<string, MbIniKey> mKeys;

            //
            // Initializes the underlying data.
            //

            protected internal MbIniSection(string pSectionName) {

                mName = pSectionName;
                mKeys = new Dictionary<string, MbIniKey>();
            }

            public IEnumerator GetEnumerator() {

                return mKeys.GetEnumerator();
            }

            //
            // Returns true if the key exists within current section.
            //

            public bool containsKey(string pKey) {

                return mKeys.ContainsKey(pKey);
            }

            //
            // Returns all keys from current section.
            //

            public ICollection getKeys() {

                // A live view of the dictionary values. save writes keys in this enumeration
                // order.
                return mKeys.Values;
            }

            //
            // Add a key with an empty value.
            //

            public MbIniKey addKey(string pKey) {

                // Make sure that we stripe any unnecessary characters from the given key.

                pKey = pKey.Trim();

                // Ignores empty key names.

                MbIniKey vKey = null;

                // A whitespace-only name trims to empty and returns null, so callers must handle a
                // null key, as the loader does with ?.
                if (pKey.Length != 0) {

                    // A repeated key returns the existing object, so a later line in the file
                    // overwrites the earlier value.
                    if (mKeys.ContainsKey(pKey)) {

                        vKey = mKeys[pKey];
                    }
                    else {

                        vKey = new MbIniKey(pKey);
                        mKeys[pKey] = vKey;
                    }
                }

                return vKey;
            }

            // Delete a key by name.

            public bool removeKey(string pKey) {

                // The name is trimmed in getKey. An unknown name gives null, so the result is
                // false.
                return removeKey(getKey(pKey));
            }

            // Delete a key object.

            public bool removeKey(MbIniKey pKey) {

                bool vRes = false;

                if (pKey != null) {

                    try {

                        // Dictionary.Remove does not throw for an absent name, so any non-null key
                        // object gives true.
                        mKeys.Remove(pKey.getName());

                        vRes = true;
                    }
                    catch (Exception vException) {

                        Utils.LogError("IniSection: Error in INI Section : " + vException.Message);
                    }
                }

                return vRes;
            }

            // Clear all keys from the current section.

            public void removeAllKeys() {

                mKeys.Clear();
            }

            // Utility method to return a key based on a key name.

            public MbIniKey getKey(string pKey) {

                // Trimmed like addKey, so " a " and "a" find the same entry. A null name throws
                // here.
                pKey = pKey.Trim();

                if (mKeys.ContainsKey(pKey)) {

                    return mKeys[pKey];
                }

                return null;
            }

            //
            // Simple class for holding a value into a key.
            //

            public class MbIniKey {

                //
                // Element name.
                //

                private string mName;

                public string getName() {

                    return mName;
                }

                //
                // Element value.
                //

                private string mValue = string.Empty;

                /// <summary>
                /// New keys start as an empty string, not null.
                /// </summary>
                public string getValue() {

                    return mValue;
                }

                //
                // Set a value to a specific key.
                //

                public void setValue(string pValue) {

                    mValue = pValue;
                }

                //
                // Constructor.
                //

                protected internal MbIniKey(string pName) {

                    mName = pName;
                }
            }
        }

        //
        // States if the config file was not found or not
        //

        public bool NotFound { get; set; }

        //
        // Section map.
        //

        protected Dictionary<string, MbIniSection> mSections;

        //
        // Loaded file name
        //  

        protected string mFileName;

        /// <summary>
        /// No file is read, so mFileName stays empty and save refuses to write.
        /// </summary>
        public INIConfigurationLoader () {

            //
            // Initialize data.
            //

            mSections = new Dictionary<string, MbIniSection>();
        }

        public INIConfigurationLoader(string pFileName) : this() {

            //
            // Loads file.
            //

            load(pFileName);
        }

        /// <summary>
        /// Parses only once per instance. If a file was already loaded or the path does not exist,
        /// nothing is read and NotFound is set. Each line is tried in order as comment, section,
        /// key=value, then bare key. A non-comment line before any section header is logged and
        /// dropped.
        /// </summary>
        protected void load(string pFileName) {

            if (System.IO.File.Exists(pFileName) == true && string.IsNullOrEmpty(mFileName) == true) {

                MbIniSection vSection = null;

                // Open a text reader.

                StreamReader vStreamReader = new StreamReader(pFileName);

                // Prepare the regular expressions.

                Regex vCommentExpression = new Regex("^([\\s]*#.*)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // Captures the name without brackets or surrounding spaces, and the name needs at
                // least two characters. "[ UI ]" gives "UI", but "[A]" does not match and falls
                // through to the later rules.
                Regex vSectionExpression = new Regex("^[\\s]*\\[[\\s]*([^\\[\\s].*[^\\s\\]])[\\s]*\\][\\s]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // Group 1 is the text up to the first whitespace or '=', and group 2 is everything
                // after the first '='. "noPopup = 1" gives key "noPopup" and value " 1". The value
                // is not trimmed, so that flag does not equal "1".
                Regex vKeyValueExpression = new Regex("^\\s*([^=\\s]*)[^=]*=(.*)", RegexOptions.IgnoreCase | RegexOptions.Singleline);

                // While we have data to read...

                while (vStreamReader.EndOfStream == false) {

                    // Read the current line.

                    string vLine = vStreamReader.ReadLine();

                    // Ignore empty lines.

                    if (vLine != string.Empty) {

                        // This will hold the match category.

                        Match vCurrentMatch = null;

                        //
                        // Skip commented lines.
                        // 

                        if (vCommentExpression.Match(vLine).Success == true) {

                            // Matched only so that the later branches are skipped. Nothing is
                            // stored, so save drops comments.
                            vCurrentMatch = vCommentExpression.Match(vLine);
                        }

                        //
                        // Catch a new section.
                        //

                        else if (vSectionExpression.Match(vLine).Success == true) {

                            vCurrentMatch = vSectionExpression.Match(vLine);

                            // A duplicate header returns the existing section, so keys from both
                            // blocks merge.
                            vSection = addSection(vCurrentMatch.Groups[1].Value);
                        }

                        //
                        // If pair (key+value)...
                        //

                        else if (vKeyValueExpression.Match(vLine).Success == true && vSection != null) {

                            vCurrentMatch = vKeyValueExpression.Match(vLine);

                            // An empty key name, as in "=value", makes addKey return null, so the
                            // line is dropped via ?.
                            vSection.addKey(vCurrentMatch.Groups[1].Value)?.setValue(vCurrentMatch.Groups[2].Value);
                        }

                        //
                        // key without value...
                        //

                        else if (vSection != null) {

                            // A bare line becomes a key with an empty value, and save writes it
                            // back as "name=".
                            vSection.addKey(vLine);
                        }
                        else {

                            Utils.LogError(string.Format("INIConfiguration: Skipping unknown type of data: {0}", vLine));
                        }
                    }
                }

                // Close the file.

                vStreamReader.Close();

                // Set only after the whole file is read. It marks the instance as loaded and is
                // the path save writes to.
                mFileName = pFileName;
            }
            else {

                Utils.LogError("INIConfiguration: Cannot load config file " + pFileName + '.');
                NotFound = true;
            }
        }

        /// <summary>
        /// Rewrites the whole file from memory: comments and original formatting are lost, and a
        /// blank line follows each section. If nothing was loaded, it only logs.
        /// </summary>
        public void save() {

            if (string.IsNullOrEmpty(mFileName) == false) {

                Utils.LogInfo("INIConfiguration: Saving configuration file " + mFileName);

                StreamWriter vStreamWriter = new StreamWriter(mFileName, false);

                // Loop through the available sections.

                foreach (MbIniSection vSection in getSections()) {

                    // Save the section name in the current file.

                    vStreamWriter.WriteLine(string.Format("[{0}]", vSection.getName()));

                    // Loop through the keys in the current section.

                    foreach (MbIniSection.MbIniKey vKey in vSection.getKeys()) {

                        // Write the key name and value.

                        if (vKey.getValue() != string.Empty) {
                            vStreamWriter.WriteLine(string.Format("{0}={1}", vKey.getName(), vKey.getValue()));
                        }
                        else {
                            vStreamWriter.WriteLine(string.Format("{0}=", vKey.getName()));
                        }
                    }

                    // Jump a line.

                    vStreamWriter.WriteLine();
                }

                // Close the stream writer.

                vStreamWriter.Close();
            }
            else {

                Utils.LogError("INIConfiguration: Can't save a configuration that is not loaded first");
            }
        }

        //
        // Returns true if the specified section contains the specified key.
        //

        public bool containsSectionKey(string pSection, string pKey) {

            MbIniSection vSection = getSection(pSection);

            if (vSection != null) {
                return vSection.containsKey(pKey);
            }

            return false;
        }

        // Returns all sections.
       
        protected ICollection getSections() {

            return mSections.Values;
        }

        // Add a new section.

        public MbIniSection addSection(string pSection) {

            MbIniSection vSection = null;

            // Make sure that we stripe any unnecessary characters from the given section string.

            pSection = pSection.Trim();

            // Check if that section is already present.

            if (mSections.ContainsKey(pSection)) {

                // A blank name trims to "" and is still stored as a section; only keys reject
                // empty names.
                vSection = mSections[pSection];
            }
            else {

                vSection = new MbIniSection(pSection);

                mSections[pSection] = vSection;
            }

            return vSection;
        }

        // Delete a section by name.

        public bool removeSection(string pSection) {

            // Make sure that we stripe any unnecessary characters from the given section string.

            pSection = pSection.Trim();

            return removeSection(getSection(pSection));
        }

        // Delete a section object.

        public bool removeSection(MbIniSection pSection) {

            bool vRes = false;

            if (pSection != null) {

                try {

                    // As with keys, Remove does not throw for an absent name, so any non-null
                    // section gives true.
                    mSections.Remove(pSection.getName());

                    vRes = true;
                }
                catch (Exception vException) {

                    Utils.LogError("INIConfiguration: Remove section failed : " + vException.Message);
                }
            }

            return vRes;
        }

        // Clear all sections from the current file.

        public void removeAllSections() {

            mSections.Clear();
        }

        //
        // Returns all section values as a Dictionary
        //

        public Dictionary<string, string> getSectionValues(string pSection) {

            MbIniSection vSection = getSection(pSection);

            if (vSection != null) {

                Dictionary<string, string> vValues = new Dictionary<string, string>();

                // Relies on MbIniSection enumerating its dictionary's KeyValuePair entries.
                foreach (KeyValuePair<string, MbIniSection.MbIniKey> vPair in vSection) {

                    vValues[vPair.Key] = vPair.Value.getValue();
                }

                return vValues;
            }

            // A missing section gives an empty dictionary, never null.
            return new Dictionary<string, string>();
        }


        // Utility method to return a section based on a section name.

        public MbIniSection getSection(string pSection) {

            // A null name throws here.
            pSection = pSection.Trim();

            if (mSections.ContainsKey(pSection)) {

                return mSections[pSection];
            }

            return null;
        }

        //
        // Retrieves a value from a key found in a specified section.
        //

        public string getKeyValue(string pSection, string pKey) {

            MbIniSection vSection = getSection(pSection);

            if (vSection != null) {

                MbIniSection.MbIniKey vKey = vSection.getKey(pKey);

                if (vKey != null) {

                    return vKey.getValue();
                }
            }

            // A missing section and a missing key both give an empty string, so callers cannot
            // tell them apart from an empty value.
            return string.Empty;
        }

        //
        // Sets a key to a specified value under a section.
        //

        public bool setKeyValue(string pSection, string pKey, string pValue) {

            // Only exact empty strings are rejected; in that case nothing changes and the result
            // is false.
            if (pSection != string.Empty && pKey != string.Empty) {

                MbIniSection vSection = getSection(pSection);

                if (vSection != null) {

                    MbIniSection.MbIniKey vKey = vSection.getKey(pKey);

                    if (vKey == null) {
                        vKey = vSection.addKey(pKey);
                    }

                    vKey.setValue(pValue);
                }
                else {
                    // Creates the section and repeats the call once. The second pass finds the
                    // section, so the recursion is one level deep.
                    addSection(pSection);
                    setKeyValue(pSection, pKey, pValue);
                }

                // Changes memory only; callers must call save to write the file.
                return true;
            }

            return false;
        }
    }
}
