namespace DriverDownloader
{
    /// <summary>
    /// The kind of token that JsonReader.Read reports in gToken.
    /// </summary>
    public enum EJsonToken
    {
        None,
        ObjectStart,
        PropertyName,
        ObjectEnd,
        ArrayStart,
        ArrayEnd,
        Int,
        Long,
        Double,
        String,
        Boolean,
        Null
    }
}
