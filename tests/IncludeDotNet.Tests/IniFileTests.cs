/*
 * Tests IniFile by writing and reading settings objects and single values against files in a
 * temporary folder, checking the exact text written. xUnit creates a new IniFileTests for each
 * test, so each test gets its own empty folder, which Dispose removes. The settings classes here
 * show the mapping: property values become keys, class-typed properties become sections of their
 * own, and NameInIniFile renames sections and keys. Some tests switch to a comma-decimal culture
 * to check that numbers are written and read the same way regardless of culture.
 */
namespace IncludeDotNet.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using PriorityWatchDog;
    using Xunit;

    /// <summary>A settings class as a caller writes one.</summary>
    public class WatchSettings
    {
        public int Count { get; set; } = 3;

        public bool Enabled { get; set; } = true;

        public UpdateMode Mode { get; set; } = UpdateMode.FixedValue;

        public double Rate { get; set; } = 1.5;

        /// <summary>
        /// Null by default, and SavesASettingsObject expects no Paused key, so a null value is left
        /// out of the written file.
        /// </summary>
        public bool? Paused { get; set; }

        /// <summary>
        /// Has no setter, so reading cannot change it, yet it is still written: with the default
        /// Count of 3 the file gets "Twice = 6".
        /// </summary>
        public int Twice => Count * 2;

        /// <summary>
        /// Must hold an instance: writing with Log set to null throws an InvalidOperationException.
        /// </summary>
        public LogSettings Log { get; set; } = new LogSettings();
    }

    /// <summary>A nested settings class, saved as its own section.</summary>
    public class LogSettings
    {
        public string Name { get; set; } = "a.log";
    }

    /// <summary>A settings class that names its sections and keys.</summary>
    [NameInIniFile("Watch Dog")]
    public class NamedSettings
    {
        /// <summary>
        /// The default key pattern strips the space, so this is written as "SampleMode".
        /// </summary>
        [NameInIniFile("Sample Mode")]
        public UpdateMode Mode { get; set; } = UpdateMode.None;

        [NameInIniFile("Logging")]
        public LogSettings Log { get; set; } = new LogSettings();
    }

    /// <summary>Tests of the jobs of <see cref="IniFile"/>, each on files in a temporary folder.</summary>
    public class IniFileTests : IDisposable
    {
        /// <summary>
        /// The field initializer runs for every test instance, and the random name keeps one test's
        /// files away from another's.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose() => Directory.Delete(folder, true);

        private string FilePath => Path.Combine(folder, "settings.ini");

        /// <summary>Sets a current culture that writes decimals with a comma, as many systems do.</summary>
        private static void UseDecimalComma()
        {
            // The invariant culture is read-only, so the clone is needed before its separators can
            // change; with this culture, 1.5 formatted by the current culture would read "1,5".
            CultureInfo culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            culture.NumberFormat.NumberDecimalSeparator = ",";
            culture.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo.CurrentCulture = culture;
        }

        [Fact]
        public void FindsTheIniFile()
        {
            Assert.Equal(FilePath, new IniFile(FilePath).IniFilePath);

            // Without a path, the file sits beside the entry assembly with its name and an .ini
            // extension, and constructing the IniFile does not create it.
            string entry = Assembly.GetEntryAssembly().Location;
            string expected = Path.Combine(Path.GetDirectoryName(entry), Path.GetFileNameWithoutExtension(entry) + ".ini");
            Assert.Equal(expected, new IniFile().IniFilePath);
            Assert.False(File.Exists(expected));
        }

        [Fact]
        public void SavesASettingsObject()
        {
            UseDecimalComma();
            new IniFile(FilePath).Write(new WatchSettings());
            // Booleans are written as Yes, lines end with \n, and a blank line comes before the
            // nested [Log] section.
            Assert.Equal("[WatchSettings]\nCount = 3\nEnabled = Yes\nMode = FixedValue\nRate = 1.5\nTwice = 6\n\n[Log]\nName = a.log\n", File.ReadAllText(FilePath));

            InvalidOperationException nullNested = Assert.Throws<InvalidOperationException>(() => new IniFile(FilePath).Write(new WatchSettings { Log = null }));
            Assert.StartsWith("Uninitialized properties cannot be populated with values. Please add \"Log { get; set; } = new Log();\"", nullNested.Message);
            // An object with nothing but a null value has no data to write; the following
            // assertion shows the file from the earlier write is left intact.
            InvalidOperationException empty = Assert.Throws<InvalidOperationException>(() => new IniFile(FilePath).Write(new LogSettings { Name = null }));
            Assert.Equal("No configuration data exists in memory.", empty.Message);
            Assert.StartsWith("[WatchSettings]", File.ReadAllText(FilePath));
        }

        [Fact]
        public void LoadsASettingsObject()
        {
            // Mixed \r\n and \n line ends, and the commented Count line is skipped, so Count keeps
            // 7. "no", "yes" and "auto" are matched ignoring case, and only the first "=" splits,
            // so the value trims to "b=c.log".
            File.WriteAllText(FilePath, "[WatchSettings]\r\n# Count = 9\nEnabled = no\nMode = auto\nPaused = yes\nTwice = 9\n\n[Log]\nName =  b=c.log \n");
            WatchSettings settings = new WatchSettings { Count = 7 };
            IniFile iniFile = new IniFile(FilePath);
            iniFile.Read(settings);

            Assert.Equal(7, settings.Count);
            Assert.False(settings.Enabled);
            Assert.Equal(UpdateMode.Auto, settings.Mode);
            Assert.True(settings.Paused);
            Assert.Equal("b=c.log", settings.Log.Name);
            // Read(settings) keeps no sections in memory; Read(settings, true) does, and "J" is
            // taken as true.
            Assert.Empty(iniFile.GetSections());

            File.WriteAllText(FilePath, "[WatchSettings]\nEnabled = J\n");
            iniFile.Read(settings, true);
            Assert.True(settings.Enabled);
            Assert.Equal(new[] { "WatchSettings" }, iniFile.GetSections());

            WatchSettings untouched = new WatchSettings();
            // A missing file leaves the object unchanged rather than throwing.
            new IniFile(Path.Combine(folder, "missing.ini")).Read(untouched);
            Assert.Equal(UpdateMode.FixedValue, untouched.Mode);
        }

        [Fact]
        public void ReadsAndChangesSingleValues()
        {
            UseDecimalComma();
            IniFile iniFile = new IniFile(FilePath);
            Assert.Contains("is missing or unreadable", Assert.Throws<InvalidOperationException>(() => iniFile.GetParameter("Main", "Count", 0, true)).Message);

            iniFile.SetParameter("Main", "Count", 4);
            // "My Flag!" is stored as "MyFlag", and the second call overwrites the first.
            iniFile.SetParameter("Main", "My Flag!", false);
            iniFile.SetParameter("Main", "My Flag!", true);
            iniFile.SetParameter("Main", "Mode", UpdateMode.None);
            iniFile.SetParameter("Main", "Rate", 1.5);
            // Write() with no argument saves the values set above; Read() then reloads them from
            // the file.
            iniFile.Write();
            Assert.Contains("MyFlag = Yes\n", File.ReadAllText(FilePath));
            iniFile.Read();

            Assert.Equal(new[] { "Main" }, iniFile.GetSections());
            Assert.Equal(4, iniFile.GetParameter("Main", "Count", 0, true));
            // Section names match ignoring case. With the last argument false, a missing section
            // or key yields the default; with true it throws.
            Assert.True(iniFile.GetParameter("main", "MyFlag", false, false));
            Assert.True(iniFile.GetParameter<bool?>("Main", "MyFlag", null, true));
            Assert.Equal(1.5, iniFile.GetParameter("Main", "Rate", 0.0, true));
            Assert.Equal(UpdateMode.None, iniFile.GetParameter("Main", "Mode", UpdateMode.Auto, true));
            Assert.Equal(8, iniFile.GetParameter("Main", "Other", 8, false));
            Assert.Equal(8, iniFile.GetParameter("Other", "Count", 8, false));
#pragma warning disable CS0618
            // Obsolete API, hence the suppressed CS0618 warning; it returns raw strings.
            Assert.Equal("4", iniFile.GetParameters<string>("Main")["Count"]);
#pragma warning restore CS0618

            Assert.StartsWith("Missing section [Other]", Assert.Throws<InvalidOperationException>(() => iniFile.GetParameter("Other", "Count", 0, true)).Message);
            Assert.StartsWith("Missing int32 value \"Other\" in section [Main]", Assert.Throws<InvalidOperationException>(() => iniFile.GetParameter("Main", "Other", 0, true)).Message);
        }

        [Fact]
        public void ReadsOneSectionAsStrings()
        {
            // Picks [Main] ignoring case, trims indentation and spaces around values, and leaves
            // out the empty value.
            File.WriteAllText(FilePath, "[Other]\nKey = x\n[Main]\n  Key =  value one \nEmpty =\n");
#pragma warning disable CS0618
            Dictionary<string, string> section = new IniFile(FilePath).ParseSection("main");
#pragma warning restore CS0618
            Assert.Equal(new Dictionary<string, string> { ["Key"] = "value one" }, section);
        }

        [Fact]
        public void NamesKeysAndSections()
        {
            new IniFile(FilePath).Write(new NamedSettings { Mode = UpdateMode.Auto, Log = { Name = "b.log" } });
            Assert.Equal("[WatchDog]\nSampleMode = Auto\n\n[Logging]\nName = b.log\n", File.ReadAllText(FilePath));
            NamedSettings settings = new NamedSettings();
            new IniFile(FilePath).Read(settings);
            Assert.Equal(UpdateMode.Auto, settings.Mode);
            Assert.Equal("b.log", settings.Log.Name);

            IniFile spaced = new IniFile(FilePath);
            // Allowing spaces keeps "Watch Dog" and "Sample Mode" in the file, and reading with
            // the same instance finds them with the same pattern.
            spaced.SetKeyNameReplacePattern("[^a-zA-Z ]");
            spaced.Write(new NamedSettings { Mode = UpdateMode.FixedValue });
            Assert.StartsWith("[Watch Dog]\nSample Mode = FixedValue\n", File.ReadAllText(FilePath));
            spaced.Read(settings);
            Assert.Equal(UpdateMode.FixedValue, settings.Mode);
        }
    }
}
