using System;
using System.IO;
using System.Text;
using System.Threading;

namespace CYRENOR 
{
  /// <summary>
  /// Collects a run's log text in memory and rewrites the whole log file on each save, so the file
  /// always holds the full log so far under one header.
  /// </summary>
  public class OM
  {
    const string CRLF = "\r\n";

    private DateTime DateBeg;      // Время запуска процедуры 
    private DateTime DateEnd;      // Время окончания процедуры 
    private string namefilelog;    // Имя файла для вывода журнала
    private string title;          // Заголовок модуля
    private string timeexec; // Время выполнения кода
    private StringBuilder Messages;
    private bool FEncodUTF8;       // Формат сохранения - по умолчанию Windows1251

    public string NameFileLog 
    { 
      get { return namefilelog; }
      set { if (namefilelog != value) namefilelog = value; }
    }
    public string Title 
    { 
      get { return title; } 
      set { if (title != value) title = value; } 
    }
    public string TimeExec { get { return timeexec; } }   // Время выполнения

    public bool UTF8 
    { 
      get { return FEncodUTF8; } 
      set { if (FEncodUTF8 != value) FEncodUTF8 = value; } 
    }

    public OM()                                        // Конструктор 
    { 
      DateBeg = DateTime.Now;
      DateEnd = DateTime.Now;
      timeexec = "00:00.00";
      namefilelog = "";
      title = "";
      Messages = new StringBuilder();
      FEncodUTF8 = false;
    }
    public OM( string sNameFileLog, string sTitle ) 
    { 
      DateBeg = DateTime.Now;
      DateEnd = DateTime.Now;
      timeexec = "00:00.00";
      namefilelog = sNameFileLog;
      title = sTitle;
      Messages = new StringBuilder();
      FEncodUTF8 = false;
    }
    public void TimeBeg()                                        // Время начала процедуры
    { 
      DateBeg = DateTime.Now;
    }
    /// <summary>
    /// TimeSpan.ToString gives "hh:mm:ss" or "hh:mm:ss.fffffff"; dropping the first 3 characters
    /// leaves minutes and seconds, e.g. "00:01:05.1234567" becomes "01:05.12" and "00:01:05"
    /// becomes "01:05". Hours and days are not shown.
    /// </summary>
    public void TimeEnd()                                        // Время окончания процедуры 
    { 
      DateEnd = DateTime.Now;
      timeexec = (DateEnd - DateBeg).ToString();
      if(timeexec.IndexOf(".", 0) >= 0)
      { 
        timeexec = timeexec.Substring(3, 8);
      }
      else
      {
        timeexec = timeexec.Substring(3, 5);
      }
    }
    /// <summary>
    /// Adds a line break after the text; the single-argument overload does not, so several calls
    /// can build one line.
    /// </summary>
    public void OutMessage( string sMess, bool FlagSaveToFile )
    {
      Messages.Append (sMess);
      Messages.Append (CRLF);
      if (FlagSaveToFile) SaveLogFile();
    }
    public void OutMessage( string sMess )
    {
      Messages.Append (sMess);
    }
    /// <summary>
    /// FileMode.Create truncates the file, so each call replaces the earlier contents with the
    /// whole buffer. An open failure is only written to the console and the log is not saved.
    /// </summary>
    public void SaveLogFile()                // Вывод журнала
    {
      FileStream oStream;
      StreamWriter strm;
      Encoding enc_1251 = Encoding.GetEncoding("windows-1251"); 
      DateTime dt = DateTime.Now;
      // Stops the timer, so the reported run time runs up to this save.
      TimeEnd();
      try 
      {
        oStream = new FileStream(namefilelog, FileMode.Create, FileAccess.Write);
        if (FEncodUTF8)
        {
          strm = new StreamWriter(oStream, Encoding.UTF8);
        }
        else
        {        
          strm = new StreamWriter(oStream, enc_1251);
        }
      }
      catch( Exception e )
      {
        Console.WriteLine("Ошибка открытия файла для записи: "+namefilelog+" "+e.Message);
        return; 
      }
      try 
      {
        strm.WriteLine("***********************************************************");
        strm.WriteLine(title);
        strm.WriteLine("  Дата: "+dt.ToString("dd.MM.yyyy")+"  Время: "+dt.ToString("HH:mm:ss"));
        strm.WriteLine("  Время выполнения: "+timeexec);
        strm.WriteLine("***********************************************************");
        strm.WriteLine(Messages.ToString());
      }
      finally 
      {
        strm.Close();
      }
    }
  }

