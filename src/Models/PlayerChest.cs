/*
 * Describes one chest record for a player, with a key built from three of its fields.
 */
namespace ChestMaster.Models
{
    public class PlayerChest
    {
        public string Avtor { get; set; } = "";
        public string Date { get; set; } = "";
        public string ChestType { get; set; } = "";
        public int Value { get; set; }
        public int ClanId { get; set; }
        public int GOS { get; set; }
        public string BatchId { get; set; } = "";

        /// <summary>
        /// The key joins Avtor, Date and ChestType with "|"; Value, ClanId, GOS and BatchId have no
        /// effect on it.
        /// </summary>
        public string GetKey()
        {
            return $"{Avtor}|{Date}|{ChestType}";
        }
    }
}
