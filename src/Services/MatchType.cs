namespace selrivia.CloudCpmputerN.Services
{
    /// <summary>
    /// URL 匹配类型
    /// </summary>
    public enum MatchType
    {
        Exact,
        Contains
    }
}
