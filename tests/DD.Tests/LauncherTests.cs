using System.Reflection;
using Xunit;

public class LauncherTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));

    public LauncherTests()
    {
        // The launcher starts "robocopy" by name: the stand-in comes first on the path.
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "robocopy"))) dir = Path.GetDirectoryName(dir)!;
        var path = Environment.GetEnvironmentVariable("PATH");
        if (!path!.StartsWith(Path.Combine(dir, "stubs", "robocopy")))
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs", "robocopy") + Path.PathSeparator + path);
    }

    public void Dispose() => Directory.Delete(root, true);

    static string CopyDirectory(string dotnetRoot, string local, string name)
    {
        var m = Assembly.Load("part").GetType("Program")!.GetMethod("CopyDirectory", BindingFlags.NonPublic | BindingFlags.Static)!;
        try { return (string)m.Invoke(null, new object[] { dotnetRoot, local, name })!; }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }

    string MakeVersion(string part, string version, bool withFiles)
    {
        // Program.cs joins "shared\Microsoft.NETCore.App" with a backslash: one folder name here.
        var dir = Path.Combine(root, "dotnet", part, version);
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        if (withFiles)
        {
            File.WriteAllText(Path.Combine(dir, "System.Runtime.dll"), "runtime " + version);
            File.WriteAllText(Path.Combine(dir, "sub", "x.txt"), version);
        }
        return dir;
    }

    [Fact]
    public void CopiesNewestNet9WithFilesAndReplacesOlderCopy()
    {
        const string part = @"shared\Microsoft.NETCore.App";
        MakeVersion(part, "8.0.11", true);
        MakeVersion(part, "9.0.1", true);
        MakeVersion(part, "9.0.10", true);
        MakeVersion(part, "9.0.12", false);
        var local = Path.Combine(root, "local");
        var older = Path.Combine(local, part);
        Directory.CreateDirectory(older);
        File.WriteAllText(Path.Combine(older, "old.dll"), "old");

        Assert.Equal("9.0.10", CopyDirectory(Path.Combine(root, "dotnet"), local, part));

        var target = Path.Combine(local, part + @"\9.0.10");
        Assert.Equal("runtime 9.0.10", File.ReadAllText(Path.Combine(target, "System.Runtime.dll")));
        Assert.Equal("9.0.10", File.ReadAllText(Path.Combine(target, "sub", "x.txt")));
        Assert.False(Directory.Exists(older));
    }

    [Fact]
    public void ThrowsWithoutNet9()
    {
        const string part = @"host\fxr";
        MakeVersion(part, "8.0.11", true);
        MakeVersion(part, "10.0.1", true);
        Assert.Throws<Exception>(() => CopyDirectory(Path.Combine(root, "dotnet"), Path.Combine(root, "local"), part));
    }

    [Fact]
    public void ThrowsWhenSomeFilesCouldNotBeCopied()
    {
        // Robocopy exits with 8 when some files could not be copied.
        const string part = @"host\fxr";
        MakeVersion(part, "9.0.1", true);
        var bin = Path.Combine(root, "bin");
        Directory.CreateDirectory(bin);
        File.WriteAllText(Path.Combine(bin, "robocopy"), "#!/bin/sh\nexit 8\n");
        File.SetUnixFileMode(Path.Combine(bin, "robocopy"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            Assert.Throws<Exception>(() => CopyDirectory(Path.Combine(root, "dotnet"), Path.Combine(root, "local"), part));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
