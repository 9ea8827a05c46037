// Stand-in for the game's save library (ES3, Easy Save 3): values kept per key and per file, each
// file a JSON dictionary under the stand-in data folder (saves/<file>), so a later run reads them
// back.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

public static class ES3
{
    private static string PathOf(string filePath)
    {
        return Path.Combine(UnityEngine.StandIn.DataRoot, "saves", filePath);
    }

    private static Dictionary<string, string> Read(string filePath)
    {
        string path = PathOf(filePath);
        if (!File.Exists(path))
            return new Dictionary<string, string>();
        return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
    }

    private static void Write(string filePath, Dictionary<string, string> values)
    {
        string path = PathOf(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, JsonSerializer.Serialize(values));
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        Dictionary<string, string> values = Read(filePath);
        values[key] = JsonSerializer.Serialize(value, new JsonSerializerOptions { IncludeFields = true });
        Write(filePath, values);
    }

    public static T Load<T>(string key, string filePath)
    {
        Dictionary<string, string> values = Read(filePath);
        // A missing file reads as empty here, so loading from it throws KeyNotFoundException,
        // whereas Easy Save throws FileNotFoundException when the file itself does not exist.
        if (!values.TryGetValue(key, out string json))
            throw new KeyNotFoundException("Key \"" + key + "\" was not found in file \"" + filePath + "\".");
        return JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
    }

    public static bool KeyExists(string key, string filePath)
    {
        return Read(filePath).ContainsKey(key);
    }

    public static bool FileExists(string filePath)
    {
        return File.Exists(PathOf(filePath));
    }
}
