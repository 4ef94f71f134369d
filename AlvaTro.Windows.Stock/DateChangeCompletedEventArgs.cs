using System;

namespace AlvaTro.Windows.Stock
{
    /// <summary>
    /// Carries the date range reported when a date change completes; both dates are read-only after
    /// construction.
    /// </summary>
    public class DateChangeCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DateChangeCompletedEventArgs"/> class.
        /// </summary>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        public DateChangeCompletedEventArgs(DateTime startDate, DateTime endDate)
        {
            // Dates are stored as given; nothing orders or validates them.
            StartDate = startDate;
            EndDate = endDate;
        }

        /// <summary>
        /// Gets the start date.
        /// </summary>
        /// <value>The start date.</value>
        public DateTime StartDate { get; private set; }
        /// <summary>
        /// Gets the end date.
        /// </summary>
        /// <value>The end date.</value>
        public DateTime EndDate { get; private set; }
    }
}
