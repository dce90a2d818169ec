using System.Collections.Generic;
using System.Text.Json;

namespace ChestMaster.Models
{
    /// <summary>
    /// Describes the full layout of gift_conditions.json. The lower-case property names are kept as
    /// the keys are spelled.
    /// </summary>
    public class GiftConditions
    {
        public List<PeriodItem>      Period       { get; set; } = new();
        public List<LevelItem>       levels       { get; set; } = new();
        public List<GiftMetadataItem> giftMetadata { get; set; } = new();
    }

    public class PeriodItem
    {
        public int Period { get; set; }
    }

    public class LevelItem
    {
        public string level { get; set; } = "";
        public string normName { get; set; } = "";
        public int points { get; set; }
    }

    /// <summary>
    /// Level here is a plain int, so a rule without a level reads as 0, which matching treats
    /// as "any level", like a missing Level.
    /// </summary>
    public class GiftMetadataItem
    {
        public string Category { get; set; } = "";
        public string translation { get; set; } = "";
        public int Cost { get; set; }
        public int Level { get; set; }

        public string Field { get; set; } = "";   // "GIFTTYPE" или "GIFTSOURCE"
        public string Value { get; set; } = "";   // одиночное значение
        public List<string> Values { get; set; } = new();
    }
}