  /// <summary>
  /// Console spinner on its own thread; the ManualResetEvent pauses and resumes it without ending
  /// the thread.
  /// </summary>
  internal class OutCharWait
  {
    private ManualResetEvent StartEvent;               // Объект синхронизации
    private Thread TOut;                               // Объект потока
    private int Interval;                              // Интервал вывода символа
    private bool FExit;                                // Флаг выхода из цикла вывода символов
    private int Top, Left;                             // Координаты вывода

// Метод Ini( )
// Инициализация полей класса (См. конструктор класса OutCharWait). Создает поток
// и объект синхронизации ManualResetEvent.
    private void Ini()
    {
      TOut = new Thread(new ThreadStart(OutWaitConsole));
      StartEvent = new ManualResetEvent(false);
      FExit = false;
    }
    private string[] Symb = { "|", "/", "-", "\\" };  // Символы - ВСЕГО 4 элемента

// Конструктор OutCharWait. Вызывается Ini() и создает Thread для вывода потока
    public OutCharWait()
    {
      Ini();
      Interval = 250;
    }
    public OutCharWait( int IntervalWait )
    {
      Ini();
      // Any interval below 50 ms, zero and negatives included, falls back to 250 ms.
      if( IntervalWait < 50 ) IntervalWait = 250;
      Interval = IntervalWait;
    }

// Метод OutWaitConsole( )
// Этот метод вызывается для Thread-а. Состоит из двух циклов: 
//   внешний цикл - пока не будет признак выхода из него
//   внутренний - для вывода 4-х последовательных символов
    public void OutWaitConsole()
    {
      int i;

      while( !FExit )
      {
        try
        {
          for( i = 0; i < Symb.Length; i ++ )
          {
            // Blocks here while Stop has reset the event, so a paused spinner uses no CPU.
            StartEvent.WaitOne();
            // Exit sets the event only to wake this wait; the flag check keeps the thread from
            // drawing one more character after that.
            if( FExit ) break;
            // Console.Out is the shared lock with Stop, so moving the cursor and writing cannot
            // interleave with clearing it; a Stop that came while the thread waited for the lock
            // has reset the event, and nothing is drawn.
            lock( Console.Out )
            {
              if( !StartEvent.WaitOne( 0 ) ) continue;
              Console.SetCursorPosition( Left, Top );
              Console.Write( Symb[i] );
            }
            Thread.Sleep( Interval );
          }
        }
        catch( ThreadInterruptedException )
        {
          FExit = true;
          return;
        }
      }
    }

// Метод Start( )
// Старт потока вывода символов - сигнал объекту StartEvent
    public void Start()
    {
      // The position is taken on each Start, so the spinner draws wherever the cursor stands at
      // that moment.
      Top = Console.CursorTop;
      Left = Console.CursorLeft;
      // A thread can be started only once; later calls just signal the event again.
      if( TOut.ThreadState == ThreadState.Unstarted )
      {
        StartEvent.Set();
        TOut.Start();
      }
      else
        StartEvent.Set();
    }

// Метод Stop( )
// Остановка потока вывода
    public void Stop()
    {
      // Reset first, so the thread, which checks the event under the same lock, draws nothing
      // after the character is erased.
      StartEvent.Reset();
      lock( Console.Out )
      {
        Console.SetCursorPosition( Left, Top );
        Console.Write( " " );
        Console.SetCursorPosition( Left, Top );
      }
    }

// Метод Exit( )
// Этот метод определяет выход 
    public void Exit()
    {
      // An unstarted thread cannot be joined or interrupted, so there is nothing to stop.
      if( TOut.ThreadState != ThreadState.Unstarted )            // Если там процесс работает 
      {
        FExit = true;
        StartEvent.Set();                            // Отправляем сигнал 
        // Waits one interval, about one Sleep; if the thread is still sleeping, Interrupt raises
        // ThreadInterruptedException in it and the loop ends.
        TOut.Join( Interval );                        // Ждем заданный таймаут 
        if( TOut.ThreadState != ThreadState.Stopped )
        {
          TOut.Interrupt( );                            // Если не остановился то принудительно прерываем 
          TOut.Join();                                  // Ждем завершения метода, в котором выполняется Thread 
        }
      }
    }
  }

}
