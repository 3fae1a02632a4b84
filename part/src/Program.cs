/*
 * Starts DD.exe with the given arguments, first copying the newest .NET 9 runtime pieces from the
 * running runtime's install root into a "dotnet" folder beside this executable. Main asks
 * CopyDirectory for three components and requires the same version from each; only then does it
 * point the child at the local copy. Any failure is swallowed, so DD.exe still starts with default
 * runtime lookup.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        var startInfo = new ProcessStartInfo("DD.exe", args);
        startInfo.UseShellExecute = false;
        var ddInstallRoot = Path.Combine(AppContext.BaseDirectory, "dotnet");
        try
        {
            // The runtime directory sits at shared\Microsoft.NETCore.App\<version>\ under the
            // install root, so three ".." steps climb back to that root.
            var dotnetRoot = Path.GetFullPath(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "..", "..", ".."));
            if (dotnetRoot != null && ddInstallRoot != null)
            {
                var ver = CopyDirectory(dotnetRoot, ddInstallRoot, @"shared\Microsoft.NETCore.App");
                // If core reports 9.0.4 but desktop reports 9.0.3, this throws and the catch
                // leaves the environment unchanged.
                if (ver != CopyDirectory(dotnetRoot, ddInstallRoot, @"shared\Microsoft.WindowsDesktop.App"))
                {
                    throw new Exception("No required .net 9 runtime found!");
                }
                if (ver != CopyDirectory(dotnetRoot, ddInstallRoot, @"host\fxr"))
                {
                    throw new Exception("No required .net 9 runtime found!");
                }
                // Set only after all three copies matched.
                startInfo.Environment["DOTNET_ROOT"] = ddInstallRoot;
                startInfo.Environment["DOTNET_MULTILEVEL_LOOKUP"] = "0";
            }
        }
        catch (Exception) { }

        Process.Start(startInfo);
        Environment.Exit(0);
    }

    static string CopyDirectory(string dotnetRoot, string localDotnet, string name)
    {
        var robocopyInfo = new ProcessStartInfo();
        robocopyInfo.FileName = "robocopy";
        robocopyInfo.CreateNoWindow = true;
        robocopyInfo.UseShellExecute = false;
        robocopyInfo.WindowStyle = ProcessWindowStyle.Hidden;

        // Sorting by parsed Version puts 9.0.10 ahead of 9.0.4, unlike string order; unparsable
        // names sort as 0.0.0.
        foreach (var dir in new List<string>(
            from dir in Directory.EnumerateDirectories(Path.Combine(dotnetRoot, name))
            orderby Version.TryParse(Path.GetFileName(dir), out var v) ? v : new Version(0, 0, 0) descending
            select dir))
        {
            var sourceDir = new DirectoryInfo(dir);
            var v = sourceDir.Name;
            if (v.StartsWith("9.") && sourceDir.EnumerateFiles().Count() > 0)
            {
                var targetDir = Path.Combine(localDotnet, name + @"\" + v);
                // A new version wipes the whole component folder so older copies don't pile up;
                // delete errors are ignored.
                if (!Directory.Exists(targetDir))
                {
                    try
                    {
                        Directory.Delete(Path.Combine(localDotnet, name), true);
                    }
                    catch { }
                }

                // Trailing backslashes are trimmed because one before a closing quote would escape
                // it.
                robocopyInfo.Arguments = $"\"{dir.TrimEnd('\\')}\" \"{targetDir.TrimEnd('\\')}\" /MIR /MT:8";

                using var robocopyProc = Process.Start(robocopyInfo)!;
                robocopyProc.WaitForExit();
                var rct = robocopyProc.ExitCode;
                // Robocopy exit codes below 8 report success or partial differences; 8 and higher
                // mean the copy failed.
                if (rct is < 0 or >= 8)
                {
                    throw new Exception("Copy .net failed!");
                }
                // The folder name is the version Main compares.
                return v;
            }
        }

        throw new Exception("No .net 9 runtime found!");
    }
}
