/*
 * Loads the plugin, keeps a static instance and manages a per-user folder holding the wall types
 * JSON and the hatch pattern file. Both files are seeded from embedded defaults when missing.
 * TypesPath reads the stored file path and substitutes the personal file when the setting is
 * blank, which lets commands switch between personal and shared files. LoadLibrary resolves that
 * path, recreates the personal files when the path points at them, and throws
 * WallTypeLoadException when the file does not exist.
 */
using System;
using System.IO;
using System.Reflection;
using Rhino;
using Rhino.PlugIns;
using WallAssembly.Core.Data;
using WallAssembly.Core.Model;

namespace WallAssembly.Plugin
{
    public class WallAssemblyPlugin : PlugIn
    {
        public static WallAssemblyPlugin Instance { get; private set; }

        /// Editable home for the types file and hatch patterns.
        public static string UserFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "WallAssembly");

        public static string PersonalTypesPath => Path.Combine(UserFolder, "wall-types.json");
        public static string PatternFilePath => Path.Combine(UserFolder, "WallAssembly.pat");

        private const string PatternResourceName = "WallAssembly.Plugin.WallAssembly.pat";
        private const string TypesFileSetting = "TypesFile";

        /// Which wall types file is used. Empty means the file in the user folder.
        public string TypesPath
        {
            get
            {
                // A blank or whitespace value resolves to the personal file; the setter stores
                // null as empty, which also resolves there.
                string saved = Settings.GetString(TypesFileSetting, "");
                return string.IsNullOrWhiteSpace(saved) ? PersonalTypesPath : saved;
            }
            set => Settings.SetString(TypesFileSetting, value ?? "");
        }

        public WallAssemblyPlugin()
        {
            Instance = this;
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                // A setup failure is only reported and the plugin still loads; LoadLibrary tries
                // again to create the personal files when they are in use.
                EnsureUserFiles();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("WallAssembly: could not set up " + UserFolder + ": " + ex.Message);
            }

            return LoadReturnCode.Success;
        }

        /// Creates both files from the shipped defaults. Existing ones are never overwritten.
        public static void EnsureUserFiles()
        {
            Directory.CreateDirectory(UserFolder);

            if (!File.Exists(PersonalTypesPath))
            {
                File.WriteAllText(PersonalTypesPath, WallTypeLoader.ReadDefaultJson());
                RhinoApp.WriteLine("WallAssembly: created " + PersonalTypesPath);
            }

            if (!File.Exists(PatternFilePath))
            {
                // GetManifestResourceStream returns null when no embedded resource has this name,
                // and that is turned into an exception here.
                using (Stream source = typeof(WallAssemblyPlugin).Assembly.GetManifestResourceStream(PatternResourceName)
                                       ?? throw new InvalidOperationException("Embedded hatch patterns are missing."))
                using (FileStream destination = File.Create(PatternFilePath))
                {
                    source.CopyTo(destination);
                }
            }
        }

        /// Loads the wall types file in use.
        public WallTypeLibrary LoadLibrary()
        {
            string path = TypesPath;
            // Only the personal file is recreated; a missing shared file falls through to the
            // not-found error below.
            if (path == PersonalTypesPath) EnsureUserFiles();

            if (!File.Exists(path))
                throw new WallTypeLoadException(new[]
                {
                    "Wall types file not found: " + path + " (run WallAssemblyEditTypes to choose another)."
                });

            return WallTypeLoader.LoadFile(path);
        }
    }
}
