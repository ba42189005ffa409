namespace MidaVia
{
    // Ordered: a line logged is written if it is at or below the server's Log detail.
    internal enum LogDetail
    {
        Info = 0,
        Debug = 1,
        Trace = 2
    }
}
