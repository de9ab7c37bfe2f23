namespace DriverDownloader
{
    /// <summary>
    /// Grammar symbols of JsonReader. They share one int space with the punctuation characters, so
    /// every value stays below the lowest of their codes ('"' is 34).
    /// </summary>
    public enum EJsonParserToken
    {
        End,
        Text,
        Array,
        ArrayPrime,
        Object,
        ObjectPrime,
        Pair,
        PairRest,
        String,
        CharSeq,
        Value,
        ValueRest,
        Number,
        True,
        False,
        Null,
        Epsilon
    }
}
