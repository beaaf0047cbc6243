/*
 * Constant plugin identity strings, passed to BepInPlugin; the GUID also names the Harmony
 * instance.
 */
namespace MonsterSounds
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "MonsterSounds";
        public const string PLUGIN_NAME = "MonsterSounds";
        public const string PLUGIN_VERSION = "1.2.1";
    }
}
