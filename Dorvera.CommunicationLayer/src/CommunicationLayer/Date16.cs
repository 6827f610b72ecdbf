using System;

namespace CommunicationLayer
{
    /// <summary>
    /// Contains static methods for creating and reading native 16 bit MS-DOS dates.
    /// </summary>
    /// <seealso href="http://msdn.microsoft.com/en-us/library/windows/desktop/ms724274(v=vs.85).aspx"/>
    public static class Date16
    {
        /// <summary>
        /// The date value (January 1, 1900), which is the null value of the <see cref="DateTime"/> type.
        /// </summary>
        public static DateTime NotSet = new DateTime(1900, 1, 1);

        /// <summary>
        /// Packs a DateTime value as a 16 bit MS-DOS date value.
        /// </summary>
        /// <param name="dateTime">The DateTime value to pack.</param>
        /// <returns>The value packed as a 16 bit MS-DOS date.</returns>
        public static UInt16 ToDate16(this DateTime dateTime)
        {
            // NotSet maps to 0 so it round-trips: FromDate16(0) builds month 0, which throws and
            // falls back to NotSet.
            if (dateTime == Date16.NotSet)
                return 0;

            uint dosDay, dosMonth, dosYear;
            dosDay = (uint)dateTime.Day;                // 1-31 == 5 bits     (01 1111)
            dosMonth = (uint)dateTime.Month;            // 1-12 == 4 bits     (0001 1110 0000)
            dosYear = (uint)(dateTime.Year - 1980);     // 0-119 == 7 bits    (1111 1110 0000 0000)

            // dosYear is unsigned, so years before 1980 wrap to a huge value and are rejected here
            // along with years after 2107.
            if (dosYear > 0x7F)
                throw new ArgumentOutOfRangeException("Cannot represent the year.");

            UInt32 dosDate = 0;
            dosDate |= dosDay;
            dosDate |= (dosMonth << 5);
            // Example: 15 March 2024 packs as 15 | (3 << 5) | (44 << 9) = 0x586F.
            dosDate |= (dosYear << 9);

            return (UInt16)(dosDate);
        }

        /// <summary>
        /// Unpacks a 16 bit MS-DOS date value into a DateTime value.
        /// </summary>
        /// <param name="dosdate">The 16 bit MS-DOS date value to unpack.</param>
        /// <returns>The corresponding DateTime value.</returns>
        public static DateTime FromDate16(UInt16 dosdate)
        {
            // Any bit pattern giving an impossible date, such as day 0 or month 13, makes the
            // DateTime constructor throw.
            try
            {
                // constructor argument variables
                int year = ((dosdate & 65024) >> 9) + 1980;  // 1111 1110 0000 0000 mask
                int month = (dosdate & 480) >> 5;            // 0001 1110 0000 mask
                int day = (dosdate & 31);                    // 01 1111 mask

                return new DateTime(year, month, day);
            }
            catch
            {
                // Invalid dates come back as NotSet rather than an exception, so callers must
                // compare against NotSet.
                return Date16.NotSet;
            }
        }
    }
}
