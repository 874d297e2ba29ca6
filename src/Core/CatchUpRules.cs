namespace MELVINEX.Village.Core
{
    // When the host offline catch up may run. Our world does not start counting until the host has been waiting a
    // while (so the spawn grace has passed and the chunks have streamed in), and then only after something short
    // of a full day, so a normal one hour offline catch up still runs once the world is ready.
    public static class CatchUpRules
    {
        // A new turn is one that ended after our last one. It goes backwards when the host restored a different
        // save, and a small step backwards is how Valheim rewinds when it settles on a newer one at login. Small
        // enough to be safe for an 8 hour absence, big enough not to skip a day when somebody restores a backup.
        // The caller has to remember the last owner time, or this can only ever ask whether the turn is set.
        public static bool NewTurn(bool hadTurn, float lastOwnedFor, float ownedFor)
            => !hadTurn || ownedFor < lastOwnedFor - 1f;

        // The host must have been waiting 20 seconds before we trust that the world is actually up. Past 60 we
        // run it even with nothing loaded, because an 8 hour absence is not a hiccup.
        public static bool Ready(float ownedFor, bool loaded)
            => ownedFor >= 20f && (loaded || ownedFor >= 60f);
    }
}
