// Does Rhino's part for the plug-in: loads it, then runs its commands and the stand-in's own
// (Polyline, Arc, Circle, Join, Units, List, Exit) on the lines typed on standard input.
using Rhino;
using WallAssembly.Plugin;

new WallAssemblyPlugin().Load();
RhinoApp.Start(RhinoDoc.CreateHeadless(null), new WallAssemblyCommand(), new WallAssemblyEditTypesCommand());
RhinoApp.RunCommandLine(Console.In);
