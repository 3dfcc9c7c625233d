/*
 * Loads and saves a settings object of type T as JSON through streams that a subclass supplies,
 * and offers a file-backed subclass with shared per-user and all-users instances. Data reads
 * lazily on first access through Read. Read parses the stream, records an integer version field if
 * one is present, and falls back to a new T on any failure. Write serializes the cached object
 * back and also runs at process exit. Failures are not thrown but kept in ErrorMessage, and
 * Modified is cleared by a read or a successful write but never set to true here.
 */
using System;
using System.IO;
using System.Text.Json;


namespace SYVANEX.JsonSettings;

public abstract class JsonSettingsStorage<T>  where T : class, new()
{
    /// <summary>
    /// Filled only through the Data getter, so an instance whose Data was never touched writes no
    /// file at exit.
    /// </summary>
    private T? data;

    public string ErrorMessage { get; protected set; } = string.Empty;

    public string VersionId { get; set; } = "Version";

    /// <summary>
    /// Read never resets this, so a file without a valid version keeps the number from an earlier
    /// read.
    /// </summary>
    protected int readFileVersion;

    protected readonly JsonSerializerOptions serializerOptions;

    public JsonSettingsStorage()
    {
        // Every instance subscribes to process exit and saves then, so each storage object saves
        // its data at exit, until it is replaced as the shared User or AllUsers instance.
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        serializerOptions = CreateJsonSerializerOptions();
    }

    /// <summary>
    /// Called from the base constructor, so an override runs before any derived constructor body
    /// and cannot rely on derived fields.
    /// </summary>
    protected virtual JsonSerializerOptions CreateJsonSerializerOptions()
    {
        return new JsonSerializerOptions()
        {
            IncludeFields           = false,
            IgnoreReadOnlyProperties= true,
            WriteIndented           = true,
        };
    }

    /// <summary>
    /// A null stream makes Read return a new T with ReadSuccess false and an empty ErrorMessage.
    /// </summary>
    protected abstract Stream? CreateInputStream();

    protected abstract Stream? CreateOutputStream();

    public T Data
    {
        get
        {
            if (data == null) {
                // Read always returns an object, so later accesses never read the file again.
                data = Read<T>();
            }
            return data;
        }
    }

    public bool ReadSuccess { get; protected set; }

    public int ReadFileVersion
    {
        get => readFileVersion;
        protected set => readFileVersion = value;
    }

    public bool Modified { get; set; }

    /// <summary>
    /// Deserializes into any class type without touching the cached data field, because the local
    /// variable below hides it.
    /// </summary>
    public MayBeOtherT Read<MayBeOtherT>() where MayBeOtherT : class, new()
    {
        MayBeOtherT? data = null;
        ReadSuccess   = false;
        ErrorMessage  = string.Empty;
        try
        {
            using (Stream? stream = CreateInputStream()) {
                if (stream != null) {
                    using (JsonDocument doc = JsonDocument.Parse(stream)) {
                        if (doc.RootElement.TryGetProperty(VersionId, out JsonElement versionElem)) {
                            // Only an integer number counts: "Version": 3 sets 3, while "3" or 3.5
                            // leaves the previous value.
                            if (versionElem.ValueKind == JsonValueKind.Number && versionElem.TryGetInt32(out int version)) {
                                readFileVersion = version;
                            }
                        }
                        // Works on the already parsed document, so the stream is read once; a JSON
                        // null root gives null and leaves ReadSuccess false.
                        data = JsonSerializer.Deserialize<MayBeOtherT>(doc, serializerOptions);
                        if (data != null) {
                            ReadSuccess = true;
                        }
                    }
                }
            }
        } catch(Exception ex) {
            ErrorMessage = ex.Message;
        }
        if (data == null) {
            data = new();
        }
        // Cleared even when the result is the fallback new object.
        Modified = false;
        return data;
    }

    public bool Write()
    {
        bool result = false;
        if (data != null) {
            ErrorMessage = string.Empty;
            try {
                using (Stream? stream = CreateOutputStream()) {
                    if (stream != null) {
                        JsonSerializer.Serialize(stream, data, serializerOptions);
                        Modified = false;
                        result = true;
                    }
                }
            } catch(Exception ex) {
                ErrorMessage = ex.Message;
            }
        }
        return result;
    }

    protected void OnProcessExit(object? sender, EventArgs e)
    {
        // The result is ignored, so a failed save at exit only shows in ErrorMessage.
        Write();
    }

}


public class LocalJsonSettingsStorage<T> : JsonSettingsStorage<T> where T : class, new()
{
    
    private static         LocalJsonSettingsStorage<T>? instanceUser;
    /// <summary>
    /// Created lazily on first access; assigning replaces the shared instance, and the replaced one
    /// no longer saves at exit.
    /// </summary>
    public  static         LocalJsonSettingsStorage<T>  User { get => instanceUser ??= new (allUsers: false); set => instanceUser = Replace(instanceUser, value); }
    
    private static         LocalJsonSettingsStorage<T>? instanceAllUsers;
    public  static         LocalJsonSettingsStorage<T>  AllUsers { get => instanceAllUsers ??= new (allUsers: true); set => instanceAllUsers = Replace(instanceAllUsers, value); }

    private static LocalJsonSettingsStorage<T> Replace(LocalJsonSettingsStorage<T>? old, LocalJsonSettingsStorage<T> value)
    {
        // The process exit event would keep the replaced instance alive and let it overwrite the
        // same file with its stale data after the new one has saved.
        if (old != null && old != value) {
            AppDomain.CurrentDomain.ProcessExit -= old.OnProcessExit;
        }
        return value;
    }
    
    public LocalJsonSettingsStorage(string path)
    {
        Path = path;
        // Creates the settings folder up front, so writing never fails on a missing directory; a bare
        // file name lies in the current folder.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
    }

    public LocalJsonSettingsStorage(Environment.SpecialFolder specFolder, string? subFolder = null, string filename = "config.json") : this(CreatePath(specFolder, subFolder, filename)) { }

    /// <summary>
    /// With allUsers true the file lies under CommonApplicationData, otherwise under
    /// ApplicationData.
    /// </summary>
    public LocalJsonSettingsStorage(bool allUsers = false, string? subFolder = null, string filename = "config.json") : this(CreatePath(allUsers ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData, subFolder, filename)) { }

    private static string CreatePath(Environment.SpecialFolder specFolder, string? subFolder = null, string filename = "config.json")
    {
        // Defaults to the executable name without its extension, e.g. app.exe gives the subfolder
        // "app".
        subFolder ??= System.IO.Path.GetFileNameWithoutExtension(Environment.ProcessPath)!;
        return System.IO.Path.Combine(Environment.GetFolderPath(specFolder), subFolder, filename);
    }

    public string Path { get; }

    protected override Stream CreateInputStream()
    {
        // FileMode.Open throws if the file is missing; Read catches it, so a first run yields a
        // default T and an ErrorMessage.
        return new FileStream(Path, FileMode.Open, FileAccess.Read);
    }

    protected override Stream CreateOutputStream()
    {
        // FileMode.Create truncates an existing file, so each Write replaces the whole content.
        return new FileStream(Path, FileMode.Create, FileAccess.Write);
    }
}
