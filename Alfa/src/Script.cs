using System;
using System.Collections;
using System.IO;
using System.Text;
using MSScriptControl;

/// <summary>
/// Wraps the MSScriptControl COM object; the language and code are fixed when the object is
/// created.
/// </summary>
public class Script
{
  private ScriptControl oScr;

// Функция формирует строку с ошибкой в скрипте 
  private string CreateStrErr( )
  {
    string sErr = "";
    Error error;

    error = oScr.Error;
    // Appends the location and text from the script engine's Error object to the exception
    // message, so compile and run errors point to the script line.
    if( error.Line > 0 ) 
      sErr = sErr + ". Script line " + error.Line.ToString() + " col " + error.Column.ToString(); 
    if( !String.IsNullOrEmpty(error.Text) )
      sErr = sErr + ": " + error.Text;

    return sErr;
  }

// Метод Script.Ini(string Language, string ScriptText)
// Создает и инициализирует объект класса ScriptControl
//   Входные аргументы:
//  Language - имя языка скрипта
//  ScriptText - текст скрипта
  private void Ini(string Language , string ScriptText)
  {
    oScr = new MSScriptControl.ScriptControl();
    oScr.Language = Language;
    try 
    {
      oScr.AddCode(ScriptText);
    }
    catch( Exception e )
    {
      throw new Exception( "\n"+e.Message+CreateStrErr() );
    }
  }

// Функция для загрузки скрипта из файла
  private string LoadFile( string NameFile )
  {
    // Script files are read as Windows-1251, and each line is ended with CRLF again.
    StreamReader sr = new StreamReader(NameFile, Encoding.GetEncoding(1251));
    string sBuffer="";
    try
    {
      while (!sr.EndOfStream)
      {
        sBuffer += sr.ReadLine() + "\r\n";
      }
      sr.Close();
      return sBuffer;
    }
    catch( Exception e )
    {
			throw new Exception( e.Message );
    }
  }


// Конструктор - вызывается при создании объекта класса 
// из кода, а не из файла
  public Script(string Language, string ScriptText)
  {
    Ini(Language, ScriptText);
  }

// Конструктор - вызывается при создании объекта класса 
// из файла (.js или .vbs)
  public Script(string NameFile)
  {
    string language = "", lpszScript = "";
    FileInfo myFile = new FileInfo(NameFile);
    // The extension chooses the language, compared without case: ".js" means JScript, ".vbs" means
    // VBScript; any other extension is refused before the file's existence is checked.
    if(myFile.Extension.ToUpper() != ".JS" && myFile.Extension.ToUpper() != ".VBS") {
      throw new Exception("Error! Invalide file name: "+NameFile);
    }
    if(myFile.Extension.ToUpper() == ".JS") language = "JScript";
    else if(myFile.Extension.ToUpper() == ".VBS") language = "VBScript";

    if(!myFile.Exists) {
      throw new Exception("Error! Not exist file name: "+NameFile);
    }
    lpszScript = LoadFile(NameFile);
    Ini(language, lpszScript);
  }

/*  Метод Script.Run()
 *    NameProc - имя процедуры, которая вызывается
 *    TypeResult - тип выходного результата:
 *                 "none" - не используется;
 *                 "the same" - как в скрипте;
 *                 "array of real", "array of int", "array of string", "array of bool"
 *    Param - массив входных аргументов
 */
  public object Run(string NameProc, string TypeResult, ref object[] Param)
  {
    object Result = null;
    System.Collections.ArrayList Buffer = new ArrayList();
    IEnumerable ResultArray;

        double[] arr_dbl;
        int[] arr_int;
        String[] arr_str;
        bool[] arr_bool;
        object[] vPar;
        int i;

    try 
    {
      vPar = Param;
      Result = oScr.Run(NameProc, ref vPar);

      // Only COM results that can be enumerated, such as a VBScript array, are converted; other
      // COM objects are returned as is, and plain values are returned unchanged whatever
      // TypeResult is.
      if (Result != null && Result.GetType().FullName == "System.__ComObject") 
      {
        if (Result is System.Collections.IEnumerable) 
        {
          ResultArray = (System.Collections.IEnumerable)Result;
        } 
        else 
        {
           return Result;
        }

        foreach (object o in ResultArray) 
        {
          Buffer.Add(o);
        }

        // "the same", or any name not listed, keeps the COM object as returned.
        switch (TypeResult) 
        {
          case "array of real":
            arr_dbl = new double[Buffer.Count];
            for (i = 0; i < Buffer.Count; i++) 
            {
              // Each element is converted on its own, so mixed numeric types work; the int, string
              // and bool cases use CopyTo, which needs each element to already be that exact type.
              arr_dbl[i] = System.Convert.ToDouble(Buffer[i]);
            }
            Result = arr_dbl;
          break;
          
          case "array of int":
            arr_int = new int[Buffer.Count];
            Buffer.CopyTo(arr_int);
            Result = arr_int;
          break;
          
          case "array of string":
            arr_str = new string[Buffer.Count];
            Buffer.CopyTo(arr_str);
            Result = arr_str;
          break;
          
          case "array of bool":
            arr_bool = new bool[Buffer.Count];
            Buffer.CopyTo(arr_bool);
            Result = arr_bool;
          break;

          case "none":
            Result = null;
          break;

        }

      }
    }
		catch( Exception e )
    {
			throw new Exception( "\n"+e.Message+CreateStrErr() );
    }
    return Result;
  }

  public void Reset()
  {
    oScr.Reset();
  }
  public void Close()
  {
    oScr.Reset();
    oScr = null;
  }
  public void Dispose()
  {
    oScr = null;
  }
}
