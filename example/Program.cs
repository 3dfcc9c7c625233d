using System;
using SYVANEX.JsonSettings;

// An optional first argument is the settings file's path; without it the shared User file is used.
LocalJsonSettingsStorage<ExampleSettings> storage = args.Length > 0 ? new(args[0]) : LocalJsonSettingsStorage<ExampleSettings>.User;
ExampleSettings settings = storage.Data;
Console.WriteLine($"File: {storage.Path}");
Console.WriteLine(storage.ReadSuccess ? "Read: ok" : $"Read: failed, {storage.ErrorMessage}");
Console.WriteLine($"File version: {storage.ReadFileVersion}");
Console.WriteLine($"Name: {settings.Name}, Volume: {settings.Volume}, Runs: {settings.Runs}");
// No Write() here: the storage saves the new count by itself when the process exits.
settings.Runs++;

public class ExampleSettings
{
    public int    Version { get; set; } = 1;
    public string Name    { get; set; } = "example";
    public double Volume  { get; set; } = 0.5;
    public int    Runs    { get; set; }
}
