// Stand-in for the platform library's SteamId (Steamworks): a 64-bit account id that converts to
// and from ulong.
namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId value) => value.Value;

        public override string ToString() => Value.ToString();
    }
}
