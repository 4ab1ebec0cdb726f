/*
 * Runs the built delolder.exe under mono as a child process in a fresh temporary folder of files
 * with chosen sizes and ages, then checks its exit code, its printed output and which files are
 * left. Each test gets its own instance and so its own folder: the folder is made when the field
 * is initialised and removed recursively in Dispose. MakeFiles lays out the files, Run starts the
 * program in that folder, and Left lists the survivors for comparison.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Starts the built delolder.exe with mono, as the README does, in a fresh folder of files.
public class DelOlderTests : IDisposable
{
    /// <summary>
    /// Goes four folders up from the test output folder to src/bin, then takes the name of that
    /// output folder's parent and appends net48/delolder.exe.
    /// </summary>
    private static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48/delolder.exe"));

    private readonly string dir = Directory.CreateTempSubdirectory("delolder").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    // each file: name, size in bytes, age in days; made in the order given
    private void MakeFiles(params (string name, int size, double age)[] files)
    {
        foreach (var (name, size, age) in files)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, new byte[size]);
            // Setting the write time after writing matters, because writing the bytes would
            // otherwise leave every file dated now; ages may be fractional days.
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-age));
        }
    }

    // five files of different sizes; oldest first by date: c, e, a, d, b
    private void MakeFiveFiles() =>
        MakeFiles(("a.bak", 5000, 3), ("b.bak", 10, 1), ("c.bak", 6000, 5), ("d.bak", 7000, 2), ("e.bak", 8000, 4));

    private (int code, string output) Run(params string[] args)
    {
        var start = new ProcessStartInfo("mono") { WorkingDirectory = dir, RedirectStandardOutput = true };
        // This lets mono resolve the backslash-separated path used in one usage case.
        start.Environment["MONO_IOMAP"] = "all";
        start.ArgumentList.Add(Exe);
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // All output is read before WaitForExit so that the child cannot block on a full pipe
        // while the test waits on it.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>
    /// Sorting makes the expected string independent of directory enumeration order, for example
    /// "a.bak b.bak d.bak".
    /// </summary>
    private string Left() => string.Join(" ", Directory.GetFiles(dir).Select(Path.GetFileName).Order());

    /// <summary>
    /// Every case must still leave all five files. Bare usage exits 1, bad option values exit 2,
    /// and a missing folder exits 5.
    /// </summary>
    [Theory]
    [InlineData(1, "Usage:", "*.bak")]
    [InlineData(1, "Unknown Option: /?", "*.bak", "/?")]
    [InlineData(2, "\"abc\" is not valid", "*.bak", "/keep:abc")]
    [InlineData(2, "\"/keep\" is not valid", "*.bak", "/keep")]
    [InlineData(2, "\"/age\" is not valid", "*.bak", "/age")]
    [InlineData(2, "either /size or /percentageOfMax", "*.bak", "/size:1kb", "/percent:50")]
    [InlineData(2, "either /size or /percentageOfMax", "*.bak", "/percent:50", "/size:1kb")]
    [InlineData(5, "does not exist", ".\\nodir\\*.bak", "/keep:1")]
    public void UsageAndBadValuesDeleteNothing(int code, string message, params string[] args)
    {
        MakeFiveFiles();
        var (exit, output) = Run(args);
        Assert.Equal(code, exit);
        Assert.Contains(message, output);
        Assert.Equal("a.bak b.bak c.bak d.bak e.bak", Left());
    }

    [Fact]
    public void KeepDeletesAllButTheNewest()
    {
        MakeFiveFiles();
        // /keep:3 keeps the three newest (b, d and a) and deletes c and e, which total 14000 bytes
        // and are printed as 13.68KiB.
        var (exit, output) = Run("*.bak", "/keep:3");
        Assert.Equal(0, exit);
        Assert.Equal("a.bak b.bak d.bak", Left());
        Assert.Contains("DelOlder kept 3, deleted 2 and failed for 0 out of total 5 files", output);
        Assert.Contains("deleted 13.68KiB", output);
    }

    [Theory]
    [InlineData("a.bak b.bak", "/age:14")]
    [InlineData("a.bak b.bak c.bak", "/age:3w")]
    [InlineData("a.bak b.bak c.bak d.bak", "/age:2M")]
    [InlineData("a.bak b.bak c.bak d.bak", "/age:1y")]
    [InlineData("a.bak b.bak c.bak", "/age:14", "/keep:3")]
    public void AgeKeepsNewerFiles(string left, params string[] options)
    {
        // The ages are 1, 10, 20, 45 and 400 days. So /age:3w (21 days) spares c, while /age:1y
        // deletes only e. When combined with /age:14, /keep:3 still saves c.
        MakeFiles(("a.bak", 100, 1), ("b.bak", 100, 10), ("c.bak", 100, 20), ("d.bak", 100, 45), ("e.bak", 100, 400));
        var (exit, _) = Run(options.Prepend("*.bak").ToArray());
        Assert.Equal(0, exit);
        Assert.Equal(left, Left());
    }

    [Fact]
    public void FreeDiskDeletesOldestUntilEnoughIsFree()
    {
        MakeFiles(("a.bak", 1000000, 4), ("b.bak", 1000000, 3), ("c.bak", 1000000, 2), ("d.bak", 1000000, 1));

        var (exit, output) = Run("*.bak", "/freedisk:1kB");
        Assert.Equal(0, exit);
        Assert.Contains("Enough disk space, no action", output);
        Assert.Equal("a.bak b.bak c.bak d.bak", Left());

        // The target is 1.5 MB above the current free space, so the two oldest 1,000,000-byte
        // files (a and b) must go. /test keeps them on disk.
        long target = new DriveInfo("/").AvailableFreeSpace + 1500000;
        (exit, output) = Run("*.bak", "/freedisk:" + target, "/test");
        Assert.Equal(0, exit);
        Assert.Contains("would have deleted " + Path.Combine(dir, "a.bak"), output);
        Assert.Contains("would have deleted " + Path.Combine(dir, "b.bak"), output);
        Assert.Contains("would delete 2 ", output);
    }

    [Fact]
    public void TestRunReportsAndDeletesNothing()
    {
        MakeFiveFiles();
        var (exit, output) = Run("*.bak", "/keep:2", "/test");
        Assert.Equal(0, exit);
        Assert.Equal("a.bak b.bak c.bak d.bak e.bak", Left());
        Assert.Contains("would have deleted " + Path.Combine(dir, "a.bak"), output);
        Assert.Contains("DelOlder kept 2, would delete 3 and failed for 0 out of total 5 files", output);
        Assert.Contains("would have deleted 18.56KiB", output);
    }

    [Theory]
    [InlineData("/size:2kib", "/size:2.00KiB")]
    [InlineData("/size:1.5GB", "/size:1.40GiB")]
    public void NumbersTakeAndPrintIecSuffixes(string option, string printed)
    {
        // No files are made; only the echoed option is checked. For example, 1.5GB is read as
        // 1,500,000,000 bytes and is printed as 1.40GiB.
        var (exit, output) = Run("*.bak", option);
        Assert.Equal(0, exit);
        Assert.Contains(printed, output);
    }

    [Theory]
    [InlineData("a.bak b.bak d.bak", "kept 2, deleted 2", "deleted 13.68KiB", "/size:1000")]
    [InlineData("a.bak b.bak c.bak d.bak e.bak", "kept 2, would delete 2", "would have deleted 13.68KiB", "/percent:50", "/test")]
    [InlineData("a.bak d.bak", "kept 2, deleted 3", "deleted 13.68KiB", "/size:1000", "/DeleteInv")]
    [InlineData("a.bak b.bak c.bak d.bak e.bak", "kept 2, would delete 3", "would have deleted 13.68KiB", "/percent:50", "/delinv", "/test")]
    public void SmallFilesAmongTheKeptAreInvalid(string left, string counts, string bytes, params string[] options)
    {
        MakeFiveFiles();
        // The two Prepend calls put the arguments in the order "*.bak" then "/keep:2", ahead of
        // the case's options.
        var (exit, output) = Run(options.Prepend("/keep:2").Prepend("*.bak").ToArray());
        Assert.Equal(0, exit);
        Assert.Equal(left, Left());
        Assert.Contains(counts + " and failed for 0 out of total 5 files", output);
        Assert.Contains("1 invalid files", output);
        Assert.Contains(bytes, output);
    }
}
