/*
 * Player save storage: read JSON with an error out, write JSON, quarantine corrupt data.
 */
namespace ElteRel.Progression
{
    public interface IPlayerDataStore
    {
        bool TryRead(out string json, out string error);
        void Write(string json);
        void QuarantineCorrupt(string reason);
        string Describe { get; }
    }
}
