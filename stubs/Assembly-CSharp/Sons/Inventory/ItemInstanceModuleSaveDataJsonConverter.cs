// Stand-in for Assembly-CSharp (Sons.Inventory.ItemInstanceModuleSaveDataJsonConverter): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class ItemInstanceModuleSaveDataJsonConverter : global::Newtonsoft.Json.JsonConverter
    {
        public ItemInstanceModuleSaveDataJsonConverter(nint pointer) { }
        public ItemInstanceModuleSaveDataJsonConverter() {  }
        public override bool CanConvert(global::System.Type objectType) => false;
        public override object ReadJson(global::Newtonsoft.Json.JsonReader reader, global::System.Type objectType, object existingValue, global::Newtonsoft.Json.JsonSerializer serializer) => throw new global::System.NotSupportedException();
        public override void WriteJson(global::Newtonsoft.Json.JsonWriter writer, object value, global::Newtonsoft.Json.JsonSerializer serializer) => throw new global::System.NotSupportedException();
    }
}
