/*
 * Saves and loads a script (the protocol .ppi file) as JSON that names each block's type, so a
 * loaded protocol has the same blocks with the same values.
 */
namespace ScratchNet
{
    using System.IO;
    using System.Reflection;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;

    public static class Serialization
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            Formatting = Formatting.Indented,
            ContractResolver = new SettableOnly(),
        };

        // Only what a block holds is saved; its card (Descriptor) is rebuilt from it.
        private class SettableOnly : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.ShouldSerialize = _ => property.Writable;
                return property;
            }
        }

        public static string GetString(Script script)
        {
            return JsonConvert.SerializeObject(script, Settings);
        }

        public static void Save(Script script, string path)
        {
            File.WriteAllText(path, GetString(script));
        }

        public static object Load(string path)
        {
            return JsonConvert.DeserializeObject<Script>(File.ReadAllText(path), Settings);
        }
    }
}
