/*
 * Offers a menu of actions on the wall types file. Enter or Edit opens the editor dialog. The
 * other options open the JSON file or its folder, switch between the personal file and a chosen
 * shared file, merge shipped default types into the current file, or reset the personal files. The
 * file in use is the plugin's TypesPath setting, so switching only rewrites that setting. Editing
 * and merging first call LoadLibrary, so a missing or invalid file is reported before anything
 * opens. Changes reach the wall command on its next run, because it loads the library each time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using WallAssembly.Core.Data;
using WallAssembly.Core.Model;
using WallAssembly.Plugin.UI;

namespace WallAssembly.Plugin
{
    public class WallAssemblyEditTypesCommand : Rhino.Commands.Command
    {
        public override string EnglishName => "WallAssemblyEditTypes";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            WallAssemblyPlugin plugin = WallAssemblyPlugin.Instance;
            RhinoApp.WriteLine("WallAssembly types file: " + plugin.TypesPath);
            RhinoApp.WriteLine("Hatch patterns file: " + WallAssemblyPlugin.PatternFilePath);

            var get = new GetOption();
            get.SetCommandPrompt("Press Enter to edit wall types");
            get.AcceptNothing(true);
            int editIndex = get.AddOption("Edit");
            int openIndex = get.AddOption("OpenJson");
            int shareIndex = get.AddOption("UseSharedFile");
            int personalIndex = get.AddOption("UsePersonalFile");
            int folderIndex = get.AddOption("ShowFolder");
            int addIndex = get.AddOption("AddNewDefaults");
            int resetIndex = get.AddOption("ResetToDefaults");

            GetResult result = get.Get();
            // Pressing Enter (GetResult.Nothing) does the same as choosing Edit.
            if (result == GetResult.Nothing) return ShowEditor(doc, plugin);
            if (result != GetResult.Option) return Result.Cancel;

            int option = get.Option().Index;
            if (option == editIndex) return ShowEditor(doc, plugin);
            if (option == openIndex) return Open(plugin.TypesPath);
            if (option == folderIndex) return Open(WallAssemblyPlugin.UserFolder);
            if (option == resetIndex) return ResetToDefaults(plugin);
            if (option == addIndex) return AddNewDefaults(plugin);

            if (option == personalIndex)
            {
                // An empty value makes TypesPath resolve to the personal file, and EnsureUserFiles
                // recreates that file if it is missing.
                plugin.TypesPath = "";
                WallAssemblyPlugin.EnsureUserFiles();
                RhinoApp.WriteLine("WallAssembly now uses " + plugin.TypesPath);
                return Result.Success;
            }

            if (option == shareIndex)
            {
                var dialog = new Rhino.UI.OpenFileDialog
                {
                    Filter = "Wall types (*.json)|*.json",
                    Title = "Choose a shared wall types file"
                };

                if (!dialog.ShowOpenDialog()) return Result.Cancel;

                try
                {
                    // The shared file must load without error before it is adopted; when it fails,
                    // TypesPath keeps its previous value.
                    WallTypeLibrary library = WallTypeLoader.LoadFile(dialog.FileName);
                    plugin.TypesPath = dialog.FileName;
                    RhinoApp.WriteLine($"WallAssembly now uses {dialog.FileName} ({library.Types.Count} wall types).");
                    return Result.Success;
                }
                catch (Exception ex) when (ex is WallTypeLoadException || ex is IOException)
                {
                    RhinoApp.WriteLine("WallAssembly: that file was not used. " + ex.Message);
                    return Result.Failure;
                }
            }
            return Result.Cancel;
        }

        private static Result ShowEditor(RhinoDoc doc, WallAssemblyPlugin plugin)
        {
            WallTypeEditor editor;
            try
            {
                // The returned library is discarded; the call checks that the file loads and
                // recreates the personal file if that one is in use and missing.
                plugin.LoadLibrary();
                editor = WallTypeEditor.Open(plugin.TypesPath);
            }
            catch (Exception ex) when (ex is WallTypeLoadException || ex is IOException)
            {
                RhinoApp.WriteLine(ex.Message);
                RhinoApp.WriteLine("WallAssembly: fix the file with WallAssemblyEditTypes → OpenJson, or ResetToDefaults.");
                return Result.Failure;
            }

            // ShowModal returns true only when the dialog saved; the callback lets the dialog open
            // a path through Open.
            bool saved = new WallTypesDialog(editor, HatchPatternNames(doc), path => Open(path))
                .ShowModal(RhinoEtoApp.MainWindow);

            if (saved)
                RhinoApp.WriteLine(
                    $"WallAssembly: saved {editor.Library.Types.Count} wall types to {editor.Path} (previous version kept as .bak).");

            return saved ? Result.Success : Result.Cancel;
        }

        /// Only types you do not already have are added; yours are never replaced.
        private static Result AddNewDefaults(WallAssemblyPlugin plugin)
        {
            try
            {
                plugin.LoadLibrary();
                WallTypeEditor editor = WallTypeEditor.Open(plugin.TypesPath);
                // AddMissingTypes returns the ids it added. When none were added, the file is not
                // saved and the result is Nothing.
                List<string> added = editor.AddMissingTypes(WallTypeLoader.LoadDefaults());

                if (added.Count == 0)
                {
                    RhinoApp.WriteLine("WallAssembly: your wall types file already has every shipped type.");
                    return Result.Nothing;
                }

                editor.Save();
                RhinoApp.WriteLine(
                    $"WallAssembly: added types {string.Join(", ", added)} to {editor.Path} (previous version kept as .bak).");
                return Result.Success;
            }
            catch (Exception ex) when (ex is WallTypeLoadException || ex is IOException || ex is UnauthorizedAccessException)
            {
                RhinoApp.WriteLine("WallAssembly: could not add the new types. " + ex.Message);
                return Result.Failure;
            }
        }

        /// Built-in names, the document's patterns and the patterns in our own file.
        private static IEnumerable<string> HatchPatternNames(RhinoDoc doc)
        {
            // The case-insensitive SortedSet merges names from all three sources without
            // duplicates and returns them alphabetically.
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Solid", "Hatch1", "Hatch2", "Hatch3", "Dash", "Grid", "Grid60", "Plus", "Squares"
            };

            foreach (HatchPattern pattern in doc.HatchPatterns)
                if (!pattern.IsDeleted && !string.IsNullOrWhiteSpace(pattern.Name))
                    names.Add(pattern.Name);

            try
            {
                if (File.Exists(WallAssemblyPlugin.PatternFilePath))
                    foreach (HatchPattern pattern in HatchPattern.ReadFromFile(
                                 WallAssemblyPlugin.PatternFilePath, true) ?? Array.Empty<HatchPattern>())
                        names.Add(pattern.Name);
            }
            catch (Exception)
            {
                // the names collected so far are still offered
            }

            return names;
        }

        private static Result ResetToDefaults(WallAssemblyPlugin plugin)
        {
            // An exact string comparison decides whether the personal file is in use; anything
            // else is treated as a shared file and refused.
            if (plugin.TypesPath != WallAssemblyPlugin.PersonalTypesPath)
            {
                RhinoApp.WriteLine("WallAssembly: you are using a shared file; run UsePersonalFile first. The shared file is never reset.");
                return Result.Nothing;
            }

            // A timestamp down to the second gives each reset its own backup names.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            try
            {
                foreach (string path in new[] { WallAssemblyPlugin.PersonalTypesPath, WallAssemblyPlugin.PatternFilePath })
                {
                    if (!File.Exists(path)) continue;
                    string backup = path + "." + stamp + ".bak";
                    // The files are moved rather than copied, so EnsureUserFiles finds them
                    // missing and writes fresh defaults.
                    File.Move(path, backup);
                    RhinoApp.WriteLine("WallAssembly: saved your old file as " + backup);
                }

                WallAssemblyPlugin.EnsureUserFiles();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                RhinoApp.WriteLine("WallAssembly: could not reset: " + ex.Message);
                return Result.Failure;
            }

            RhinoApp.WriteLine("WallAssembly: wall types and hatch patterns reset to the shipped defaults.");
            return Result.Success;
        }

        private static Result Open(string path)
        {
            try
            {
                // This opens the path with its associated application. If that throws, the path is
                // opened in Notepad, quoted; only when both attempts fail is an error reported.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception)
            {
                try
                {
                    Process.Start("notepad.exe", "\"" + path + "\"");
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("WallAssembly: could not open " + path + ": " + ex.Message);
                    return Result.Failure;
                }
            }

            RhinoApp.WriteLine("Edits apply the next time you run WallAssembly.");
            return Result.Success;
        }
    }
}
