namespace FwUpdateAPI
{
    /// <summary>
    ///  使用哪種方式列出 TBT 設備
    /// </summary>
    public enum TbtEnumMethod
    {
        /// <summary>
        /// Zero, so an unset or default TbtEnumMethod means Legacy.
        /// </summary>
        Legacy = 0,
        PureNative = 1,
        NativeRTD3 = 2
    }
}
