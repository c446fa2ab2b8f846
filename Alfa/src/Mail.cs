using System;
using System.Text;
using System.Net;
using System.Net.Mail;

/// <summary>
/// Holds one message and SMTP client, so a single sender and recipient are set once in the
/// constructor and then reused by each MailSend.
/// </summary>
public class Mail
{
  private SmtpClient Client;
  private MailMessage Message;
  private string Error;

//  Создает объект для отправки e-mail
//  
//  Входные параметры:
//    Host - имя SMTP-сервера, из которого будет отправляться почта
//    Port - порт, через который будет отправляться почта
//    User - имя пользователя почтового ящика
//    Password - пароль для доступа к почтовому ящику
//    From - почтовый адрес отправителя (адрес,имя)
//    To - почтовый адрес получателя (адрес,имя)
//    CC - почтовый адрес получателя копии сообщения
  public Mail( string Host, int Port, string User, string Password, string From, string To, string CC )
  {
    int n=0;
    MailAddress AFrom, ATo;

    Client = new SmtpClient( Host, Port );
    Client.Credentials = new NetworkCredential( User, Password );
    
    // The text after the first comma is the display name, encoded with code page 20866; without a
    // comma the whole text is taken as the address.
    n = From.IndexOf(',');
    if(n >= 0)
    {
      AFrom = new MailAddress( From.Substring(0,n), From.Substring(n + 1), Encoding.GetEncoding(20866));
    }
    else
    {
      AFrom = new MailAddress( From );
    }
    n = To.IndexOf(',');
    if(n >= 0)
    {
      ATo = new MailAddress( To.Substring(0,n), To.Substring(n+1), Encoding.GetEncoding(20866) );
    }
    else
    {
      ATo = new MailAddress( To );
    }
    Message = new MailMessage ( AFrom, ATo );
    // The CC text goes to MailAddressCollection.Add, which also accepts a comma-separated list.
    if(!String.IsNullOrEmpty(CC))
    {
      Message.CC.Add( CC );
    }
    Error = "";
  }

  
 // Отправка e-mail
 //
 //  Входные параметры:
 //    Subject - тема письма
 //    Body - текст сообщения
 //    AttachFile - путь+имя файла вложения
 //
 //  Возвращает true при успешной отправке, иначе false (текст ошибки в Err)
    public bool MailSend( string Subject, string Body, string AttachFile )
    {
        Attachment Data = new Attachment( AttachFile, "text/plain" );

        Error = "";
        Message.Subject = Subject;
        Message.Body = Body;
        Message.Attachments.Add( Data );
        try 
        { 
          Client.Send( Message );
        }
        catch( Exception e )
        { 
          Error = e.Message;
          return false;
        }
        finally
        {
          // The attachment is cleared and its file closed after every send, so the next one carries only its own.
          Message.Attachments.Clear();
          Data.Dispose();
        }
        return true;
    }

    public void MailClose()
    {
      Client = null;
      Message.Dispose();
      Message = null;
    }

    public string Err
    {
        get { return Error; }
    }
}
