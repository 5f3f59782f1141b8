/*
 * Holds a date to the hour as four integer fields and provides formatting, hour-by-hour advancing,
 * text-stream reading and writing, and ordering comparisons. A static year range shared by every
 * instance supplies the starting year used by the default constructor and Clear. Write emits the
 * fields in the same year, month, day, hour order that Read consumes them. Equality and ordering
 * compare the fields from year down to hour.
 */
using System;
using System.IO;
using Clash;

public class Date
{
    private int _year; //!< Year of date.
    private int _month; //!< Month of date, 1 to 12.
    private int _day; //!< Day of date, 1 to 31.
    private int _hour; //!< Hour of date, 0 to 23.
    const string MsgMidnight = "M "; //!< String identifying midnight.
    const string MsgNoon = "N "; //!< String identifying noon.

    const string MsgAM = "AM"; //!< String identifying morning.
    const string MsgPM = "PM"; //!< String identifying afternoon.

    /// <summary>
    /// Static, so changing the range through SetYearRange affects the default constructor and Clear
    /// of every Date created or cleared afterwards.
    /// </summary>
    static int _first_year = 1939; //!< First valid year.
    static int _last_year = 1945; //!< Last valid year.

    public Date()
    {
        _year = _first_year;
        _month = _day = 1;
        _hour = 12;
    }

    //! Construct directly from year, month, day and hour.

    public Date(int year, int month, int day, int hour)
    {
        _year = year;
        _month = month;
        _day = day;
        _hour = hour;
    }

    /// <summary>
    /// Copies the four fields, so later changes to either date do not affect the other.
    /// </summary>
    public Date(Date date)
    {
        _year = date.Year;
        _month = date.Month;
        _day = date.Day;
        _hour = date.Hour;
    }

    //! Set the year range.

    static void SetYearRange(int first_year, int last_year)
    {
        _first_year = first_year;
        _last_year = last_year;
    }

    public static int FirstYear()
    {
        return _first_year;
    }

    public static int LastYear()
    {
        return _last_year;
    }

    public int Year
    {
        get
        {
            return _year;
        }

        set
        {
            _year = value;
        }
    }

    public int Month
    {
        get
        {
            return _month;
        }

        set
        {
            _month = value;
        }
    }

    public int Day
    {
        get
        {
            return _day;
        }

        set
        {
            _day = value;
        }
    }

    public int Hour
    {
        get
        {
            return _hour;
        }

        set
        {
            _hour = value;
        }
    }


    //! Clear date.

    public virtual void Clear()
    {
        _year = _first_year;
        _month = _day = 1;
        _hour = 12;
    }

    public string LongForm()
    {

        // Hour comes first: hour 9, day 3, month 5, year 1940 gives "09:00 3 ", then the month
        // text from Misc.IntToMonth, then " 1940".
        return HourString(_hour) + ' ' + _day + ' ' + Misc.IntToMonth(_month) + ' ' + _year;

    }

    //!< Convert to a short form.
    public string ShortForm()
    {
        // The same example gives "09:00 3/5/1940".
        return HourString(_hour) + ' ' + _day + '/' + _month + '/' + _year;
    }

    //! Advance a date.

    public void Advance(int delta)
    {
        // Fixed table indexed by month minus one, with February at 28 days.
        int[] days_in_month = {31,28,31,30,31,30,31,31,30,31,30,31};

        // Each overflow check runs once, in hour, day, month order, so a carry cascades: advancing
        // 23:00 on 31/12/1939 by 1 gives hour 24 to 0, day 32 to 1, month 13 to 1, and year 1940.
        _hour += delta;

        if (_hour >= 24) {
            _hour -= 24;
            ++_day;
        }

        if (_day > days_in_month[_month-1]) {
            _day = 1;
            ++_month;
        }

        if (_month > 12) {
            _month = 1;
            ++_year;
        }
    }

    //! Read date from a text stream.

    public virtual bool Read(TextReader istr)
    {
        // Reading stops at the first failure and returns false; fields read before that point keep
        // their new values.
        if (!StreamIO.Read(istr, out _year)) return false;
        if (!StreamIO.Read(istr, out _month)) return false;
        if (!StreamIO.Read(istr, out _day)) return false;
        if (!StreamIO.Read(istr, out _hour)) return false;

        return true;
    }

    //! Write date to a text stream.

    public virtual void Write(TextWriter ostr)
    {
        ostr.Write(_year);
        ostr.Write(' ');
        ostr.Write(_month);
        ostr.Write(' ');
        ostr.Write(_day);
        ostr.Write(' ');
        ostr.Write(_hour);
    }

    public static bool operator == (Date date1, Date date2)
    {
      // Two nulls are equal; a null and a non-null date are not.
      if (object.ReferenceEquals(date1, date2)) return true;
      if (object.ReferenceEquals(date1, null) || object.ReferenceEquals(date2, null)) return false;
      return date1.Year == date2.Year && date1.Month == date2.Month && date1.Day == date2.Day && date1.Hour == date2.Hour;
    }

    public static bool operator != (Date date1, Date date2)
    {
      return !(date1 == date2);
    }

    public override bool Equals (object obj)
    {
      // The GetType comparison means a Date and an instance of a derived type are never Equals,
      // even with identical fields.
      if (obj == null || this.GetType() != obj.GetType()) return false;

      Date date = (Date)obj;
      return this == date;
    }

    public override int GetHashCode ()
    {
      // Combines the same four fields that == compares, so dates equal under == always hash alike.
      return Year ^ Month ^ Day ^ Hour;
    }

    public static bool operator <= (Date date1, Date date2)
    {
        // Compares by year, then month, then day, then hour; when every field ties the result is
        // true, so equal dates satisfy <=.
        return date1.Year < date2.Year || 
	       (date1.Year == date2.Year && (date1.Month < date2.Month ||
	           (date1.Month == date2.Month && (date1.Day < date2.Day ||
		       (date1.Day == date2.Day && (date1.Hour <= date2.Hour)))))
		);
    }

    public static bool operator < (Date date1, Date date2)
    {
        // Strict order comes from <= with equality removed by the field-wise !=.
        return date1 <= date2 && date1 != date2;
    }

    public static bool operator > (Date date1, Date date2)
    {
        return !(date1 <= date2);
    }

    public static bool operator >= (Date date1, Date date2)
    {
        return !(date1 < date2);
    }

    public static string HourString(int hour)
    {
        // Pads single-digit hours to two digits: 7 gives "07:00", 15 gives "15:00".
        if (hour < 10) return "0" + hour + ":00";
        return hour + ":00";
    }

    public static int HoursApart(Date date1, Date date2)
    {
        int hours = 0;

        // Each year counts as 365 days and each month as 30 days, giving date1 minus date2 in
        // hours; for example, 3/5/1940 10:00 against 1/5/1940 08:00 gives 48 + 2 = 50.
        hours += (date1.Year - date2.Year) * 365 * 24;
        hours += (date1.Month - date2.Month) * 30 * 24;
        hours += (date1.Day - date2.Day) * 24;
        hours += (date1.Hour - date2.Hour);

        return hours;
    }
}
