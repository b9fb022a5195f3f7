/*
 * Formats millisecond timestamps and durations as text, and derives a date-based password string.
 * Timestamps count milliseconds from the 1970 epoch measured on the local clock. MakeTimestamp and
 * MakeTimeFromTimestamp both treat the epoch as local midnight, so they round-trip each other
 * rather than matching UTC Unix time.
 */
using System;
using System.Net.Sockets;

public static class Common
{
    /// <summary>
    /// With inverse set the year comes first: a div of "-" gives yyyy-mm-dd, otherwise dd-mm-yyyy.
    /// Day and month are zero-padded, while the year is not.
    /// </summary>
    public static string MakeDateString(ulong timestamp, string div, bool inverse)
    {
        DateTime dt = MakeTimeFromTimestamp(timestamp);
        string day = dt.Day.ToString().PadLeft(2, '0');
        string month = dt.Month.ToString().PadLeft(2, '0');
        string year = dt.Year.ToString();
        if (inverse)
        {
            return string.Format("{1}{0}{2}{0}{3}", div, year, month, day);
        }
        else
        {
            return string.Format("{1}{0}{2}{0}{3}", div, day, month, year);
        }
    }

    public static string MakeTimeString(ulong timestamp, string div)
    {
        DateTime dt = MakeTimeFromTimestamp(timestamp);
        string hour = dt.Hour.ToString().PadLeft(2, '0');
        string minute = dt.Minute.ToString().PadLeft(2, '0');
        string second = dt.Second.ToString().PadLeft(2, '0');
        return string.Format("{1}{0}{2}{0}{3}", div, hour, minute, second);
    }

    /// <summary>
    /// Hours are folded into the minutes and whole days are dropped. For example, 3723456 ms is 1 h
    /// 2 min 3.456 s, which gives "62:03.456". A value too large for TimeSpan throws, and the
    /// method then returns an empty string.
    /// </summary>
    public static string MakeTimerString(ulong value, bool showMilliseconds)
    {
        try
        {
            TimeSpan t = TimeSpan.FromMilliseconds(value);
            string mn = (t.Minutes + t.Hours * 60).ToString().PadLeft(2, '0');
            string sc = t.Seconds.ToString().PadLeft(2, '0');
            string ms = t.Milliseconds.ToString().PadLeft(3, '0');
            if (showMilliseconds)
            {
                return string.Format("{1}{0}{2}.{3}", ':', mn, sc, ms);
            }
            else
            {
                return string.Format("{1}{0}{2}", ':', mn, sc);
            }
        }
        catch { }
        return "";
    }

    public static DateTime MakeTimeFromTimestamp(ulong unixTimeStamp)
    {
        // The epoch is created with Local kind, so ToLocalTime applies no shift.
        System.DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Local);
        dtDateTime = dtDateTime.AddMilliseconds(unixTimeStamp).ToLocalTime();
        return dtDateTime;
    }

    public static ulong GetTimestamp()
    {
        return MakeTimestamp(DateTime.Now);
    }

    public static ulong MakeTimestamp(DateTime dt)
    {
        return (ulong)((dt - new DateTime(1970, 1, 1)).TotalMilliseconds);
    }

    public static string GetTodayPassword()
    {
        string A = "QWERTYUIOPASDFGHJKLZXCVBNM";
        string B = "qwertyuiopasdfghjklzxcvbnm";
        string C = "0123456789";
        // With an empty divider and inverse ordering, ds is yyyymmdd: eight characters for a
        // four-digit year. The result has the same length.
        string ds = MakeDateString(GetTimestamp(), "", true);
        int len = ds.Length;
        // A digit's character code has the same parity as the digit, because '0' is 48. So an even
        // last day digit selects the upper, lower, digits order.
        string original = (((ds[len - 1] % 2 == 0)) ? (A + B + C) : (B + C + A));
        int len2 = original.Length;

        string res = "";
        int sum = 0;
        for (int i = 0; i < len; ++i)
        {
            sum += ds[i];
        }
        for (int i = 0; i < len; ++i)
        {
            // Each output character indexes the 62-character alphabet with a date character XOR
            // (i+1)*sum. The result is therefore the same for every call on the same local date.
            res += original[((ds[(i + sum) % len]) ^ ((i + 1) * sum)) % len2].ToString();
        }

        return res;
    }
}
