// Stand-in for Unity's AssetBundle (UnityEngine). A stand-in bundle is plain text, one object a line:
// "path x y z" for an object at that local position, with "r g b" after it for a renderer's emissive colour.
// Lines starting with # are comments. The objects stay under an inactive holder, so none of them is live.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, GameObject> _roots = new();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            var holder = new GameObject("AssetBundle");
            holder.SetActive(false);
            var byPath = new Dictionary<string, GameObject>();
            foreach (var raw in new StreamReader(stream).ReadToEnd().Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var f = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
                float[] n = f.Skip(1).Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                int cut = f[0].LastIndexOf('/');
                var go = new GameObject(f[0].Substring(cut + 1));
                go.transform.SetParent(cut < 0 ? holder.transform : byPath[f[0].Substring(0, cut)].transform, false);
                go.transform.localPosition = new Vector3(n[0], n[1], n[2]);
                if (n.Length >= 6)
                {
                    var material = new Material { name = go.name };
                    material.SetColor("_EmissiveColor", new Color(n[3], n[4], n[5]));
                    go.AddComponent<MeshRenderer>().sharedMaterial = material;
                }
                byPath[f[0]] = go;
                if (cut < 0) bundle._roots[go.name] = go;
            }
            return bundle._roots.Count > 0 ? bundle : null;
        }

        public T LoadAsset<T>(string name) where T : Object =>
            _roots.TryGetValue(name, out var go) ? go as T : null;
    }
}
