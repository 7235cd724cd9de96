// Plain stand-in of the headset maker's SDK parts that src/ calls (the headset can't be had here):
// OVRInput holds the controller state that the host (player/, the tests) sets, and OVRSimpleJSON
// hands its parsing on to Newtonsoft.Json.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static class OVRInput
{
    public enum Button { PrimaryIndexTrigger, SecondaryIndexTrigger }
    public enum Axis1D { PrimaryIndexTrigger, SecondaryIndexTrigger }
    public enum Axis2D { PrimaryThumbstick, SecondaryThumbstick }
    public enum Controller { Active }

    static readonly Dictionary<object, object> state = new Dictionary<object, object>();

    public static void Set(Button button, bool pressed) => state[button] = pressed;
    public static void Set(Axis1D axis, float value) => state[axis] = value;
    public static void Set(Axis2D axis, Vector2 value) => state[axis] = value;
    internal static void Clear() => state.Clear();

    public static bool Get(Button button, Controller controller = Controller.Active) => state.TryGetValue(button, out var v) && (bool)v;
    public static float Get(Axis1D axis, Controller controller = Controller.Active) => state.TryGetValue(axis, out var v) ? (float)v : 0;
    public static Vector2 Get(Axis2D axis, Controller controller = Controller.Active) => state.TryGetValue(axis, out var v) ? (Vector2)v : new Vector2(0, 0);
}

namespace OVRSimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string aJSON) => new JSONNode(JToken.Parse(aJSON));
    }

    /// <summary>A node indexes by number and by name; a missing one counts as false.</summary>
    public class JSONNode
    {
        readonly JToken token;
        internal JSONNode(JToken token) { this.token = token; }

        public JSONNode this[int index] => new JSONNode(token is JArray a && index >= 0 && index < a.Count ? a[index] : null);
        public JSONNode this[string key] => new JSONNode(token is JObject o ? o[key] : null);

        public static implicit operator bool(JSONNode node) => node?.token switch
        {
            null => false,
            JValue v when v.Type == JTokenType.Null => false,
            JValue v when v.Type == JTokenType.Boolean => (bool)v,
            JValue v when v.Type == JTokenType.String => (string)v != "",
            JValue v when v.Type == JTokenType.Integer || v.Type == JTokenType.Float => (double)v != 0,
            _ => true,
        };

        /// <summary>A string keeps its quotes.</summary>
        public override string ToString() => token?.ToString(Formatting.None) ?? "";
    }
}
