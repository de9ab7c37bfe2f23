using System;
using System.Collections;
using System.Collections.Generic;

namespace DriverDownloader
{
    /// <summary>
    /// One JSON value of any kind, read with JsonReader and written with JsonWriter. gType is the
    /// kind: ObjectStart for an object, ArrayStart for an array, otherwise the value's token.
    /// </summary>
    public class JsonObject : IEnumerable<JsonObject>
    {
        private EJsonToken gType;

        private object gValue;

        private List<JsonObject> gElements = new List<JsonObject>();

        /// <summary>
        /// gKeys keeps the order of the members, so ToJson writes them as they were read.
        /// </summary>
        private List<string> gKeys = new List<string>();

        private Dictionary<string, JsonObject> gMembers = new Dictionary<string, JsonObject>();

        private JsonObject(EJsonToken type, object value)
        {
            gType = type;
            gValue = value;
        }

        /// <summary>
        /// Elements of an array or members of an object; 0 for any other value.
        /// </summary>
        public int count
        {
            get => gType == EJsonToken.ArrayStart ? gElements.Count : gKeys.Count;
        }

        public static implicit operator JsonObject(string value)
        {
            return value == null ? new JsonObject(EJsonToken.Null, null) : new JsonObject(EJsonToken.String, value);
        }

        /// <summary>
        /// Null when this is no object or has no such member. Setting adds or replaces a member.
        /// </summary>
        public JsonObject this[string key]
        {
            get => ContainsKey(key) ? gMembers[key] : null;
            set
            {
                if (gType != EJsonToken.ObjectStart)
                {
                    throw new InvalidOperationException("not a json object");
                }
                if (!gMembers.ContainsKey(key))
                {
                    gKeys.Add(key);
                }
                gMembers[key] = value;
            }
        }

        public JsonObject this[int index]
        {
            get => gElements[index];
        }

        public bool ContainsKey(string key)
        {
            return gType == EJsonToken.ObjectStart && key != null && gMembers.ContainsKey(key);
        }

        /// <summary>
        /// False for empty or malformed text, or text holding more than one root value.
        /// </summary>
        public static bool TryParseJson(string json, out JsonObject output)
        {
            output = null;
            if (json.IsNullOrEmptyEx())
            {
                return false;
            }

            try
            {
                JsonReader reader = new JsonReader(json);
                output = Read(reader);
                if (reader.Read())
                {
                    output = null;
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                output = null;
                return false;
            }
        }

        public static bool TryGetString(JsonObject json, string key, out string value)
        {
            value = TryGet(json, key, EJsonToken.String, out JsonObject found) ? (string)found.gValue : null;
            return found != null;
        }

        public static bool TryGetInt(JsonObject json, string key, out int value)
        {
            value = TryGet(json, key, EJsonToken.Int, out JsonObject found) ? (int)found.gValue : 0;
            return found != null;
        }

        public static bool TryGetArray(JsonObject json, string key, out JsonObject value)
        {
            return TryGet(json, key, EJsonToken.ArrayStart, out value);
        }

        /// <summary>
        /// The member key of json, only where it is a value of that kind.
        /// </summary>
        private static bool TryGet(JsonObject json, string key, EJsonToken type, out JsonObject value)
        {
            value = json != null && json.ContainsKey(key) && json[key].gType == type ? json[key] : null;
            return value != null;
        }

        /// <summary>
        /// A string gives its own text, without quotes; any other value gives its JSON.
        /// </summary>
        public override string ToString()
        {
            return gType == EJsonToken.String ? (string)gValue : ToJson();
        }

        public string ToJson()
        {
            JsonWriter writer = new JsonWriter();
            Write(writer);
            return writer.ToString();
        }

        public IEnumerator<JsonObject> GetEnumerator()
        {
            return gElements.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Reads the next value, whose first token is the one the next Read gives.
        /// </summary>
        private static JsonObject Read(JsonReader reader)
        {
            if (!reader.Read())
            {
                throw new ArgumentException("unexpected end of json");
            }

            switch (reader.gToken)
            {
                case EJsonToken.ObjectStart:
                    JsonObject obj = new JsonObject(EJsonToken.ObjectStart, null);
                    while (true)
                    {
                        JsonObject name = Read(reader);
                        if (name == null)
                        {
                            return obj;
                        }
                        obj[(string)name.gValue] = Read(reader);
                    }
                case EJsonToken.ArrayStart:
                    JsonObject array = new JsonObject(EJsonToken.ArrayStart, null);
                    while (true)
                    {
                        JsonObject element = Read(reader);
                        if (element == null)
                        {
                            return array;
                        }
                        array.gElements.Add(element);
                    }
                case EJsonToken.ObjectEnd:
                case EJsonToken.ArrayEnd:
                    // The end of the enclosing object or array.
                    return null;
                default:
                    return new JsonObject(reader.gToken, reader.gData);
            }
        }

        private void Write(JsonWriter writer)
        {
            switch (gType)
            {
                case EJsonToken.ObjectStart:
                    writer.WriteObjectStart();
                    foreach (string key in gKeys)
                    {
                        writer.WritePropertyName(key);
                        gMembers[key].Write(writer);
                    }
                    writer.WriteObjectEnd();
                    break;
                case EJsonToken.ArrayStart:
                    writer.WriteArrayStart();
                    foreach (JsonObject element in gElements)
                    {
                        element.Write(writer);
                    }
                    writer.WriteArrayEnd();
                    break;
                case EJsonToken.Int:
                    writer.Write((int)gValue);
                    break;
                case EJsonToken.Long:
                    writer.Write((long)gValue);
                    break;
                case EJsonToken.Double:
                    writer.Write((double)gValue);
                    break;
                case EJsonToken.Boolean:
                    writer.Write((bool)gValue);
                    break;
                default:
                    writer.Write((string)gValue);
                    break;
            }
        }
    }
}
