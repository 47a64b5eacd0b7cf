/*
 * String constants for API fields: mostly snake_case names, plus two dotted keys under
 * pipeline.import.
 */
namespace Port.Strings
{
    public static class Api
    {
        public const string AssetId = "asset_id";
        public const string ContentType = "content_type";
        public const string Convert2MaterialKey = "pipeline.import.convert2mat";
        public const string End ="end";
        public const string ImportImageKey = "pipeline.import.image";
        public const string Key = "key";
        public const string Name = "name";
        public const string ParentId = "parent_id";
        public const string Payload = "payload";
    }
}
