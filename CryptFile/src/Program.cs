using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CryptFile
{
  class Program
  {
    public enum TypeFileSource
      {
        Win1251     = 0,
        UTF8        = 1
      , UTF8Crypt   = 2
      }

    static int Main(string[] args)
    {
      string SourceFile  ="";
      string DestFile    ="";
      string _extension  ="";
      string CryptoKey   ="CHANGEME";
      TypeFileSource typeFileSource;
      int    ret_code        =0;

      Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            
      Console.BackgroundColor = ConsoleColor.DarkBlue;
      Console.ForegroundColor = ConsoleColor.White;
      Console.Clear();

      Console.WriteLine("___________________ ");
      Console.WriteLine("CryptFile v1.0 CYRENOR  ");
      Console.WriteLine("");

      if ( args.Length < 1 )
      {
        Console.WriteLine("Syntax : CryptFile <source_file.alf>  [<CryptKey>] |");
        Console.WriteLine("                   <source_file.alfa> [<CryptKey>] |");
        Console.WriteLine("                   <source_file.alfc> [<CryptKey>]");
        return 1;
      }

      FileInfo fi = new FileInfo(args[0]);
      _extension = fi.Extension.ToUpper();

      switch (_extension)
      {
      case ".ALF" :
        typeFileSource = TypeFileSource.Win1251;
        break;
      case ".ALFA":
        typeFileSource = TypeFileSource.UTF8;
        break;
      case ".ALFC":
        typeFileSource = TypeFileSource.UTF8Crypt;
        break;
      default:
        Console.WriteLine("Error! Invalide file name: " + args[0]);
        return 1;
      }

      if ( !fi.Exists )
      {
        Console.WriteLine("Error! Not exist file name: " + args[0]);
        return 1;
      }

      SourceFile = args[0];

      if( args.Length == 2 )
      {
        CryptoKey = args[1];
        if ( CryptoKey.Length != 8 )
        {
          Console.WriteLine("Error! Incorrect length of a CryptoKey: " + CryptoKey.Length);
          return 1;
        }
      }

      try
      {
        switch (typeFileSource)
        {
        case TypeFileSource.Win1251:
          DestFile = System.IO.Path.ChangeExtension(SourceFile, ".alfa");
          CreateEncodingFile(SourceFile, DestFile);

          SourceFile = DestFile;
          DestFile   = System.IO.Path.ChangeExtension(SourceFile, ".alfc");
          if( !EncryptFile(SourceFile, DestFile, CryptoKey) )
            ret_code   = 1;
          break;
        case TypeFileSource.UTF8:
          DestFile   = System.IO.Path.ChangeExtension(SourceFile, ".alfc");
          if( !EncryptFile(SourceFile, DestFile, CryptoKey) )
            ret_code   = 1;
          break;
        case TypeFileSource.UTF8Crypt:
          DestFile   = System.IO.Path.ChangeExtension(SourceFile, ".alfa");
          if( !DecryptFile(SourceFile, DestFile, CryptoKey) )
            ret_code   = 1;
          break;
        default:
            break;
        }
        return ret_code;
      }
      catch( Exception err )
      {
        if( err.Message != null &&  err.Message != "" )
          Console.WriteLine("Error! " + err.Message);
        Console.WriteLine("");
        Console.WriteLine("Press any key ...");
        if( !Console.IsInputRedirected )       // without a console there is no key to wait for
          Console.ReadKey();
        return 1;
      }
    }
    
    static void CreateEncodingFile(String SrcFile, String DestFile)
    {
      // Both are closed after an error too
      using StreamReader sr = new StreamReader(SrcFile, System.Text.Encoding.GetEncoding(1251));
      using StreamWriter sw = new StreamWriter(DestFile, false, System.Text.Encoding.UTF8);

      String s="";

      try
      {
        while( (s = sr.ReadLine()) != null )
        {
          sw.WriteLine(s);
        }
        sr.Close();
        sw.Close();
      }
      catch (Exception e)
      {
        throw new Exception(e.Message);
      }

    }
    
    static bool EncryptFile(string SourceFile, string DestinFile, string CryptoKey)
    {
      // Create a DES cryptoservice provider; the key also serves as the initialization vector
      try
      {
        DESCryptoServiceProvider dsp = new DESCryptoServiceProvider();
        dsp.Key = Encoding.ASCII.GetBytes(CryptoKey);
        dsp.IV  = dsp.Key;

        // Create encryptor
        ICryptoTransform encryptor = dsp.CreateEncryptor();

        // Create file steams to read and make the encrypted file; they are closed after an error too
        using FileStream fin1 = new FileStream(SourceFile, FileMode.Open, FileAccess.Read);
        using FileStream fout1   = new FileStream(DestinFile, FileMode.Create, FileAccess.Write);

        // Create the crypto stream using a CryptoStreamMode.Write
        using CryptoStream cryptostream = new System.Security.Cryptography.CryptoStream(fout1, encryptor, System.Security.Cryptography.CryptoStreamMode.Write);

        // Read the file to encrypt
        byte[] data = new byte[fin1.Length];
        fin1.Read(data, 0, data.Length);

        // Write the encrypted data to the cryptostream
        cryptostream.Write(data, 0, data.Length);

        // Close crypto stream to flush contents
        cryptostream.Close();

        // Close the file streams
        fin1.Close();
        fout1.Close();

        return true;
      }
      catch (Exception err)
      {
        Console.WriteLine("Error! " + err.Message);
        Console.WriteLine("");
        Console.WriteLine("Press any key ...");
        if( !Console.IsInputRedirected )       // without a console there is no key to wait for
          Console.ReadKey();
        return false;
      }
    }
  
    private static bool DecryptFile(string SourceFile, string DestFile, string CryptoKey)
    {
      try
      {
        DESCryptoServiceProvider dsp = new DESCryptoServiceProvider();
        dsp.Key = Encoding.ASCII.GetBytes(CryptoKey);
        dsp.IV  = dsp.Key;

        // Create file stream to read the encrypted file back; the streams are closed after an error too
        using FileStream fin2 = new FileStream(SourceFile, FileMode.Open, FileAccess.Read);

        // Create decryptor
        ICryptoTransform decryptor = dsp.CreateDecryptor();

        // Create the crypto stream that transforms the file stream using CryptoStreamMode.Read
        using CryptoStream cs2 = new CryptoStream(fin2, decryptor, CryptoStreamMode.Read);

        // Read the decrypted file from the crypto stream; the destination is created only after a
        // whole read, so a wrong key leaves an existing file as it was
        using StreamReader reader2 = new StreamReader(cs2);
        string text = reader2.ReadToEnd();
        using StreamWriter writer2 = new StreamWriter(DestFile);

        writer2.Write(text);
        writer2.Flush();
        writer2.Close();
        return true;
      }
      catch (Exception err)
      {
        Console.WriteLine("Error! " + err.Message);
        Console.WriteLine("");
        Console.WriteLine("Press any key ...");
        if( !Console.IsInputRedirected )       // without a console there is no key to wait for
          Console.ReadKey();
        return false;
      }
    }
  }
}
