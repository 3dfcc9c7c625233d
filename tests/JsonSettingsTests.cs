/*
 * Tests for LocalJsonSettingsStorage that write JSON into a temporary directory, build a storage
 * over that file, then check Data, ReadSuccess, ReadFileVersion, ErrorMessage and what Write
 * leaves on disk. The last test runs the Example program twice as a child process to show that
 * settings are saved when the process exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using SYVANEX.JsonSettings;
using Xunit;

public class Named
{
    public string Name { get; set; } = "default";
}

public class JsonSettingsTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own temporary
    /// directory.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;

    private LocalJsonSettingsStorage<Named> Storage(string json)
    {
        string path = Path.Combine(dir, "s.json");
        File.WriteAllText(path, json);
        return new LocalJsonSettingsStorage<Named>(path);
    }

    [Fact]
    public void LoadReadsValuesAndVersionOnce()
    {
        var storage = Storage("""{"Version": 3, "Name": "a"}""");
        Assert.Equal("a", storage.Data.Name);
        Assert.True(storage.ReadSuccess);
        Assert.Equal(3, storage.ReadFileVersion);
        // The same instance on each access shows that Data is loaded once and then kept.
        Assert.Same(storage.Data, storage.Data);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("not json")]
    [InlineData("null")]
    public void MissingOrBadFileGivesDefaults(string? json)
    {
        // A null case writes no file at all, so the storage reads a path that does not exist.
        var storage = json == null ? new LocalJsonSettingsStorage<Named>(Path.Combine(dir, "none.json")) : Storage(json);
        Assert.Equal("default", storage.Data.Name);
        Assert.False(storage.ReadSuccess);
        Assert.NotEmpty(storage.ErrorMessage);
    }

    [Fact]
    public void NonIntegerVersionKeepsLastVersionAndReadsTheRest()
    {
        var storage = Storage("""{"Version": 4, "Name": "a"}""");
        Assert.Equal("a", storage.Data.Name);
        // Neither 1.5 nor "2" is a JSON integer, so ReadFileVersion keeps the 4 from the first
        // load while Name is still read and ReadSuccess stays true.
        foreach ((string json, string name) in new[] { ("""{"Version": 1.5, "Name": "b"}""", "b"), ("""{"Version": "2", "Name": "c"}""", "c") }) {
            File.WriteAllText(storage.Path, json);
            Named read = storage.Read<Named>();
            Assert.True(storage.ReadSuccess, storage.ErrorMessage);
            Assert.Equal(name, read.Name);
            Assert.Equal(4, storage.ReadFileVersion);
        }
    }

    [Fact]
    public void ReadAsOtherTypeLeavesData()
    {
        var storage = Storage("""{"Version": 2, "Name": "a", "Runs": 7}""");
        Named data = storage.Data;
        ExampleSettings other = storage.Read<ExampleSettings>();
        Assert.Equal(7, other.Runs);
        Assert.Same(data, storage.Data);
    }

    [Fact]
    public void WriteSavesDataOnlyOnceRead()
    {
        var storage = Storage("""{"Name": "a"}""");
        // Data has not been accessed yet, so Write returns false and the file keeps its text.
        Assert.False(storage.Write());
        Assert.Equal("""{"Name": "a"}""", File.ReadAllText(storage.Path));
        storage.Data.Name = "b";
        Assert.True(storage.Write());
        Assert.Equal("b", new LocalJsonSettingsStorage<Named>(storage.Path).Data.Name);
    }

    private string RunExample(string? arg)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Example")) { RedirectStandardOutput = true, WorkingDirectory = dir };
        // The default User file is placed under XDG_CONFIG_HOME, and the working directory
        // resolves a relative path such as s.json, so both end up in the temporary directory.
        start.Environment["XDG_CONFIG_HOME"] = dir;
        if (arg != null) {
            start.ArgumentList.Add(arg);
        }
        using Process process = Process.Start(start)!;
        // All output is read before WaitForExit, so a full pipe cannot block the child process.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Theory]
    [InlineData(null, "Example/config.json")]
    [InlineData("s.json", "s.json")]
    public void ExampleSavesAtExit(string? arg, string file)
    {
        RunExample(arg);
        Assert.True(File.Exists(Path.Combine(dir, file)));
        // The first run saved Runs as 1 at exit, and the second run prints it before incrementing.
        Assert.Contains("Runs: 1", RunExample(arg));
    }
}
