using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ixretix.Workflows.Objects.Graph;
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixretix.Workflows.Objects
{
    /// <summary>
    /// Reads and writes one workflow node with its kind in "$type", so the node comes back as
    /// its own kind whether or not the serializer handles type names. The kind is matched by
    /// class name against the node kinds WorkflowNode lists, so a name written by another build
    /// of the model is read too; an unknown or missing kind gives a plain WorkflowNode.
    /// </summary>
    public class NodeJsonConverter : JsonConverter
    {
        private static readonly Dictionary<string, Type> Kinds = typeof(WorkflowNode).GetCustomAttributes<BsonKnownTypesAttribute>()
            .SelectMany(a => a.KnownTypes).Concat(new[] { typeof(WorkflowNode) }).ToDictionary(t => t.Name);

        /// <summary>
        /// True for WorkflowNode and its kinds.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return typeof(WorkflowNode).IsAssignableFrom(objectType);
        }

        /// <summary>
        /// Writes the node's members after a "$type" naming its kind.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            JObject node = JObject.FromObject(value, serializer);
            node.Remove("$type");
            node.AddFirst(new JProperty("$type", value.GetType().FullName + ", " + value.GetType().Assembly.GetName().Name));
            node.WriteTo(writer);
        }

        /// <summary>
        /// Reads a node as the kind its "$type" names.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            JObject node = JObject.Load(reader);
            string typeName = (string)node["$type"];
            node.Remove("$type");
            string name = typeName?.Split(',')[0].Split('.').Last();
            Type kind = name != null && Kinds.TryGetValue(name, out Type known) ? known : objectType;
            return node.ToObject(kind, serializer);
        }
    }
}
