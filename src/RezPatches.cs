using System;
using HarmonyLib;

namespace Hearthbound;

// The two things Rez needs off the wire that don't already exist as an event: a tombstone's
// in-use flag going up, and what a chat message said. Both are checked cheaply first so
// anything that isn't one of them costs almost nothing.
internal static partial class Rez
{
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
    private static class Arrived
    {
        private static void Prefix(ZDO __instance, out bool __state)
        {
            // The prefix records whether the tombstone was already in use before the package was
            // applied.
            __state = Rez.tombPrefab != 0 && __instance.GetPrefab() == Rez.tombPrefab && __instance.GetInt(ZDOVars.s_inUse) == 1;
        }

        private static void Postfix(ZDO __instance, bool __state)
        {
            // Not in use before this package arrived and in use after it means someone just opened it.
            if (Rez.tombPrefab != 0 && !__state && __instance.GetPrefab() == Rez.tombPrefab && __instance.GetInt(ZDOVars.s_inUse) == 1) Rez.opened.Add(__instance.m_uid);
        }
    }

    // Payloads: Say = [Int][String name][String id][String text]; ChatMessage = the same led by a Vector3.
    // Only the text is wanted.
    [HarmonyPatch(typeof(ZRoutedRpc.RoutedRPCData), nameof(ZRoutedRpc.RoutedRPCData.Deserialize))]
    private static class Message
    {
        private static void Postfix(ZRoutedRpc.RoutedRPCData __instance)
        {
            int hash = __instance.m_methodHash;
            if (hash != Rez.SayHash && hash != Rez.ShoutHash) return;
            // Chat is parsed only when something could use it: self-recall is enabled, or an ask
            // is pending.
            if (!Plugin.SelfRecall.Value && Rez.asks.Count == 0) return;   // nothing here wants to hear chat

            try {
                // The payload is copied into a new package, so reading it leaves the RPC's own
                // parameters untouched.
                var package = new ZPackage(__instance.m_parameters.GetArray());
                if (hash == Rez.ShoutHash) package.ReadVector3();   // position
                package.ReadInt();
                package.ReadString();                               // name
                package.ReadString();                               // id
                // This runs on the network side, so the text is only queued here. Said handles it
                // in Update.
                Rez.said.Add((__instance.m_senderPeerID, package.ReadString()));
            } catch (Exception) {
                // Not a chat package that this version understands - leave it alone.
            }
        }
    }
}
