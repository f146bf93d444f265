namespace LorbeLia.Entities.Statistic
{
    /// <summary>
    /// One row of a statistics section: a title, one or two values and optional tooltip lines.
    /// </summary>
    public class StatItem
    {
        public string Title { get; set; }
        public string Value1 { get; set; }
        public string Value2 { get; set; }
        public string[] Tooltip { get; set; }
    }
}
