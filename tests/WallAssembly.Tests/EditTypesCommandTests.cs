/*
 * Drives the WallAssemblyEditTypes command through a Host. The Host points the user folder at a
 * temporary folder and captures console output, and the tests check both the printed messages and
 * the files on disk. The tests cover switching to a shared types file and back, adding only the
 * missing shipped types, resetting with backups, and opening the file or folder through the shell.
 */
using WallAssembly.Core.Data;
using WallAssembly.Plugin;

namespace WallAssembly.Tests;

public class EditTypesCommandTests
{
    [Fact]
    public void SharedFileIsCheckedUsedAndNeverReset()
    {
        using var host = new Host();
        string shared = Path.Combine(host.Folder, "shared.json");
        // The first shared file has an empty ID and no layers, and both problems must appear in
        // the one refusal message.
        File.WriteAllText(shared, "{ \"types\": [ { \"id\": \"\", \"layers\": [] } ] }");
        string refused = host.Run($"WallAssemblyEditTypes UseSharedFile {shared}");
        Assert.Contains("that file was not used", refused);
        Assert.Contains("has no ID", refused);
        Assert.Contains("has no layers", refused);

        // The second file is valid, but its only layer has no studs, and the StudFace alignment
        // needs studs.
        File.WriteAllText(shared, "{ \"types\": [ { \"id\": \"S\", \"layers\": [ { \"name\": \"Slab\", \"thickness\": 1, \"layer\": \"Slab\", \"color\": \"#000000\" } ] } ] }");
        Assert.Contains("now uses " + shared + " (1 wall types)", host.Run($"WallAssemblyEditTypes UseSharedFile {shared}"));
        string curve = host.Add("Polyline 0,0 50,0 Enter");
        Assert.Contains("Type S has no stud layer, so Alignment=StudFace cannot be used.",
            host.Run($"WallAssembly {curve} Enter Alignment=StudFace 5,5"));
        Assert.Contains("The shared file is never reset", host.Run("WallAssemblyEditTypes ResetToDefaults"));

        Assert.Contains("now uses " + WallAssemblyPlugin.PersonalTypesPath, host.Run("WallAssemblyEditTypes UsePersonalFile"));
    }

    [Fact]
    public void AddNewDefaultsAddsOnlyMissingTypesAndResetMovesTheFilesAside()
    {
        using var host = new Host();
        string personal = WallAssemblyPlugin.PersonalTypesPath;
        Assert.Contains("already has every shipped type", host.Run("WallAssemblyEditTypes AddNewDefaults"));

        var editor = WallTypeEditor.Open(personal);
        // Deleting index 2 removes the third shipped type, and Save backs up the three-type file.
        // AddNewDefaults then has one type to add, and it leaves the two-type file as the new
        // backup.
        editor.DeleteType(2);
        editor.Save();
        Assert.Contains("added types 3 to", host.Run("WallAssemblyEditTypes AddNewDefaults"));
        Assert.Equal(3, WallTypeLoader.LoadFile(personal).Types.Count);
        Assert.Equal(2, WallTypeLoader.LoadFile(personal + ".bak").Types.Count);

        Assert.Contains("reset to the shipped defaults", host.Run("WallAssemblyEditTypes ResetToDefaults"));
        // Reset leaves exactly one named backup for the types file and one for the pattern file.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(personal)!, "wall-types.json.*.bak"));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(personal)!, "WallAssembly.pat.*.bak"));
        Assert.Equal(WallTypeLoader.ReadDefaultJson(), File.ReadAllText(personal));
    }

    [Fact]
    public void OpenJsonAndShowFolderUseTheSystemShellOrSaySo()
    {
        using var host = new Host();
        // Either message passes, because the result depends on whether the system shell can open
        // the path.
        Assert.Matches("could not open|Edits apply", host.Run("WallAssemblyEditTypes OpenJson"));
        Assert.Matches("could not open|Edits apply", host.Run("WallAssemblyEditTypes ShowFolder"));
    }
}
