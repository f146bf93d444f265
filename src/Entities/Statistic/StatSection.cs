using System.Collections.Generic;

namespace LorbeLia.Entities.Statistic
{
    /// <summary>
    /// One titled block of the statistics view.
    /// </summary>
    public class StatSection
    {
        public string Title { get; set; }
        public bool ShowUpperBorder { get; set; } = true;
        public bool IsLimitHeight { get; set; } = true;
        public List<StatItem> Items { get; set; }
    }
}
