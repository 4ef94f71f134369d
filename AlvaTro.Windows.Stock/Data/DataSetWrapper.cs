namespace AlvaTro.Windows.Stock.Data
{
    /// <summary>
    ///     A wrapper class around <see cref="DataSet" />.
    /// </summary>
    public class DataSetWrapper
    {
        /// <summary>
        /// Holds the given data set as is; a null argument is kept and no copy is made.
        /// </summary>
        public DataSetWrapper(DataSet ds)
        {
            DataSet = ds;
        }

        public DataSet DataSet { get; set; }
    }
}
