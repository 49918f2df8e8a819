/*
 * Reads the MCS configuration file and keeps a separate JSON data file of template arrays and
 * string maps under the content root. Read deserializes the configuration and replaces missing
 * collections with empty lists. Each template and map method loads the whole data file as a
 * JsonObject tree, edits it and writes it back through a temp file. Writes are serialized by one
 * static lock, while reads take no lock. Until the data file exists, loads seed it from template
 * arrays in the configuration file, and nothing is written before the first save.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BravoTo.Module.Common.Crypt;
using BravoTo.Module.Common.Helpers;
using Microsoft.Data.SqlClient;
using WebRtcInvitationModule.Models;

namespace WebRtcInvitationModule.Services;

public class McsConfigReader
{
    // System ID of the MCS - used reversed as the password key
    private const string SystemId = "SYSTEM_ID_PLACEHOLDER";
    /// <summary>
    /// Static, so every instance shares it, and one read-modify-write cycle cannot overwrite
    /// another's change.
    /// </summary>
    private static readonly object WriteLock = new();
    private readonly string _configPath;
    private readonly string _dataPath;

    public McsConfigReader(IConfiguration configuration, IWebHostEnvironment environment)
    {
        // A relative config path resolves against the working directory, while the data file is
        // anchored at the content root.
        _configPath = configuration["McsConfigPath"] ?? "config.json";
        _dataPath = Path.Combine(environment.ContentRootPath, "webrtc-invitation-data.json");
    }

    public McsConfig Read()
    {
        var raw = AtomicFile.ReadAllText(_configPath);
        // Property casing may differ from the C# names, and a root without Config gives a default
        // McsConfig.
        var root = JsonSerializer.Deserialize<McsConfigRoot>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        var config = root?.Config ?? new McsConfig();

        // Older config.json files may not have these sections, replace nulls with empty lists.
        NormalizeNullCollections(config);
        return config;
    }

    /// <summary>
    /// Afterwards, callers can iterate these lists down to each studio's caller lines without null
    /// checks. EmailTemplates is normalized only when WebRtc exists.
    /// </summary>
    private static void NormalizeNullCollections(McsConfig config)
    {
        config.HybridDevices ??= new();
        config.HybridDatabaseConnections ??= new();
        config.EmailSenderConfigs ??= new();
        config.HybridZoneConfigurations ??= new();
        foreach (var zone in config.HybridZoneConfigurations)
        {
            zone.Studios ??= new();
            zone.UnassignedCallerLines ??= new();
            foreach (var studio in zone.Studios)
            {
                studio.CallerLines ??= new();
            }
        }

        if (config.WebRtc != null)
        {
            config.WebRtc.EmailTemplates ??= new();
        }
    }

    /// <summary>
    /// Returns an array from a freshly loaded tree, so changes to it are never saved.
    /// </summary>
    public JsonArray GetTemplateArray(string arrayName)
    {
        var root = LoadRootObject();
        var array = GetOrCreateArray(root, arrayName, createIfMissing: false);
        return array ?? new JsonArray();
    }

    /// <summary>
    /// Ids compare ordinally, entries without a string id are skipped, and the first match wins.
    /// </summary>
    public JsonObject? GetTemplateById(string arrayName, string id)
    {
        foreach (var node in GetTemplateArray(arrayName))
        {
            if (node is JsonObject obj && TryGetId(obj, out var objId) && objId == id)
            {
                return obj;
            }
        }
        return null;
    }

    /// <summary>
    /// Works as an upsert. The id argument overwrites any id inside data, every entry with that id
    /// is removed, and data is appended, so a saved template moves to the end of the array.
    /// </summary>
    public JsonObject SaveTemplate(string arrayName, string id, JsonObject data)
    {
        lock (WriteLock)
        {
            var root = LoadRootObject();
            var array = GetOrCreateArray(root, arrayName, createIfMissing: true)!;
            data["id"] = id;
            RemoveById(array, id);
            array.Add(data);
            WriteRootObject(root);
            return data;
        }
    }

    /// <summary>
    /// Returns false and leaves the file untouched when the array or id is absent.
    /// </summary>
    public bool DeleteTemplate(string arrayName, string id)
    {
        lock (WriteLock)
        {
            var root = LoadRootObject();
            var array = GetOrCreateArray(root, arrayName, createIfMissing: false);
            if (array == null || !RemoveById(array, id))
            {
                return false;
            }
            WriteRootObject(root);
            return true;
        }
    }

    /// <summary>
    /// Own data object map: key = id, value = plain string.
    /// </summary>
    public JsonObject GetObjectMap(string propertyName)
    {
        var root = LoadRootObject();
        var target = GetOrCreateObject(root, propertyName, createIfMissing: false);
        return target ?? new JsonObject();
    }

    /// <summary>
    /// An empty value deletes the key instead of storing an empty string. The file is rewritten in
    /// either case.
    /// </summary>
    public void SetObjectMapEntry(string propertyName, string key, string value)
    {
        lock (WriteLock)
        {
            var root = LoadRootObject();
            var target = GetOrCreateObject(root, propertyName, createIfMissing: true)!;
            if (string.IsNullOrEmpty(value))
            {
                target.Remove(key);
            }
            else
            {
                target[key] = value;
            }
            WriteRootObject(root);
        }
    }

    private static JsonObject? GetOrCreateObject(JsonObject root, string propertyName, bool createIfMissing)
    {
        // Names match case-insensitively. A property of that name holding a non-object counts as
        // missing.
        var existing = root.FirstOrDefault(kv => string.Equals(kv.Key, propertyName, StringComparison.OrdinalIgnoreCase)).Value as JsonObject;
        if (existing != null)
        {
            return existing;
        }
        if (!createIfMissing)
        {
            return null;
        }
        var created = new JsonObject();
        root[propertyName] = created;
        return created;
    }

    private JsonObject LoadRootObject()
    {
        // Without a data file, every load migrates again from the config file. A top level that is
        // not an object yields an empty tree.
        if (!File.Exists(_dataPath))
        {
            return MigrateFromConfigJson();
        }
        var raw = File.ReadAllText(_dataPath);
        return JsonNode.Parse(raw) as JsonObject ?? new JsonObject();
    }

    /// <summary>
    /// The temp file is swapped in only after it is fully written. File.Replace needs an existing
    /// target, so the first write uses Move.
    /// </summary>
    private void WriteRootObject(JsonObject root)
    {
        var json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        var tempPath = _dataPath + ".tmp";
        File.WriteAllText(tempPath, json);
        if (File.Exists(_dataPath))
        {
            File.Replace(tempPath, _dataPath, null);
        }
        else
        {
            File.Move(tempPath, _dataPath);
        }
    }

    private JsonObject MigrateFromConfigJson()
    {
        var root = new JsonObject();
        try
        {
            if (File.Exists(_configPath))
            {
                var configRoot = JsonNode.Parse(File.ReadAllText(_configPath)) as JsonObject;
                // Looks for WebRtc under Config, or at the top level when there is no Config.
                // Invalid JSON leaves the tree empty.
                var webRtc = configRoot != null ? FindObject(FindObject(configRoot, "Config") ?? configRoot, "WebRtc") : null;
                if (webRtc != null)
                {
                    foreach (var arrayName in new[] { "InvitationTemplates", "SavedEmailTemplates" })
                    {
                        var existing = webRtc.FirstOrDefault(kv => string.Equals(kv.Key, arrayName, StringComparison.OrdinalIgnoreCase)).Value;
                        if (existing is JsonArray arr)
                        {
                            // The clone is needed because a JsonNode can belong to only one
                            // parent.
                            root[arrayName] = arr.DeepClone();
                        }
                    }
                }
            }
        }
        catch (JsonException)
        {
            // ignore, start with an empty data file
        }
        return root;
    }

    private static JsonArray? GetOrCreateArray(JsonObject root, string arrayName, bool createIfMissing)
    {
        var existing = root.FirstOrDefault(kv => string.Equals(kv.Key, arrayName, StringComparison.OrdinalIgnoreCase)).Value as JsonArray;
        if (existing != null)
        {
            return existing;
        }
        if (!createIfMissing)
        {
            return null;
        }
        var created = new JsonArray();
        root[arrayName] = created;
        return created;
    }

    private static JsonObject? FindObject(JsonObject parent, string propertyName) =>
        parent.FirstOrDefault(kv => string.Equals(kv.Key, propertyName, StringComparison.OrdinalIgnoreCase)).Value as JsonObject;

    /// <summary>
    /// Only a JSON string counts as an id, so entries with numeric or missing ids can never be
    /// found, replaced or deleted.
    /// </summary>
    private static bool TryGetId(JsonObject obj, out string? id)
    {
        if (obj.TryGetPropertyValue("id", out var node) && node is JsonValue val && val.TryGetValue<string>(out var s))
        {
            id = s;
            return true;
        }
        id = null;
        return false;
    }

    /// <summary>
    /// Iterates backwards so RemoveAt does not shift entries that have not been visited yet.
    /// Removes every match.
    /// </summary>
    private static bool RemoveById(JsonArray array, string id)
    {
        var removed = false;
        for (var i = array.Count - 1; i >= 0; i--)
        {
            if (array[i] is JsonObject obj && TryGetId(obj, out var objId) && objId == id)
            {
                array.RemoveAt(i);
                removed = true;
            }
        }
        return removed;
    }

    public static string DecryptPassword(string encrypted)
    {
        // An empty string decrypts to ""
        if (string.IsNullOrEmpty(encrypted))
        {
            return string.Empty;
        }

        var crypto = new AesCryptoBox(Reverse(SystemId));
        return crypto.DecryptString(encrypted);
    }

    public static string BuildSqlConnectionString(CS_HybridDatabaseConnection dbConfig)
    {
        // The three-second connect timeout makes an unreachable server fail quickly.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = dbConfig.SqlServer,
            InitialCatalog = dbConfig.SqlDatabase,
            UserID = dbConfig.SqlUser,
            Password = DecryptPassword(dbConfig.SqlPasswordEnc),
            Encrypt = false,
            ConnectTimeout = 3
        };
        return builder.ConnectionString;
    }

    /// <summary>
    /// Reverses the string char by char, so "abc" becomes "cba".
    /// </summary>
    private static string Reverse(string s)
    {
        var chars = s.ToCharArray();
        Array.Reverse(chars);
        return new string(chars);
    }
}
