namespace AgentDataContracts
{
    public enum ThresholdComparisonOperator
    {
        /// <summary>
        /// Zero is named Error, so an unset operator reads as Error and not as a comparison.
        /// </summary>
        Error =0,
        EQ = 1, // equal 
        NE = 2, // not equal
        LT = 3, // less than
        LE = 4, // less than or equal
        GT = 5, // greater than
        GE = 6, // greater than or equal
        /// <summary>
        /// BT and NB compare against a range and so take two bounds, not a single value.
        /// </summary>
        BT = 7, // between
        NB = 8  // not between
    }
}
