namespace TorviVia.Diagnostics
{
    /// <summary>
    /// How an exclude's Message is compared with the exception message.
    /// </summary>
    public enum ExceptionHandlerExceptionMessageCompareMethod
    {
        Exact,

        Contains,

        StartsWith
    }
}
