using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;

 public class FTP
 {
   private string Host;                   // Хост для подключения к FTP
   private int Port;                      // Порт для подключения к FTP
   private string User;                   // Имя пользователя FTP
   private string Password;               // Пароль пользователя FTP
   private string Error;                  // Строка с ошибками модуля

   public FTP(string Host, int Port, string User, string Password) 
   {
     this.Host = Host;
     this.Port = Port;
     this.User = User;
     this.Password = Password;
     Error = "";
   }

 // Метод для выгрузки файла на сервер
 // Входные аргументы:
 //   - PathFTP - каталог на FTP-сервере, куда загружается файл
 //   - NameFile - полное имя файла для выгрузки
 //
 //  Передача выполняется в двоичном режиме, чтобы файлы не повреждались при выгрузке
   public bool UploadFile(string PathFTP, string NameFile) 
   {
     FileInfo fileInf = new FileInfo(NameFile);
     FtpWebRequest reqFTP;
     string Path = "";
     Error = "";
     // An empty PathFTP uploads to the server's root; otherwise the file keeps its local name
     // inside that folder.
     if(PathFTP == "")
     {
       Path = "ftp://" + Host + ":" + Port.ToString() + "/" + fileInf.Name;
     }
     else
     {
	     Path =("ftp://" + Host + ":" + Port.ToString() + "/" + PathFTP + "/" + fileInf.Name);
     }

     reqFTP = (FtpWebRequest)FtpWebRequest.Create(Path);
     reqFTP.Credentials = new NetworkCredential(User, Password);
     reqFTP.KeepAlive = false;
     reqFTP.Method = "STOR";
     // Binary mode sends the bytes unchanged, and ContentLength is set to the local file size.
     reqFTP.UseBinary = true;
     reqFTP.ContentLength = fileInf.Length;
     int buffLength = 2048;
     byte[] buff = new byte[buffLength];
     int contentLen;

     FileStream fs = fileInf.OpenRead();
     try 
     {
       Stream strm = reqFTP.GetRequestStream();
       contentLen = fs.Read(buff, 0, buffLength);
       while (contentLen != 0) 
       {
        strm.Write(buff, 0, contentLen);
        contentLen = fs.Read(buff, 0, buffLength);
       }
       strm.Close();
       fs.Close();
       return true;
     }
     catch( Exception e )
     {
       Error = e.Message;
       // Закрытие файла и прерывание запроса после ошибки
       fs.Close();
       reqFTP.Abort();
       return false;
     }     
   }

 // Метод для скачивания файла с FTP сервера
 //
 // Входные аргументы:
 //   NameFileFTP - имя файла на FTP сервере
 //   NameFileLocal - имя локального файла для сохранения
   public bool DownloadFile(string NameFileFTP, string NameFileLocal)
   {
     FtpWebRequest request = null;
     string URI = "";
     int bytesRead;
     FileStream newFile = null;

     try 
     {
      Error = "";

      URI = "ftp://" + Host + ":" + Port.ToString() + "/" + NameFileFTP;
      
      request = (FtpWebRequest)FtpWebRequest.Create(URI);
      request.Method = "RETR";
      request.UseBinary = true;
      request.Credentials = new NetworkCredential(User, Password);
      
      FtpWebResponse response = (FtpWebResponse)request.GetResponse();
      Stream responseStream = response.GetResponseStream();
      // Created once the server has answered, so a failed request leaves the local file as it was.
      newFile = new FileStream(NameFileLocal, FileMode.Create);

      int bufferSize = 2048;
      byte[] buffer = new byte[bufferSize];
      bytesRead = responseStream.Read(buffer, 0, bufferSize);
      while(bytesRead > 0)
      {
       newFile.Write(buffer, 0, bytesRead);
       bytesRead = responseStream.Read(buffer, 0, bufferSize);
      }
      responseStream.Close();
      newFile.Close();
      response.Close();
      return true;
     }
     catch( Exception e )
     {
       Error = e.Message;
       // Закрытие файла и прерывание запроса (с его ответом) после ошибки
       if(newFile != null) newFile.Close();
       if(request != null) request.Abort();
       return false;
     }
   }

 // Функция для получения списка файлов и каталогов
 // Входные аргументы:
 //  PathFTP - каталог на FTP сервере
 //  Details - флаг, определяющий, какая информация о файлах и каталогах будет получена.
 //   При значении Details = true определяются, кроме имен файлов и каталогов, также их
 //   размеры, даты и время последних изменений, атрибуты
   public string[] ListDirectory(string PathFTP, bool Details)
   {
     StringBuilder builder = new StringBuilder();
     FtpWebRequest request = null;
     string path = "";
     
     try 
     {
       Error = "";
       if(PathFTP == "")
       { 
        path = "ftp://" + Host + ":" + Port.ToString() + "/";
       }
       else
       {
        path = "ftp://" + Host + ":" + Port.ToString() + "/" + PathFTP;
       }
       request = (FtpWebRequest)FtpWebRequest.Create (path);
       request.UseBinary = true;
       request.Credentials = new NetworkCredential (User, Password);
       if(Details) request.Method = "LIST";
       else request.Method = "NLST";

       WebResponse response = request.GetResponse ();
       StreamReader reader = new StreamReader (response.GetResponseStream(), Encoding.GetEncoding(1251));
       string element = reader.ReadLine();
       while(element != null)
       {
        builder.Append (element);
        builder.Append ("\n");
        element = reader.ReadLine();
       }
       reader.Close();
       response.Close();
       if(builder.Length != 0)
       {
        // Removes only the final '\n', so Split returns no empty element at the end.
        builder.Remove (builder.ToString().LastIndexOf ('\n'), 1);
        return builder.ToString().Split('\n');
       }
       else
       {
        return new string[0];
       }
     }
     catch( Exception e )
     {
       Error = e.Message;
       if(request != null) request.Abort();      // закрытие ответа после ошибки
       return new string[0];
     }

   }
   /// <summary>
   /// Files=true returns the names of files only; false returns folders only. Both come from
   /// parsing a LIST reply.
   /// </summary>
   public string[] ListNameFile(string PathFTP, bool Files)
   {
     FtpWebRequest request = null;
     string[] ret;
     string path = "";
     int dirCount = 0, fileCount = 0;
     
     try 
     {
       Error = "";
       if(PathFTP == "")
       { 
        path = "ftp://" + Host + ":" + Port.ToString() + "/";
       }
       else
       {
        path = "ftp://" + Host + ":" + Port.ToString() + "/" + PathFTP;
       }
       request = (FtpWebRequest)FtpWebRequest.Create (path);
       request.UseBinary = true;
       request.Credentials = new NetworkCredential (User, Password);
       request.Method = "LIST";

       WebResponse response = request.GetResponse ();
       StreamReader reader = new StreamReader (response.GetResponseStream(), Encoding.GetEncoding(1251));
       string FileList = reader.ReadToEnd();
       reader.Close();
       response.Close();
       FileStruct[] fs = GetList(FileList);
       foreach (FileStruct f in fs)
       {
         if(f.IsDirectory) dirCount++;
         else fileCount++;
       }
       // The counts come first so that the result array has exactly the right size, and can be
       // returned empty.
       if(Files)
       {
        ret = new string[fileCount];
        if(fileCount == 0) return ret;
       }
       else
       {
        ret = new string[dirCount];
        if(dirCount == 0) return ret;
       }
       int j = 0;
       for (int i = 0; i < fs.Length; i++)
       {
        if(Files && !fs[i].IsDirectory) 
        {
          ret[j++] = fs[i].Name;
        }
        else if(!Files && fs[i].IsDirectory)
        {
          ret[j++] = fs[i].Name;
        }
       }
       return ret;
     }
     catch( Exception e )
     {
       Error = e.Message;
       if(request != null) request.Abort();      // закрытие ответа после ошибки
       return new string[0];
     }
   }

 // Метод для получения списка файлов с сервера
 // Входные аргументы
 // datastring - список, полученый с сервера в методе ListNameFile
 // возвращает список файлов с их полными атрибутами
   private FileStruct[] GetList(string datastring)
   {
     List<FileStruct> myListArray = new List<FileStruct>();
     string[] dataRecords = datastring.Split('\n');
     // The style is taken from the first line that matches; if none match, Unknown drops every
     // line and the list comes back empty.
     FileListStyle _directoryListStyle = GuessFileListStyle(dataRecords);
     foreach(string s in dataRecords)
     {
       if(_directoryListStyle != FileListStyle.Unknown && s != "")
       {
         FileStruct f = new FileStruct();
         f.Name =  "..";
         switch (_directoryListStyle)
         {
           case FileListStyle.UnixStyle:
             f = ParseFileStructFromUnixStyleRecord(s);
             break;
           case FileListStyle.WindowsStyle:
             f = ParseFileStructFromWindowsStyleRecord(s);
             break;
         }
         // "." and "..", and the empty Name of a "total" line, are left out.
         if(!(f.Name == "." || f.Name == ".." || f.Name == ""))
         {
           myListArray.Add(f);
         }
       }
     }
     return myListArray.ToArray();
   }

 // Разбор строки списка файлов в формате Unix в структуру FileStruct
 //  Входной аргумент
 //   Record - строка, полученная из FileList
 //
 //  Возвращает заполненую структуру
     private FileStruct ParseFileStructFromUnixStyleRecord(string Record)
     {
       FileStruct f = new FileStruct();
       string processstr = Record.Trim();
       if(processstr.ToLower().StartsWith("total "))
       {
         f.Name = "";
         return f;
       }
       // First 9 characters, e.g. "drwxr-xr-x"; the first one is 'd' for a folder. Parsing resumes
       // after position 11.
       f.Flags = processstr.Substring(0, 9);
       f.IsDirectory = (f.Flags[0] == 'd');
       processstr = (processstr.Substring(11)).Trim();
       _cutSubstringFromStringWithTrim(ref processstr, ' ', 0);
       f.Owner = _cutSubstringFromStringWithTrim(ref processstr, ' ', 0);
       f.Group = _cutSubstringFromStringWithTrim(ref processstr, ' ', 0);
       _cutSubstringFromStringWithTrim(ref processstr, ' ', 0);
       try
       {
         // Takes the date text, e.g. "Mar  5 14:07", from 8 characters ahead to the next space. If
         // it fails to parse, the current time is used.
         f.CreateTime =  DateTime.Parse(_cutSubstringFromStringWithTrim(ref processstr, ' ', 8));
       }
       catch
       {
         f.CreateTime = DateTime.Now;
       }
       // Names that contain spaces are returned inside double quotes.
       if(processstr.IndexOf(" ") > 0)
       {
         f.Name = "\"" + processstr + "\"";
       }
       else
       {
         f.Name = processstr;
       }
       return f;
     }

 // Разбор строки списка файлов в формате Windows в структуру FileStruct
 //  Входной аргумент
 //   Record - строка, полученная из FileList
 //
 //  Возвращает заполненую структуру
     private FileStruct ParseFileStructFromWindowsStyleRecord(string Record)
     {
       FileStruct f = new FileStruct();
       string processstr = Record.Trim();
       // Fixed columns: "MM-dd-yy", then a 7-character time such as "02:30PM".
       string dateStr = processstr.Substring(0, 8);
       processstr = (processstr.Substring(8, processstr.Length - 8)).Trim();
       string timeStr = processstr.Substring(0, 7);
       processstr = (processstr.Substring(7, processstr.Length - 7)).Trim();
       try
       {
         f.CreateTime =  DateTime.Parse(dateStr + " " + timeStr);
       }
       catch
       {
         f.CreateTime = DateTime.Now;
       }
       if(processstr.Substring(0, 5) == "<DIR>")
       {
         f.IsDirectory = true;
         processstr = (processstr.Substring(5, processstr.Length - 5)).Trim();
       }
       else
       {                           
         // For files, the first field is the size; the rest make up the name, put in quotes when
         // there is more than one word.
         string[] strTemp = processstr.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);

	       if (strTemp.Length > 2)
	       {
		       processstr = "";
     		 for (int i = 1; i < strTemp.Length; i++)
		       {
			       processstr += strTemp[i] + " ";
		       }
		       processstr = "\"" + processstr.Trim() + "\"";
		     }
	       else
	       {
         	processstr = strTemp[1].Trim();
     	 }

         f.IsDirectory = false;
       }
       f.Name = processstr;
       return f;
     }

 // Метод для определения формата, в котором сервер сформировал список
 // Входные аргументы
 // recordList - переменная типа string[]. Список, полученный с сервера и разбитый построчно 
  public FileListStyle GuessFileListStyle(string[] recordList)
  {
      foreach (string s in recordList)
      {
        // Unix style is detected by the permission mask in the first 10 characters, e.g.
        // "-rw-r--r--"; Windows style by a date such as "03-05-21".
        if(s.Length > 10 && System.Text.RegularExpressions.Regex.IsMatch(s.Substring(0, 10), "(-|d)(-|r)(-|w)(-|x)(-|r)(-|w)(-|x)(-|r)(-|w)(-|x)"))
          return FileListStyle.UnixStyle;
        if(s.Length > 8 && System.Text.RegularExpressions.Regex.IsMatch(s.Substring(0, 8), "[0-9][0-9]-[0-9][0-9]-[0-9][0-9]"))
          return FileListStyle.WindowsStyle;
      }
      return FileListStyle.Unknown;
  }

 // Функция возвращает подстроку из общей строки до определенного символа, 
 // возвращая при этом обрезанный исходный материал 
   private string _cutSubstringFromStringWithTrim(ref string s, char c, int startIndex)
   {
     int pos1 = s.IndexOf(c, startIndex);
     string retString = s.Substring(0, pos1);
     s = (s.Substring(pos1)).Trim();
     return retString;
   }
   public string Err
   {
    get { return Error; }
   }
 }

 // Формат списка файлов, полученного с сервера
 public enum FileListStyle { UnixStyle, WindowsStyle, Unknown }

 // Описание файла или каталога из списка сервера
 public struct FileStruct
 {
   public string Flags;
   public string Owner;
   public string Group;
   public bool IsDirectory;
   public DateTime CreateTime;
   public string Name;
 }
