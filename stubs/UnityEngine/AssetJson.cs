// Stands in for Unity's serialized asset files: ScriptableObjects and prefabs read from JSON (System.Text.Json).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace UnityEngine
{
    /*  JSON asset format.
        ScriptableObject: { "$type": "Namespace.Class" (optional when the requested type is concrete), "<field>": value, ... }
        Prefab (GameObject): { "name": "...", "tag": "...", "layer": 0, "active": true, "rect": true (RectTransform),
            "position": [x,y,z], "rotation": [x,y,z] (euler), "scale": [x,y,z],
            "components": [ { "$type": "Namespace.Class", "enabled": true, "<field>": value, ... } ],
            "children": [ <GameObject>, ... ], "$fill": false (top level: skip filling null references) }
        Field values: numbers, strings, booleans; enums by name ("A, B" for flags) or number; arrays for arrays and List<T>;
            objects (or arrays [x,y,...] for engine structs such as Vector3/Color) for [Serializable] classes and structs;
            for a UnityEngine.Object field: a string is a Resources path loaded as the field's type, and
            { "$ref": "Child/Path" } (prefab only, "" = prefab root) is that object or its component of the field's type.
        A UnityEvent field (e.g. a Button's onClick): persistent calls [ { "target": { "$ref": "Path" }, "type": "Ns.Class", "method": "Name", "arg": value (optional) } ].
        Null references left in a prefab's game components are filled like a scene's (Engine.FillReferences). */
    internal static class AssetJson
    {
        internal static Object Read(string json, Type requested)
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            bool isPrefab = root.TryGetProperty("components", out _) || root.TryGetProperty("children", out _);
            if (isPrefab) return requested == typeof(GameObject) || requested == typeof(Object) ? ReadPrefab(root) : null;
            var type = root.TryGetProperty("$type", out var t) ? Engine.FindType(t.GetString()) : requested;
            if (type == null || type.IsAbstract || !typeof(ScriptableObject).IsAssignableFrom(type) || !requested.IsAssignableFrom(type)) return null;
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Apply(so, root, null);
            Engine.CallScriptable(so, "Awake"); Engine.CallScriptable(so, "OnEnable");
            return so;
        }

        static GameObject ReadPrefab(JsonElement root)
        {
            var pending = new List<(object target, JsonElement json)>();
            Engine.assetMode++;
            GameObject go;
            try { go = Build(root, null, pending); }
            finally { Engine.assetMode--; }
            foreach (var (target, json) in pending) Apply(target, json, go);
            if (!(root.TryGetProperty("$fill", out var f) && f.ValueKind == JsonValueKind.False))
            { Engine.assetMode++; try { Engine.FillReferences(go); } finally { Engine.assetMode--; } }
            return go;
        }
        static GameObject Build(JsonElement e, GameObject parent, List<(object, JsonElement)> pending)
        {
            var go = new GameObject(Str(e, "name") ?? "GameObject");
            if (Str(e, "tag") is string tag) go.tag = tag;
            if (e.TryGetProperty("layer", out var l)) go.layer = l.GetInt32();
            if (e.TryGetProperty("active", out var a)) go.activeSelfFlag = a.GetBoolean();
            if (e.TryGetProperty("rect", out var r) && r.GetBoolean()) go.AddComponent<RectTransform>();
            if (parent != null) go.transform.SetParent(parent.transform, false);
            if (e.TryGetProperty("position", out var p)) go.transform.localPosition = (Vector3)Value(p, typeof(Vector3), null);
            if (e.TryGetProperty("rotation", out var q)) go.transform.localEulerAngles = (Vector3)Value(q, typeof(Vector3), null);
            if (e.TryGetProperty("scale", out var s)) go.transform.localScale = (Vector3)Value(s, typeof(Vector3), null);
            if (e.TryGetProperty("components", out var comps))
                foreach (var c in comps.EnumerateArray())
                {
                    var typeName = Str(c, "$type");
                    var type = typeName == null ? null : Engine.FindType(typeName);
                    if (type == null) { Debug.LogError($"Prefab component type '{typeName}' not found"); continue; }
                    var comp = go.GetComponent(type) is Component existing && (typeof(Transform).IsAssignableFrom(type) || existing.GetType() == type) ? existing : go.AddComponent(type);
                    if (comp == null) continue;
                    if (comp is Behaviour b && c.TryGetProperty("enabled", out var en)) b.enabledFlag = en.GetBoolean();
                    pending.Add((comp, c));
                }
            if (e.TryGetProperty("children", out var kids))
                foreach (var k in kids.EnumerateArray()) Build(k, go, pending);
            return go;
        }
        static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        static FieldInfo Field(Type t, string name)
        {
            var fs = Engine.SerializedFields(t);
            // Unity matches serialized data by exact field name or FormerlySerializedAs; this stub
            // also matches ignoring case and leading underscores, then a name without its m_
            // prefix, so "fontSize" fills m_FontSize and "_speed" fills Speed.
            return fs.FirstOrDefault(f => f.Name == name)
                ?? fs.FirstOrDefault(f => f.GetCustomAttributes<Serialization.FormerlySerializedAsAttribute>().Any(x => x.oldName == name))
                ?? fs.FirstOrDefault(f => string.Equals(f.Name.TrimStart('_'), name.TrimStart('_'), StringComparison.OrdinalIgnoreCase))
                ?? fs.FirstOrDefault(f => f.Name.StartsWith("m_") && string.Equals(f.Name.Substring(2), name, StringComparison.OrdinalIgnoreCase));
        }
        static void Apply(object target, JsonElement json, GameObject prefab)
        {
            foreach (var prop in json.EnumerateObject())
            {
                if (prop.Name.StartsWith("$") || (target is Component && prop.Name == "enabled")) continue;
                var f = Field(target.GetType(), prop.Name);
                // Unity passes over unknown keys in serialized data without a message; this stub
                // logs a warning and goes on.
                if (f == null) { Debug.LogWarning($"{target.GetType().Name} has no serialized field '{prop.Name}'"); continue; }
                f.SetValue(target, Value(prop.Value, f.FieldType, prefab));
            }
            (target as ISerializationCallbackReceiver)?.OnAfterDeserialize();
        }

        static object ArgValue(JsonElement a) => a.ValueKind switch
        {
            JsonValueKind.String => a.GetString(), JsonValueKind.True => true, JsonValueKind.False => false,
            JsonValueKind.Number => a.TryGetInt32(out var i) ? i : (object)a.GetSingle(), _ => null,
        };
        internal static object Value(JsonElement e, Type t, GameObject prefab)
        {
            if (e.ValueKind == JsonValueKind.Null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText();
            if (t == typeof(bool)) return e.ValueKind == JsonValueKind.String ? bool.Parse(e.GetString()) : e.GetBoolean();
            if (t.IsEnum) return e.ValueKind == JsonValueKind.String ? Enum.Parse(t, e.GetString(), true) : Enum.ToObject(t, e.GetInt64());
            if (t.IsPrimitive || t == typeof(decimal))
                return Convert.ChangeType(e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText(), t, CultureInfo.InvariantCulture);
            if (typeof(Events.UnityEventBase).IsAssignableFrom(t) && e.ValueKind == JsonValueKind.Array)
            {
                var ev = (Events.UnityEventBase)Activator.CreateInstance(t, true);
                foreach (var c in e.EnumerateArray())
                {
                    var type = Engine.FindType(Str(c, "type")) ?? typeof(GameObject);
                    var target = c.TryGetProperty("target", out var tg) ? (Object)Value(tg, type, prefab) : null;
                    bool hasArg = c.TryGetProperty("arg", out var arg);
                    ev.persistent.Add(new Events.UnityEventBase.Call { target = target, method = Str(c, "method"), hasArg = hasArg, arg = hasArg ? ArgValue(arg) : null });
                }
                return ev;
            }
            if (typeof(Object).IsAssignableFrom(t))
            {
                if (e.ValueKind == JsonValueKind.String) return Resources.Load(e.GetString(), t);
                if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("$ref", out var rf) && prefab != null)
                {
                    var tr = prefab.transform.Find(rf.GetString() ?? "");
                    if (tr == null) return null;
                    return t == typeof(GameObject) ? tr.gameObject : (object)tr.GetComponent(t);
                }
                return null;
            }
            if (t.IsArray)
            {
                var items = e.EnumerateArray().Select(x => Value(x, t.GetElementType(), prefab)).ToList();
                var arr = Array.CreateInstance(t.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                return arr;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var x in e.EnumerateArray()) list.Add(Value(x, t.GetGenericArguments()[0], prefab));
                return list;
            }
            object obj = t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            if (e.ValueKind == JsonValueKind.Array)
            {
                // Unity stores struct fields by name; an array here fills the public instance
                // fields in the order reflection returns them, dropping extra items and leaving
                // missing ones at their default.
                var fs = t.GetFields(BindingFlags.Instance | BindingFlags.Public);
                int i = 0;
                foreach (var x in e.EnumerateArray()) { if (i >= fs.Length) break; fs[i].SetValue(obj, Value(x, fs[i].FieldType, prefab)); i++; }
            }
            else if (e.ValueKind == JsonValueKind.Object) Apply(obj, e, prefab);
            return obj;
        }
    }
}
