namespace ChestMaster.Models
{
    /// <summary>
    /// A clan as the server's get_clans answer lists it; SettingsForm keeps the chosen one in
    /// Settings/clan.json.
    /// </summary>
    public class ClanData
    {
        public int Id { get; set; }
        public int GOS { get; set; }
        public string Abbreviation { get; set; }
        public string Name { get; set; }
        public int Visibility { get; set; }
        public int Secret { get; set; }
        public string MiniImage { get; set; }
        public string PinCode { get; set; }
        public string Serial1 { get; set; }
        public string Serial2 { get; set; }
        public string Serial3 { get; set; }
        public string Serial4 { get; set; }
        public string Keywords { get; set; }
        public string Description { get; set; }
        public int DeleteOldChestsAfterDays { get; set; }
    }
}
