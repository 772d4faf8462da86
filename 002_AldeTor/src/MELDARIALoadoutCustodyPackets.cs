using System.Text.Json;

namespace AldeTor
{
    /// <summary>
    /// A player's captured loadout, sent as JSON with fields included. Bit i of Present and
    /// Returned stands for the i-th custody slot; the strings are each slot's gear JSON.
    /// </summary>
    internal struct MELDARIALoadoutCustodyPacket
    {
        public ulong Player;
        public byte Present;
        public byte Returned;
        public string Standard;
        public string Special;
        public string Class;
        public string Melee;
    }

    /// <summary>
    /// A return (host to client) or its acknowledgement (client to host) for the slots in Returned.
    /// </summary>
    internal struct MELDARIALoadoutReturnPacket
    {
        public ulong Player;
        public byte Returned;
    }

    /// <summary>
    /// Resolves a definition's MainLevelLayout value to a layout ID, naming how it was resolved.
    /// </summary>
    internal delegate bool MELDARIALoadoutLayoutResolver(JsonElement element, out uint layoutId, out string resolvedBy);
}
