// Stands in for the Windows Runtime's JSON and XML DOM: hands on to Newtonsoft.Json and System.Xml.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Windows.Data.Json
{
    public class JsonValue
    {
        internal JToken Token;

        public static JsonValue Parse(string input) => new JsonValue { Token = JToken.Parse(input) };
        public static JsonValue CreateStringValue(string input) => new JsonValue { Token = input };
        public JsonObject GetObject() => new JsonObject { Token = (JObject)Token };
        public string Stringify() => Token.ToString(Formatting.None);
    }

    public class JsonArray : JsonValue
    {
        public JsonArray() => Token = new JArray();
        public void Add(JsonValue value) => ((JArray)Token).Add(value.Token);
    }

    public class JsonObject : JsonValue
    {
        public JsonObject() => Token = new JObject();

        /// <summary>
        /// This indexer only has a setter, whereas Windows' JsonObject also lets a member be read
        /// back through it.
        /// </summary>
        public JsonValue this[string name]
        {
            set => Token[name] = value.Token;
        }

        public string GetNamedString(string name) => (string)(Token[name] ?? throw new KeyNotFoundException(name));
        public string GetNamedString(string name, string defaultValue) => (string)Token[name] ?? defaultValue;
        public bool GetNamedBoolean(string name, bool defaultValue) => (bool?)Token[name] ?? defaultValue;
    }
}

namespace Windows.Data.Xml.Dom
{
    public class XmlDocument : System.Xml.XmlDocument
    {
        public override System.Xml.XmlElement CreateElement(string prefix, string localName, string namespaceURI) =>
            new XmlElement(prefix, localName, namespaceURI, this);
    }

    public class XmlElement : System.Xml.XmlElement
    {
        internal XmlElement(string prefix, string localName, string namespaceURI, XmlDocument doc)
            : base(prefix, localName, namespaceURI, doc) { }
    }
}
