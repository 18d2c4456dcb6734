/*
 * Stand-in for the game's IL2CPP proxy of Newtonsoft.Json: DeserializeObject takes an IL2CPP type
 * and returns an IL2CPP object. The parsing is System.Text.Json's; the object is filled by
 * reflection, each JSON property going to the public field of that name (case ignored) or to the
 * compiler's backing field of the property of that name, lists item by item through their Add.
 */
using System;
using System.Reflection;
using System.Text.Json;

namespace Newtonsoft.Json
{
    public class JsonSerializerSettings { }

    public static class JsonConvert
    {
        public static Il2CppSystem.Object DeserializeObject(string value, Il2CppSystem.Type type, JsonSerializerSettings settings)
        {
            using var doc = JsonDocument.Parse(value);
            return (Il2CppSystem.Object)Read(doc.RootElement, type.Managed);
        }

        static object Read(JsonElement e, Type t)
        {
            if (e.ValueKind == JsonValueKind.Null) return null;
            if (t == typeof(string)) return e.GetString();
            if (t.IsEnum) return e.ValueKind == JsonValueKind.String ? Enum.Parse(t, e.GetString(), true) : Enum.ToObject(t, e.GetInt64());
            if (t == typeof(bool)) return e.GetBoolean();
            if (t.IsPrimitive) return Convert.ChangeType(e.GetDouble(), t);
            var o = Activator.CreateInstance(t);
            if (e.ValueKind == JsonValueKind.Array)
            {
                var add = t.GetMethod("Add");
                var item = t.GetGenericArguments()[0];
                foreach (var x in e.EnumerateArray()) add.Invoke(o, new[] { Read(x, item) });
                return o;
            }
            const BindingFlags F = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            foreach (var p in e.EnumerateObject())
            {
                var f = t.GetField(p.Name, F) ?? t.GetField("_" + p.Name + "_k__BackingField", F);
                if (f != null) f.SetValue(o, Read(p.Value, f.FieldType));
            }
            return o;
        }
    }
}
