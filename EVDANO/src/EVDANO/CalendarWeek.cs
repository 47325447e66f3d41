using System;
using System.Globalization;
using System.Security;

namespace EVDANO
{
  /// <summary>
  /// Year and Week are public fields and are not checked against each other.
  /// </summary>
  public class CalendarWeek
  {    
    public int Year;
    public int Week;

    public CalendarWeek(int year, int week)
    {
      Year = year;
      Week = week;
    }

    // This presumes that weeks start with Monday.
    // Week 1 is the 1st week of the year with a Thursday in it.
    public static CalendarWeek GetCalendarWeek1 (System.DateTime date)
    {
      // The week rule and first weekday come from the current culture, so results change with it.
      CultureInfo CUI = CultureInfo.CurrentCulture;
      
      System.Globalization.Calendar cal = CUI.Calendar;
      int week = cal.GetWeekOfYear(date, CUI.DateTimeFormat.CalendarWeekRule, CUI.DateTimeFormat.FirstDayOfWeek);
      // GetWeekOfYear can give 53 where ISO 8601 gives week 1. Monday 29 Dec 2014 under de-DE
      // gives 53, but 5 Jan 2015 gives 2, so the week becomes 1.
      if (week > 52)
      {
        date = date.AddDays(7d);
        int week2 = cal.GetWeekOfYear(date, CUI.DateTimeFormat.CalendarWeekRule, CUI.DateTimeFormat.FirstDayOfWeek);
        if (week2 == 2) week = 1;
      }
      // The year is taken from the shifted date, so 29 Dec 2014 already yields 2015. For a real
      // week 53 (31 Dec 2015), the year becomes 2016 and the January check below returns it to
      // 2015.
      int year = date.Year;

      // Because of the way cheat this cheat I'm using I should compensate here!
      // If the year is Dec 28..31 and its Monday to Wednesday into a year with 
      // only 52 weeks the week won't roll over (as its considered as the Thursday,
      // Friday, and Saturday of the previous year in ISO 8601.  For example, Monday
      // December 29th would be considered 2014-52 in ISO 8601 and 2015-1 in CalendarWeek1.)
      if (week == 1 && date.Month == 12)
        year = year + 1;
      
      // The second exception is the opposite - end of year December.
      // Same logic as above, except from the end of a ISO 8601 valid year end to
      // beginning of next year (e.g. week 52 in ISO is January 1,2 or 3 in CalendarWeek 1)
      // we'll get a week number like 52-XX or 53-XX in ISO 8601 that is
      // actually the very first week of the next year in Calendar1 terms,
      if (week >= 52 && date.Month == 1)
        year = year - 1;

      return new CalendarWeek(year, week);
    }

    // ISO 8601: http://en.wikipedia.org/wiki/ISO_8601
    // Taken from http://en.wikipedia.org/wiki/ISO_week_date#Calculating_an_ordinal_or_month.2Fday_date_from_a_week_date
    public static CalendarWeek GetCalendarWeek2(DateTime date)
    {
      //p = math.floor((14 - month) / 12)
      double p = Math.Floor((14.0d - date.Month) / 12.0d);

      //n = year + 4800 - p
      double n = date.Year + 4800.0d - p;

      //m = month + 12p - 3
      double m = date.Month + (12.0d * p) - 3.0d;

      //j = day + math.floor((153m + 2) / 5) + 365n + math.floor(n / 4) - math.floor(n / 100) + math.floor(n / 400) - 32045
      double j = date.Day + Math.Floor(((153.0d * m) + 2) / 5.0d) + 365.0d * n + 
        Math.Floor(n / 4.0d) - Math.Floor(n / 100.0d) + Math.Floor(n / 400.0d) - 32045.0d;

      //d4 = (j + 31741 - (j mod 7)) mod 146097 mod 36524 mod 1461       
      double d4 = ((j + 31741.0d - (j % 7.0d)) % 146097.0d % 36524.0d) % 1461.0d;

      //L = math.floor(d4 / 1460)
      double l = Math.Floor(d4 / 1460.0d);

      //d1 = ((d4 - l) mod 365) + L
      double d1 = ((d4 - l) % 365.0d) + l;

      //weekNumber = math.floor(d1/7) + 1
      int weekNumber = (int)Math.Floor(d1 / 7.0d) + 1;

      // The formula yields only the week number, so the year comes from the date and is corrected
      // at the year edges. For 29 Dec 2014: j = 2457021 (j mod 7 is 0 on Mondays), d4 = 730, d1 =
      // 0, so week 1 and year 2015.
      int year = date.Year;
      if (weekNumber == 1 && date.Month == 12)
        year = year + 1;

      // The second exception is the opposite - end of year December.
      // Same logic as above, except from the end of a ISO 8601 valid year end to
      // beginning of next year (e.g. week 52 in ISO is January 1,2 or 3 in CalendarWeek 1)
      // we'll get a week number like 52-XX or 53-XX in ISO 8601 that is
      // actually the very first week of the next year in Calendar1 terms,
      if (weekNumber >= 52 && date.Month == 1)
        year = year - 1;

      return new CalendarWeek(year, weekNumber);
    }

  }
}
