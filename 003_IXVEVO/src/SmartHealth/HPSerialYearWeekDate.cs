namespace IXVEVO.SmartHealth
{
    class HPSerialYearWeekDate
    {
        public int Year { get; set; }

        public int WeekOfYear { get; set; }

        /// <summary>
        /// Returns a new instance on each get. Week 0 always fails IsValidDate.
        /// </summary>
        public static HPSerialYearWeekDate InvalidYearWeekDate
        {
            // Return impossible date
            get { return new HPSerialYearWeekDate { Year = 0, WeekOfYear = 0 }; }
        }

        /// <summary>
        /// Valid ranges are Year 0 to 9 and WeekOfYear 1 to 53, both inclusive. Null is invalid.
        /// </summary>
        public static bool IsValidDate(HPSerialYearWeekDate obj)
        {
            if(obj == null || obj == null)
            {
                return false;
            }

            // base on the current DB and cloud configuration
            // Year should be between 0 and 8 (Allow 1 more year for range)
            // WeekOfYear value range is between 1 and 53 24 * 7 days / 365.25
            if(obj.Year < 0 || obj.Year > 9)
            {
                return false;
            }

            // WeekOfYear shouldn't below than 0 or go over 54.
            if (obj.WeekOfYear <= 0 || obj.WeekOfYear >= 54)
            {
                return false;
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as HPSerialYearWeekDate);
        }

        public bool Equals(HPSerialYearWeekDate obj)
        {
            return obj != null &&
                   Year == obj.Year &&
                   WeekOfYear == obj.WeekOfYear;
        }

        /// <summary>
        /// Hashes the same two fields that Equals compares, so equal dates hash equally.
        /// </summary>
        public override int GetHashCode()
        {
            return (Year, WeekOfYear).GetHashCode();
        }
    }
}
