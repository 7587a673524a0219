namespace IncludeDotNet
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// A .ini file that is read into and written from memory.
    /// </summary>
    public class IniFile
    {
        #region Private Fields

        /// <summary>
        /// The pattern of characters removed from section and key names.
        /// </summary>
        private Regex keyNameReplacePattern;

        /// <summary>
        /// A regular expression matching values that should be interpreted as a "true" value.
        /// </summary>
        private readonly Regex booleanTrueValuePattern = new Regex(@"^[YyTtJj1]");

        /// <summary>
        /// Where the file is stored on disk.
        /// </summary>
        private string path;

        /// <summary>
        /// Where to store the parameters in memory from the parsed configuration object.
        /// </summary>
        private readonly IDictionary<string, IDictionary<string, object>> rawDataStructure;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the name of the root section used when reading to, or writing from a POCO class.
        /// </summary>
        /// <value>
        /// The name of the root section.
        /// </value>
        public string NameOfRootSection { get; set; }

        /// <summary>
        /// Gets the file path and name for the associated .ini file.
        /// </summary>
        public string IniFilePath
        {
            get
            {
                // A path set once, by the constructor or by an earlier call, is returned as is, so
                // the search below runs at most until a location is found.
                if (!string.IsNullOrEmpty(path))
                {
                    return path;
                }

                // With no entry assembly the name falls back to ".ini" alone, since the null
                // location yields an empty file name, and the application folder to the working
                // folder.
                string nameOfConfigurationFileInAppFolder = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly()?.Location) + ".ini";

                // Order is priority: the application folder first, then roaming, local and shared
                // data folders, and the temp folder last.
                List<string> possibleIniLocations = new List<string>
                {
                    Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location) ?? string.Empty, nameOfConfigurationFileInAppFolder),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), nameOfConfigurationFileInAppFolder),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), nameOfConfigurationFileInAppFolder),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), nameOfConfigurationFileInAppFolder),
                    Path.Combine(Path.GetTempPath(), nameOfConfigurationFileInAppFolder)
                };

                // An existing file anywhere in the list wins over a writable but empty earlier
                // location, so settings saved to a fallback folder are found again.
                foreach (string possibleIniLocation in possibleIniLocations)
                {
                    if (File.Exists(possibleIniLocation))
                    {
                        path = possibleIniLocation;
                        break;
                    }
                }

                if (!string.IsNullOrEmpty(path))
                {
                    return path;
                }

                // Writability is probed by creating and deleting an empty file; the first location
                // where both succeed is kept, and no file is left behind.
                foreach (string possibleIniLocation in possibleIniLocations)
                {
                    try
                    {
                        File.Create(possibleIniLocation).Close();
                        File.Delete(possibleIniLocation);
                        path = possibleIniLocation;
                        break;
                    }
                    catch (Exception)
                    {
                        // Any failure, such as denied access or a missing folder, just moves on to
                        // the next candidate.
                        /*
                         * Not writable permissions for some reason. 
                         * This exception can be disregarded.
                         */
                    }
                }
                // Null when no location exists or is writable; Write turns that into an
                // InvalidOperationException, and Read returns with nothing loaded.
                return path;
            }
        }

        #endregion

        #region Public Constructors and Methods

        /// <summary>
        /// Initializes a new instance of the <see cref="IniFile"/> class.
        /// </summary>
        /// <param name="iniFilenameAndPath">The custom iniFilenameAndPath.</param>
        public IniFile(string iniFilenameAndPath = null)
        {
            if (!string.IsNullOrEmpty(iniFilenameAndPath))
            {
                path = iniFilenameAndPath;
            }

            // Section and key names keep only ASCII letters, digits and underscores, so "My Key!"
            // is stored as "MyKey".
            keyNameReplacePattern = new Regex(@"[^a-zA-Z0-9_]");

            // Section lookups ignore case, so [Main] and [MAIN] merge into one section.
            rawDataStructure = new Dictionary<string, IDictionary<string, object>>(StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Parses a section out of a config stream. A section in a .ini file is
        /// started with square braces, e.g: [SectionName]
        /// </summary>
        /// <param name="requestedSectionName">The requested section.</param>
        /// <returns>
        /// Returns a dictionary of key value pairs for all items in the section requested.
        /// </returns>
        [Obsolete("This method assumes all the values are strings. Please use GetParameter() instead.")]
        public Dictionary<string, string> ParseSection(string requestedSectionName)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

            // Reads straight from disk on every call and ignores what Read put in memory.
            using (StreamReader reader = new StreamReader(IniFilePath))
            {
                string currentSection = string.Empty;
                while (reader.ReadLine() is string line)
                {
                    // Section names here are not passed through the replace pattern, unlike in
                    // Read.
                    line = line.TrimEnd('\r');
                    string[] keyValue = line.Split(new[] { '=' }, 2);
                    string keyName = keyValue[0].Trim();
                    // "[Name]" becomes "Name" by dropping the first and last character, whatever
                    // the last character is.
                    if (!string.IsNullOrEmpty(keyName) && keyName.Substring(0, 1) == "[")
                    {
                        // section
                        currentSection = keyName.Substring(1, keyName.Length - 2);
                    }
                    else if (!string.IsNullOrEmpty(keyName))
                    {
                        if (keyValue.Length > 1)
                        {
                            // Keys with no '=' or an empty value are skipped; a key repeated in
                            // the requested section makes Add throw ArgumentException.
                            if (!string.IsNullOrEmpty(keyValue[1]))
                            {
                                // value
                                if (string.Compare(currentSection, requestedSectionName, StringComparison.InvariantCultureIgnoreCase) == 0)
                                {
                                    values.Add(keyName, keyValue[1].Trim());
                                }
                            }
                        }
                    }
                }
            }

            return values;
        }

        /// <summary>
        /// Sets the key name replace pattern.
        /// </summary>
        /// <param name="regex">The regex.</param>
        public void SetKeyNameReplacePattern(string regex)
        {
            // Affects only names handled after the call; names already stored in memory keep their
            // earlier form.
            keyNameReplacePattern = new Regex(regex);
        }

        /// <summary>
        /// Trys to parse the selected file into memory.
        /// If another state of the .ini has been loaded, the data in memory will be overwritten.
        /// </summary>
        /// <param name="configurationObject">The configuration object, optional.</param>
        /// <param name="keepCustomData">Keep custom data, optional.</param>
        public void Read(object configurationObject = null, bool keepCustomData = false)
        {
            // Purge existing information
            rawDataStructure.Clear();

            // Exit method if it does not exist
            if (!File.Exists(IniFilePath))
            {
                // A missing file leaves memory empty rather than throwing.
                return;
            }

            using (StreamReader reader = new StreamReader(IniFilePath))
            {
                string currentSection = string.Empty;
                while (reader.ReadLine() is string line)
                {
                    line = line.TrimEnd('\r');
                    // Splitting at the first '=' only keeps any later '=' characters inside the
                    // value, so "a = b=c" gives the value "b=c".
                    string[] keyValue = line.Split(new[] { '=' }, 2);
                    string keyName = keyValue[0].Trim();

                    // Lines whose first non-blank character is '#' are comments; lines starting
                    // with ';' are not treated as comments.
                    if (string.IsNullOrEmpty(keyName) == false && keyName.Substring(0, 1) == "#")
                    {
                        // ignore this line
                    }
                    else if (!string.IsNullOrEmpty(keyName) && keyName.Substring(0, 1) == "[")
                    {
                        // section
                        currentSection = keyName.Substring(1, keyName.Length - 2);
                    }
                    else if (!string.IsNullOrEmpty(keyName))
                    {
                        if (keyValue.Length > 1)
                        {
                            // A key with an empty value is not stored, so it reads back as the
                            // default instead of as an empty string.
                            if (!string.IsNullOrEmpty(keyValue[1]))
                            {
                                // value
                                SetParameter(currentSection, keyName, keyValue[1].Trim());
                            }
                        }
                    }
                }
            }

            if (configurationObject != null)
            {
                ParseProperties(configurationObject, NameOfRootSection, true);
                // Without keepCustomData, values are dropped once copied into the object, so a
                // later GetParameter sees no data.
                if (!keepCustomData)
                {
                    rawDataStructure.Clear();
                }
            }
        }

        /// <summary>
        /// Writes the specified configuration object out to a file specified in the IniFilePath into path and filename.
        /// </summary>
        /// <param name="configurationObject">The configuration object.</param>
        /// <param name="keepCustomData">Keep the data in memory that was not parsed into the configuration object.</param>
        /// <exception cref="InvalidOperationException">
        /// No configuration data exists in memory.
        /// </exception>
        public void Write(object configurationObject = null, bool keepCustomData = false)
        {
            if (string.IsNullOrEmpty(IniFilePath))
            {
                throw new InvalidOperationException("Unable to find a location for the .ini file.");
            }

            if (configurationObject != null)
            {
                // Clearing before copying the object replaces everything in memory; with
                // keepCustomData, keys not on the object survive and matching keys are
                // overwritten.
                if (!keepCustomData)
                {
                    rawDataStructure.Clear();
                }

                ParseProperties(configurationObject, NameOfRootSection, isReading: false);
            }

            // An object with no non-null properties leaves memory empty and ends here, before the
            // file is opened, so an existing file is not truncated.
            if (rawDataStructure == null || rawDataStructure.Count == 0)
            {
                throw new InvalidOperationException("No configuration data exists in memory.");
            }

            string sectionSeparator = string.Empty;

            // UTF-8 without a byte order mark and "\n" line endings; append false replaces the
            // whole file.
            using (StreamWriter stream = new StreamWriter(IniFilePath, append: false, new UTF8Encoding(false)) { NewLine = "\n" })
            {
                foreach (KeyValuePair<string, IDictionary<string, object>> rootValue in rawDataStructure)
                {
                    stream.WriteLine(sectionSeparator + "[" + rootValue.Key + "]");
                    // From the second section on, a blank line goes before each header.
                    sectionSeparator = stream.NewLine;

                    foreach (KeyValuePair<string, object> subValue in rawDataStructure[rootValue.Key])
                    {
                        string keyName = keyNameReplacePattern.Replace(subValue.Key, string.Empty);
                        // Booleans are written as "Yes"/"No", which the true pattern reads back as
                        // true and false respectively; other values in the invariant culture that
                        // reading parses.
                        object value = subValue.Value.GetType() == typeof(bool) ? ((bool)subValue.Value ? "Yes" : "No") : subValue.Value;
                        stream.WriteLine(FormattableString.Invariant($"{keyName} = {value}"));
                    }
                }
            }
        }

        /// <summary>
        /// Gets the parameters from the already parsed ini.
        /// </summary>
        /// <typeparam name="T">Convert each value to the type of type parameter.</typeparam>
        /// <param name="sectionName">The desired root section name.</param>
        /// <returns>A parsed dictionary, with converted values.</returns>
        [Obsolete("This method assumes all the values are the same data type. Please use GetParameter() instead.")]
        public IDictionary<string, T> GetParameters<T>(string sectionName)
        {
            Dictionary<string, T> returnvalue = new Dictionary<string, T>();

            if (rawDataStructure.ContainsKey(sectionName))
            {
                foreach (KeyValuePair<string, object> keyValuePair in rawDataStructure[sectionName])
                {
                    // failIfMissing is true here, but the keys come from the section itself, so
                    // the missing checks cannot fire; unconvertible values come back as
                    // default(T).
                    returnvalue.Add(keyValuePair.Key, GetParameter(sectionName, keyValuePair.Key, default(T), true));
                }
            }

            return returnvalue;
        }

        /// <summary>
        /// Gets the parameter.
        /// </summary>
        /// <typeparam name="T">The data type of the value for the given key.</typeparam>
        /// <param name="sectionName">The desired root section name.</param>
        /// <param name="keyName">The desired key within the root section name.</param>
        /// <param name="defaultValue">The default value to use when not found.</param>
        /// <param name="failIfMissing">The fail if missing.</param>
        /// <returns>
        /// Returns the associated value, or the default value.
        /// </returns>
        /// <exception cref="InvalidOperationException">
        /// Configuration file \"" + IniFilePath + "\" is missing or unreadable.
        /// or
        /// Missing section [" + sectionName + "] in configuration file \"" + IniFilePath + "\".
        /// or
        /// Missing value \"" + keyName + "\" in section [" + sectionName + "] of configuration file \"" + IniFilePath + "\".
        /// </exception>
        public T GetParameter<T>(string sectionName, string keyName, T defaultValue, bool failIfMissing)
        {
            if (failIfMissing)
            {
                // An empty store counts as a missing or unreadable file, even if the file exists
                // but holds no values.
                if (rawDataStructure == null || rawDataStructure.Count == 0)
                {
                    throw new InvalidOperationException("Configuration file \"" + IniFilePath + "\" is missing or unreadable.");
                }
            }

            // Names pass through the same pattern used when storing, so "My Key" finds the value
            // stored as "MyKey".
            string replacedSectionName = keyNameReplacePattern.Replace(sectionName, string.Empty);
            string replacedKeyName = keyNameReplacePattern.Replace(keyName, string.Empty);

            if (failIfMissing && !rawDataStructure.ContainsKey(replacedSectionName))
            {
                throw new InvalidOperationException("Missing section [" + replacedSectionName + "] in configuration file \"" + IniFilePath + "\".");
            }

            if (failIfMissing && !rawDataStructure[replacedSectionName].ContainsKey(replacedKeyName))
            {
                throw new InvalidOperationException("Missing " + typeof(T).Name.ToLowerInvariant() + " value \"" + replacedKeyName + "\" in section [" + replacedSectionName + "] of configuration file \"" + IniFilePath + "\".");
            }

            try
            {
                if (rawDataStructure.ContainsKey(replacedSectionName) && rawDataStructure[replacedSectionName].ContainsKey(replacedKeyName))
                {
                    string valueAsString = rawDataStructure[replacedSectionName][replacedKeyName].ToString();
                    // Any value starting with Y, T, J or 1 (either case) is true, and anything
                    // else, even "on", is false.
                    if (typeof(T) == typeof(bool) || typeof(T) == typeof(bool?) || typeof(T).BaseType == typeof(bool))
                    {
                        return (T)(object)booleanTrueValuePattern.IsMatch(valueAsString);
                    }
                    else if (typeof(T) == typeof(Enum) || typeof(T).BaseType == typeof(Enum))
                    {
                        return (T)Enum.Parse(typeof(T), valueAsString, true);
                    }

                    TypeConverter typeConverter = TypeDescriptor.GetConverter(typeof(T));

                    if (typeConverter != null)
                    {
                        // The invariant culture, as for object properties and as Write formats.
                        return (T)typeConverter.ConvertFromInvariantString(valueAsString);
                    }
                }
            }
            catch (InvalidCastException)
            {
                // Only cast and argument errors fall back to the default; a FormatException from
                // the converter, such as "abc" for a date, still reaches the caller.
                return defaultValue;
            }
            catch (ArgumentException)
            {
                return defaultValue;
            }

            return defaultValue;
        }

        /// <summary>
        /// Sets the parameter value to memory.
        /// </summary>
        /// <typeparam name="T">The data type of the value for the given key.</typeparam>
        /// <param name="sectionName">The desired root section name.</param>
        /// <param name="keyName">The desired key within the root section name.</param>
        /// <param name="value">The associated value.</param>
        public void SetParameter<T>(string sectionName, string keyName, T value)
        {
            string actualSectionName = keyNameReplacePattern.Replace(sectionName, string.Empty);
            string actualKeyName = keyNameReplacePattern.Replace(keyName, string.Empty);

            if (!rawDataStructure.ContainsKey(actualSectionName))
            {
                rawDataStructure.Add(actualSectionName, new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase));
            }

            if (!rawDataStructure[actualSectionName].ContainsKey(actualKeyName))
            {
                // The first value keeps its own type, so a bool written later shows as "Yes"/"No".
                rawDataStructure[actualSectionName].Add(actualKeyName, value);
            }
            else
            {
                rawDataStructure[actualSectionName][actualKeyName] = value;
            }
        }

        /// <summary>
        /// Gets the names of each section.
        /// </summary>
        /// <returns>A list of sections from the .ini file stored in memory.</returns>
        public IList<string> GetSections()
        {
            List<string> returnValue = new List<string>();

            foreach (KeyValuePair<string, IDictionary<string, object>> data in rawDataStructure)
            {
                returnValue.Add(data.Key);
            }

            return returnValue;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Reads the properties of the object and reads or writes values from the .ini file.
        /// </summary>
        /// <param name="configurationObject">The configuration object.</param>
        /// <param name="actualSectionName">Actual name of the section.</param>
        /// <param name="isReading"><c>true</c> if reading from the .ini file, otherwise false.</param>
        private void ParseProperties(object configurationObject, string actualSectionName, bool isReading)
        {
            PropertyInfo[] properties = configurationObject.GetType().GetProperties();
            foreach (PropertyInfo propertyInfo in properties)
            {
                // A property whose type has read/write properties of its own becomes a section
                // named after the property; other properties are keys of the root section.
                IEnumerable<PropertyInfo> nestedProperties = propertyInfo.PropertyType.GetProperties().Where(p => p.CanRead && p.CanWrite);

                if (nestedProperties.Any())
                {
                    // iterate through class
                    string className = NameInFile(propertyInfo);

                    foreach (PropertyInfo nestedPropertyInfo in nestedProperties)
                    {
                        string nestedKeyName = NameInFile(nestedPropertyInfo);
                        // A null nested object throws instead of being created, so nested settings
                        // classes have to be initialised when declared.
                        object parentObject = propertyInfo.GetValue(configurationObject, null);
                        if (parentObject == null)
                        {
                            throw new InvalidOperationException("Uninitialized properties cannot be populated with values. Please add \"" + propertyInfo.Name + " { get; set; } = new " + propertyInfo.Name + "();\" to the " + actualSectionName + " configuration class.");
                        }

                        // One level deep only: properties of the nested object are stored as plain
                        // keys, even if they are classes themselves.
                        ParseProperty(parentObject, nestedPropertyInfo, nestedKeyName, className, isReading);
                    }
                }
                else
                {
                    string actualKeyName = NameInFile(propertyInfo);
                    ParseProperty(configurationObject, propertyInfo, actualKeyName, actualSectionName, isReading);
                }
            }
        }

        /// <summary>
        /// Parses the value between the configuration file and memory.
        /// </summary>
        /// <param name="configurationObject">The parent configuration object for the property.</param>
        /// <param name="property">The property information for the involved property.</param>
        /// <param name="actualKeyName">The name of the associated value.</param>
        /// <param name="actualSectionName">The name of the root section that the key name is present.</param>
        /// <param name="isReading">if set to <c>true</c> [is reading].</param>
        private void ParseProperty(object configurationObject, PropertyInfo property, string actualKeyName, string actualSectionName, bool isReading)
        {
            // With no root section name set, the section is the declaring class's name in the file.
            actualSectionName = string.IsNullOrEmpty(actualSectionName) ? NameInFile(property.ReflectedType) : actualSectionName;
            if (isReading)
            {
                TypeConverter converter = TypeDescriptor.GetConverter(property.PropertyType);

                // A property with no setter, such as a computed one, is written but not read back.
                if (converter != null && property.CanWrite)
                {
                    // Keys missing from memory leave the property unchanged, so its declared
                    // initial value remains.
                    if (rawDataStructure.ContainsKey(actualSectionName) && rawDataStructure[actualSectionName].ContainsKey(actualKeyName))
                    {
                        string valueAsString = rawDataStructure[actualSectionName][actualKeyName].ToString();
                        ConvertFromString(property, configurationObject, converter, valueAsString);
                    }
                }
            }
            else
            {
                // Read from the poco and store into the dictionary in memory
                object value = property.GetValue(configurationObject, null);
                // Null properties are not stored, so they are missing from the written file.
                if (value != null)
                {
                    this.SetParameter(actualSectionName, actualKeyName, value);
                }
            }
        }

        /// <summary>
        /// Gets the name of a property or class in the .ini file: the <see cref="NameInIniFile"/> name where it carries one, else its own name.
        /// </summary>
        /// <param name="member">The property or class.</param>
        /// <returns>The name, passed through the key name replace pattern.</returns>
        private string NameInFile(MemberInfo member)
        {
            return keyNameReplacePattern.Replace(member.GetCustomAttribute<NameInIniFile>()?.Name ?? member.Name, string.Empty);
        }

        /// <summary>
        /// Sets the property of the configuration object with a type conversion.
        /// </summary>
        /// <param name="property">The property.</param>
        /// <param name="configurationObject">The configuration object.</param>
        /// <param name="converter">The converter.</param>
        /// <param name="valueAsString">The value as string.</param>
        private void ConvertFromString(PropertyInfo property, object configurationObject, TypeConverter converter, string valueAsString)
        {
            try
            {
                if (property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?))
                {
                    // The same true pattern as GetParameter, so "No" and "0" become false.
                    property.SetValue(configurationObject, booleanTrueValuePattern.IsMatch(valueAsString), null);
                }
                else if (property.PropertyType == typeof(Enum) || property.PropertyType.BaseType == typeof(Enum))
                {
                    property.SetValue(configurationObject, Enum.Parse(property.PropertyType, valueAsString, true), null);
                }
                else
                {
                    // Attempt to cast using the Convert classes
                    property.SetValue(configurationObject, converter.ConvertFromInvariantString(valueAsString), null);
                }
            }
            catch (Exception)
            {
                // Any conversion failure sets the property to null, or a value-type property to its
                // default.
                property.SetValue(configurationObject, null, null);
            }
        }
        #endregion
    }
}
