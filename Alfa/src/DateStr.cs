/*
 * Converts between DateTime values, OLE Automation doubles and text in one fixed format, and does
 * date arithmetic, field extraction and comparison directly on such strings. Every string-taking
 * method first parses its input through ConvertStrToDateTime and works on the resulting DateTime.
 * Any string result is written back in the same format, so one method's output can be fed straight
 * into another. Each method rethrows failures as a plain Exception holding only the original
 * message, so callers cannot tell a format error from an out-of-range one by its type.
 */
using System;
using System.Globalization;

static class DateStr
  {
    /// <summary>
    /// Four-digit year with two-digit month, day, 24-hour hour, minute and second; parsing demands
    /// exactly this shape, so a one-digit month or a missing seconds field is rejected.
    /// </summary>
    public const string StrDateTimeFormat = "yyyy.MM.dd HH:mm:ss"; 

    public static DateTime ConvertStrToDateTime( string sDate )
    {
      try 
      {
        // ParseExact with no style flags: null input, surrounding spaces or any other deviation
        // from the format throws, and nothing is trimmed or defaulted.
        return DateTime.ParseExact( sDate, StrDateTimeFormat, new CultureInfo("ru-RU", true) );
      }
      catch( Exception e )
      {
        throw new Exception( e.Message );
      }
    }
    public static double DateTimeToOA( string sDate ) 
    {
      try 
      {
        // ToOADate counts days from the OLE Automation epoch and puts the time of day in the
        // fraction, so noon adds 0.5 to the whole day count.
        return ConvertStrToDateTime( sDate ).ToOADate();
      }
      catch( Exception e )
      {
        throw new Exception( e.Message );
      }
    }
    public static string ConvertDateTimeToStr( DateTime dtDate )
    {
      try 
      {
        return dtDate.ToString( StrDateTimeFormat );
      }
      catch( Exception e )
      {
        throw new Exception( e.Message );
      }
    }
    public static string OAToDateTime( double Date ) 
    {
      try 
      {
        // FromOADate throws for values outside its accepted range; any fraction of a second is
        // dropped because the output format stops at seconds.
        return ConvertDateTimeToStr( DateTime.FromOADate( Date ) );
      }
      catch( Exception e )
      {
        throw new Exception( e.Message );
      }
    }

    public static string CreateStrDateTime( int Year, int Month, int Day, int Hour, int Minute, int Second )
    {
      try 
      {
		    // The DateTime constructor checks every field, so month 13, day 31 in a 30-day month
		    // or hour 24 throws instead of rolling over.
		    return ConvertDateTimeToStr(new DateTime( Year, Month, Day, Hour, Minute, Second ));
      }
      catch( Exception e )
      {
        throw new Exception( e.Message );
      }
    }
    public static string GetDate( string sDate )              // Возвращает дату без времени (yyyy.MM.dd 00:00:00)
    {
      try 
      {
        // Date keeps only the calendar day, so an input ending in 14:20:05 comes back on the same
        // day ending in 00:00:00.
        return ConvertStrToDateTime( sDate ).Date.ToString( StrDateTimeFormat );
      }
      catch( Exception e )
      {
        throw new Exception( e.Message );
      }
    }
    public static int GetDay( string sDate )              // Возвращает день месяца( dd )
    {
      try 
      {
        return ConvertStrToDateTime( sDate ).Day;
      }
      catch( Exception e )
      {
        throw new Exception( e.Message );
      }
    }
    public static int GetDayOfWeek( string sDate )    // Возвращает день недели в виде числа
    {
      try 
      {
        // DayOfWeek numbers Sunday as 0 through Saturday as 6.
        return (int)ConvertStrToDateTime( sDate ).DayOfWeek;
      }
      catch( Exception e )
      {
        throw new Exception( e.Message );
      }
    }
    public static int GetMonth( string sDate )            // Возвращает месяц( MM )
    {
      try 
      {
        return ConvertStrToDateTime( sDate ).Month;
      }
      catch( Exception e )
      {
        throw new Exception( e.Message );
      }
    }
    public static int GetYear( string sDate )              // Возвращает год( yyyy )
    {
      try 
      {
        return ConvertStrToDateTime( sDate ).Year;
      }
      catch( Exception e )
      {
        throw new Exception( e.Message );
      }
    }
    public static int GetHour( string sDate )              // Возвращает час( HH )
    {
      try 
      {
        return ConvertStrToDateTime( sDate ).Hour;
      }
      catch( Exception e )
      {
        throw new Exception( e.Message );
      }
    }
    public static int GetMinute( string sDate )            // Возвращает минуты( mi )
    {
      try 
      {
        return ConvertStrToDateTime( sDate ).Minute;
      }
      catch( Exception e )
      {
        throw new Exception( e.Message );
      }
    }
    public static int GetSecond( string sDate )            // Возвращает секунды( ss )
    {
      try 
      {
        return ConvertStrToDateTime( sDate ).Second;
      }
      catch( Exception e )
      {
        throw new Exception( e.Message );
      }
  }
    /// <summary>
    /// Value may be negative to step backwards; this and the other Add methods throw if the result
    /// leaves the DateTime range.
    /// </summary>
    public static string AddDays( string sDate, int Value )    // Добавляет Value дней к дате
    {
      try 
      {
        return ConvertStrToDateTime( sDate ).AddDays( Value ).ToString( StrDateTimeFormat );
      }
      catch( Exception e )
      {
        throw new Exception( e.Message );
      }
    }
    public static string AddHours( string sDate, int Value )    // Добавляет Value часов к дате
    {
      try 
      {
        return ConvertStrToDateTime( sDate ).AddHours( Value ).ToString( StrDateTimeFormat );
      }
      catch( Exception e )
      {
        throw new Exception( e.Message );
      }
    }
    public static string AddMinutes( string sDate, int Value )  // Добавляет Value минут к дате
    {
      try 
      {
        return ConvertStrToDateTime( sDate ).AddMinutes( Value ).ToString( StrDateTimeFormat );
      }
      catch( Exception e )
      {
        throw new Exception( e.Message );
      }
    }
    public static string AddMonths( string sDate, int Value )  // Добавляет Value месяцев к дате
    {
      try 
      {
        // AddMonths keeps the day when the target month has it and otherwise clamps to that
        // month's last day, so day 31 plus one month into a 30-day month gives day 30.
        return ConvertStrToDateTime( sDate ).AddMonths( Value ).ToString( StrDateTimeFormat );
      }
      catch( Exception e )
      {
        throw new Exception( e.Message );
      }
    }
    public static string AddSeconds( string sDate, int Value ) // Добавляет секунд к дате
    {
      try 
      {
        return ConvertStrToDateTime( sDate ).AddSeconds( Value ).ToString( StrDateTimeFormat );
      }
      catch( Exception e )
      {
        throw new Exception( e.Message );
      }
    }
    public static string AddYears( string sDate, int Value )    // Добавляет Value лет к дате
    {
      try 
      {
        return ConvertStrToDateTime( sDate ).AddYears( Value ).ToString( StrDateTimeFormat );
      }
      catch( Exception e )
      {
        throw new Exception( e.Message );
      }
    }
    public static int CompareStrDateTime( string T1, string T2 )
    {
      try 
      {
        // Negative when T1 is earlier, zero when both are equal, positive when T1 is later.
        return DateTime.Compare( ConvertStrToDateTime( T1 ), ConvertStrToDateTime( T2 ) );
      }
      catch( Exception e )
      {
        throw new Exception( e.Message );
      }
    }
    public static string SubtractStrDateTime( string T1, string T2 )
    {  
      try 
      {
	      // T1 minus T2 as a TimeSpan string: 90 seconds gives "00:01:30", a day and two hours
	      // gives "1.02:00:00", and a T1 earlier than T2 gets a leading minus.
	      return ConvertStrToDateTime( T1 ).Subtract( ConvertStrToDateTime( T2 ) ).ToString();
      }
      catch( Exception e )
      {
        throw new Exception( e.Message );
      }
    }
  }
