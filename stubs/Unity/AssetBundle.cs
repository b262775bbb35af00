// Stand-in for Unity's asset bundles: a text file listing asset paths, each with a type where its extension can't tell.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine;

public class AssetBundle : Object
{
    private readonly Dictionary<string, string> listed = new();
    private readonly Dictionary<string, Object> loaded = new();

    public static AssetBundle LoadFromFile(string path)
    {
        if (!File.Exists(path)) return null;
        var bundle = new AssetBundle { name = Path.GetFileName(path) };
        foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')))
        {
            var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            bundle.listed[parts[0]] = parts.Length > 1 ? parts[1] : null;
        }
        return bundle;
    }

    // The listed type, or the one the extension names.
    private Type KindOf(string path)
    {
        var typeName = listed[path];
        if (typeName != null)
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
        return Path.GetExtension(path) switch
        {
            ".prefab" => typeof(GameObject),
            ".mat" => typeof(Material),
            _ => null,
        };
    }

    // A blank asset of the asked type, named after its file; the same one on every load.
    public T LoadAsset<T>(string name) where T : Object
    {
        if (!listed.ContainsKey(name)) return null;
        if (loaded.TryGetValue(name, out var asset)) return asset as T;
        var kind = KindOf(name) ?? typeof(T);
        if (!typeof(T).IsAssignableFrom(kind)) return null;
        var assetName = Path.GetFileNameWithoutExtension(name);
        asset = kind == typeof(GameObject) ? GameObject.Asset(assetName)
            : kind == typeof(Material) ? new Material(Shader.Find("Standard"))
            : typeof(ScriptableObject).IsAssignableFrom(kind) ? ScriptableObject.CreateInstance(kind)
            : (Object)Activator.CreateInstance(kind, true);
        asset.name = assetName;
        asset.persistent = true;
        loaded[name] = asset;
        return (T)asset;
    }

    public T[] LoadAllAssets<T>() where T : Object =>
        listed.Keys.Where(path => KindOf(path) is { } kind && typeof(T).IsAssignableFrom(kind)).Select(LoadAsset<T>).ToArray();
}
