namespace AlvaTro.Windows.Stock.Util
{
    /// <summary>
    /// Contains namespace and assembly docs for AlvaTro.Windows.Stock.Util
    /// </summary>
    class NamespaceDoc
    {
    }
}
