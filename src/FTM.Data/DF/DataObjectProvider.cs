namespace FTM.Data.DF
{
    public static class DataObjectProvider
    {
        public enum DynamicFilterType
        {
            /// <summary>A list of people chosen one by one.</summary>
            Static = 0,
            /// <summary>A filter by conditions, worked out again when used.</summary>
            Parameters = 1,
        }
    }
}
