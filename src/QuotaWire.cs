/*
 * Data carriers: QuotaWire holds one daily-quota message about a board transaction, and QuotaSave
 * pairs an optional world id with a DailyQuota ledger.
 */
using WantedExtensions.Core;
namespace WantedExtensions
{
    internal sealed class QuotaWire
    {
        public string Action = "", Id = "", Player = "", Message = "";
        public long World, BoardUser, PlayerUser, RequesterPeer;
        public uint BoardObject, PlayerObject;
        public double Expires;
    }
    internal sealed class QuotaSave
    {
        public long? World;
        public DailyQuota Ledger;
    }
}
