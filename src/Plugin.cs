/*
 * Awake builds the configuration, applies every Harmony patch in this assembly and then calls
 * IncomingVoiceCompression.AttachExisting. OnDestroy runs the reverse order, publishing a disabled
 * snapshot first.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace VoiceCompression
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "veltafen.voicecompression";
        public const string Name = "Voice Compression";
        public const string Version = "1.0.2";
        internal static ManualLogSource Log { get; private set; }

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            // The instance is not kept here; it is reachable through
            // CompressorConfiguration.Instance.
            new CompressorConfiguration(Config);
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Audio.IncomingVoiceCompression.AttachExisting();
            Logger.LogInfo($"{Name} {Version} loaded. Incoming voices only; controls are in Settings > Audio.");
        }

        private void OnDestroy()
        {
            CompressorConfiguration.Bypass();
            Audio.IncomingVoiceCompression.RemoveAll();
            _harmony?.UnpatchSelf();
        }
    }
}
