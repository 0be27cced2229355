namespace MineRex.Player
{
    /// <summary>
    /// The multiplayer decision for an impact sound, kept apart so it can be tested without MonoBehaviours or RPCs.
    /// </summary>
    public static class ImpactRouting
    {
        /// <param name="networked">The object has been spawned on the network.</param>
        /// <param name="isServer">This process is the server.</param>
        /// <param name="isOwner">The local connection owns the object.</param>
        /// <param name="hasOwner">Some connection owns the object; when none does, the impact is ignored.</param>
        public static ImpactRoute Decide(bool networked, bool isServer, bool isOwner, bool hasOwner)
        {
            // Unspawned objects play locally. Clients ignore the impact, and the server plays it
            // if it owns the object. Otherwise the server forwards it to the owner, or drops it
            // when there is none.
            if (!networked) { return ImpactRoute.Local; }
            if (!isServer) { return ImpactRoute.Ignore; }
            if (isOwner) { return ImpactRoute.Local; }
            return hasOwner ? ImpactRoute.SendToOwner : ImpactRoute.Ignore;
        }
    }
}
