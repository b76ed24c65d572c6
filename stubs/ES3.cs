// Stand-in for Easy Save 3: a small working file store. Each save file is a JSON object of
// key to value, kept in ES3.Folder; ES3File caches a file in memory until Sync writes it.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static class ES3
{
    public enum Location { File, Cache }
    /// <summary>Where save files are kept; the game keeps them in its data folder.</summary>
    public static string Folder = Path.Combine(Path.GetTempPath(), "es3-saves");
    internal static string PathOf(string file) => Path.Combine(Folder, file);
    internal static Dictionary<string, JToken> Read(string file)
    {
        var path = PathOf(file);
        return File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, JToken>>(File.ReadAllText(path)) : new Dictionary<string, JToken>();
    }
    internal static void Write(string file, Dictionary<string, JToken> data)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(PathOf(file), JsonConvert.SerializeObject(data));
    }
    public static T Load<T>(string key, string file, T defaultValue) => new ES3File(file).Load(key, defaultValue);
    public static void DeleteFile(string file) { if (File.Exists(PathOf(file))) File.Delete(PathOf(file)); }
    public static void Save<T>(string key, T value, string file) { var store = new ES3File(file); store.Save(key, value); store.Sync(null); }
}

public class ES3Settings
{
    public ES3.Location location = ES3.Location.File;
    public string path;
    public ES3Settings(string path) { this.path = path; }
    public ES3Settings(string path, ES3Settings settings) { this.path = path; if (settings != null) location = settings.location; }
}

public class ES3File
{
    /// <summary>Files the game holds open in memory, by file name.</summary>
    public static Dictionary<string, ES3File> cachedFiles = new();
    readonly string file;
    readonly Dictionary<string, JToken> data;
    public ES3File(string file) { this.file = file; data = ES3.Read(file); }
    public T Load<T>(string key, T defaultValue) => data.TryGetValue(key, out var value) ? value.ToObject<T>() : defaultValue;
    public void Save<T>(string key, T value) { data[key] = value is null ? JValue.CreateNull() : JToken.FromObject(value); }
    public void DeleteKey(string key) { data.Remove(key); }
    public void Sync(ES3Settings settings) { ES3.Write(settings?.path ?? file, data); }
}
