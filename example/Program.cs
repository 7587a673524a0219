namespace Example
{
    using System;
    using IncludeDotNet;
    using PriorityWatchDog;

    /// <summary>The settings of the example, saved under [Settings].</summary>
    public class Settings
    {
        /// <summary>Gets or sets the method to sample processes.</summary>
        public UpdateMode Mode { get; set; } = UpdateMode.Auto;

        /// <summary>Gets or sets the sampling interval in seconds.</summary>
        public int Interval { get; set; } = 5;

        /// <summary>Gets or sets a value indicating whether sampling is enabled.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>Gets or sets the log settings, saved under [Log].</summary>
        public LogSettings Log { get; set; } = new LogSettings();
    }

    /// <summary>The nested log settings.</summary>
    public class LogSettings
    {
        /// <summary>Gets or sets the log file name.</summary>
        public string FileName { get; set; } = "watchdog.log";
    }

    /// <summary>Loads the settings from a .ini file, prints them and saves them back.</summary>
    public static class Program
    {
        /// <summary>Runs the example.</summary>
        /// <param name="args">The path of the .ini file, optional.</param>
        public static void Main(string[] args)
        {
            IniFile iniFile = new IniFile(args.Length > 0 ? args[0] : null);
            Settings settings = new Settings();
            iniFile.Read(settings);

            Console.WriteLine("File = " + iniFile.IniFilePath);
            Console.WriteLine("Mode = " + settings.Mode);
            Console.WriteLine("Interval = " + settings.Interval);
            Console.WriteLine("Enabled = " + settings.Enabled);
            Console.WriteLine("Log.FileName = " + settings.Log.FileName);

            iniFile.Write(settings);
        }
    }
}
