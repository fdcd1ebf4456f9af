/*
 * A Harmony postfix on PlayerVoiceChat.Start attaches the incoming-voice filter to each newly
 * started voice.
 */
using HarmonyLib;

namespace VoiceCompression.Audio;

[HarmonyPatch(typeof(PlayerVoiceChat), "Start")]
internal static class IncomingVoiceStartPatch
{
    [HarmonyPostfix]
    private static void Postfix(PlayerVoiceChat __instance)
    {
        IncomingVoiceCompression.Attach(__instance);
    }
}
