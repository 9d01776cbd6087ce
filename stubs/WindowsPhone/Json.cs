// Stand-in for the phone's Windows.Data.Json, over System.Text.Json.
using System.Collections;
using System.Text.Json;

namespace Windows.Data.Json
{
    public enum JsonValueType { Null, Boolean, Number, String, Array, Object }

    /// <summary>
    /// This stub's interface lacks GetBoolean and Stringify, which the phone's IJsonValue has.
    /// </summary>
    public interface IJsonValue
    {
        JsonValueType ValueType { get; }
        string GetString();
        double GetNumber();
        JsonArray GetArray();
        JsonObject GetObject();
    }

    public class JsonValue : IJsonValue
    {
        internal readonly JsonElement Element;

        internal JsonValue(JsonElement element) { Element = element; }

        internal static JsonValue Wrap(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.Object => new JsonObject(e),
            JsonValueKind.Array => new JsonArray(e),
            _ => new JsonValue(e)
        };

        public JsonValueType ValueType => Element.ValueKind switch
        {
            JsonValueKind.True or JsonValueKind.False => JsonValueType.Boolean,
            JsonValueKind.Number => JsonValueType.Number,
            JsonValueKind.String => JsonValueType.String,
            JsonValueKind.Array => JsonValueType.Array,
            JsonValueKind.Object => JsonValueType.Object,
            _ => JsonValueType.Null
        };

        private void Check(JsonValueType type)
        {
            if (ValueType != type) throw new InvalidOperationException("JSON value is " + ValueType + ", not " + type);
        }

        public string GetString() { Check(JsonValueType.String); return Element.GetString(); }
        public double GetNumber() { Check(JsonValueType.Number); return Element.GetDouble(); }
        public JsonArray GetArray() { Check(JsonValueType.Array); return (JsonArray)this; }
        public JsonObject GetObject() { Check(JsonValueType.Object); return (JsonObject)this; }
    }

    public sealed class JsonObject : JsonValue
    {
        internal JsonObject(JsonElement element) : base(element) { }

        public static JsonObject Parse(string input)
        {
            using var doc = JsonDocument.Parse(input);
            return Wrap(doc.RootElement.Clone()).GetObject();
        }

        public bool ContainsKey(string key) => Element.TryGetProperty(key, out _);

        public IJsonValue this[string key] => Element.TryGetProperty(key, out var v) ? Wrap(v) : throw new KeyNotFoundException(key);
    }

    /// <summary>
    /// The phone's JsonArray is a list; this one can only be enumerated, with no count, index or
    /// change.
    /// </summary>
    public sealed class JsonArray : JsonValue, IEnumerable<IJsonValue>
    {
        internal JsonArray(JsonElement element) : base(element) { }

        public IEnumerator<IJsonValue> GetEnumerator() => Element.EnumerateArray().Select(e => (IJsonValue)Wrap(e)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
