/*
 * Runs a script file named on the command line: its extension decides how the text reaches the
 * Scanner, and a Parser then parses it, waits and saves a log next to the source. A .alf file is
 * recoded from code page 1251 into a temporary UTF-8 .alfa copy that is deleted afterwards, a
 * .alfa file is read directly, and a .alfc file is DES-decrypted into memory. The static fields
 * are shared with the Ctrl+C handler so that it can flush the parser's log and remove the
 * temporary copy. Main returns 1 for argument errors and otherwise the parser's result code, which
 * is forced to be non-zero after an exception.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;

namespace Alfa
{
    class Program
    {
        public enum TypeFileSource {Win1251, UTF8, UTF8Crypt};
        /// <summary>
        /// Static, like parser and sDestName, so that BreakProg, which runs outside Main, can reach
        /// it.
        /// </summary>
        private static TypeFileSource TypeFile;		// Тип файла
        private static Parser parser = null;
        /// <summary>
        /// Path of the temporary UTF-8 copy; it is set and deleted only in the Win1251 case.
        /// </summary>
        private static string sDestName = "";

        private static int Main(string[] args)
        {
            int Res = 0;
            string sLogName = "";
            string pathIn = "";
            string sExtension = "";
            // Default key for .alfc input, replaced only by a valid -ck: argument.
            string sCryptKey = "CHANGEME";

            Scanner Scan = null;
            MemoryStream Mem = null;

            // Must run before Encoding.GetEncoding(1251) is used in CreateEncodingFile and
            // ObjFile, because code pages beyond the built-in ones exist only once this provider
            // is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);     // кодировки 1251, 20866

            Console.BackgroundColor = ConsoleColor.DarkBlue;
            Console.ForegroundColor = ConsoleColor.White;
            Console.TreatControlCAsInput = false;							// первоначальная установка
            Console.CancelKeyPress += new ConsoleCancelEventHandler(BreakProg);		// установка обработчика Ctrl+C
            Console.Clear();

            Console.WriteLine("________________________________ ");
            Console.WriteLine("Alfa v1.4 (CYRENOR, September 2009)  ");
            Console.WriteLine("");

            // Проверка наличия параметров в строке запуска 
            if (args.Length < 1)
            {
                // With no argument the usage is printed and the exit code is 1; the key option
                // applies only to .alfc files.
                Console.WriteLine("Syntax : alfa <source_file>.alf  |");
                Console.WriteLine("              <source_file>.alfa |");
                Console.WriteLine("              <source_file>.alfc [-ck:<CryptKey>]");
                return 1;
            }

            FileInfo Fi = new FileInfo(args[0]);
            // Upper-casing makes the match case-insensitive, so 'Run.Alfc' gives '.ALFC'; any
            // other extension, or none, ends the run with 1.
            sExtension = Fi.Extension.ToUpper();
            switch (sExtension)
            {
                case ".ALF" : TypeFile = TypeFileSource.Win1251;	break;
                case ".ALFA" : TypeFile = TypeFileSource.UTF8;		break;
                case ".ALFC" : TypeFile = TypeFileSource.UTF8Crypt;	break;
                default :
                    Console.WriteLine("Error! Invalide file name: " + args[0]);
                    return 1;
            }

            // Existence is checked after the extension, so an unknown extension is reported even
            // for a missing file.
            if (!Fi.Exists)
            {
                Console.WriteLine("Error! Not exist file name: " + args[0]);
                return 1;
            }

            pathIn = args[0];
            // The log goes beside the source with the extension replaced, e.g. 'run.alfc' becomes
            // 'run.log'.
            sLogName = Path.ChangeExtension(pathIn, ".log");

            try
            {
                switch (TypeFile)
                {
                    case TypeFileSource.Win1251 :	// Необходимо заранее перекодировать файл
                                                    // The recoded copy sits beside the source ('run.alf'
                                                    // gives 'run.alfa') and overwrites any file of that
                                                    // name. It is deleted after parsing, in the catch
                                                    // block and in BreakProg.
                                                    sDestName = Path.ChangeExtension(pathIn, ".alfa");
                                                    CreateEncodingFile(pathIn, sDestName);
                                                    Scan = new Scanner(sDestName);
                                                    break;
                    case TypeFileSource.UTF8 :		// Этап чтения и парсинга файла
                                                    Scan = new Scanner(pathIn);
                                                    break;
                    // The key is looked for in the second argument only; when there is no second
                    // argument, or it lacks '-ck:', the default key stays.
                    case TypeFileSource.UTF8Crypt : if (args.Length >= 2)
                                                    {
                                                        if (args[1].IndexOf("-ck:") >= 0)
                                                        {
                                                            // Everything after the first four characters is
                                                            // taken, so '-ck:ABCDEFGH' yields 'ABCDEFGH'. The
                                                            // key must have exactly 8 characters, which
                                                            // DecryptFile turns into the 8 bytes of a DES key.
                                                            sCryptKey = args[1].Substring(4);
                                                            if (sCryptKey.Length != 8)
                                                            {
                                                                Console.WriteLine("Error! Incorrect length of a key: " + args[1]);
                                                                return 1;
                                                            }
                                                        }
                                                    }
                                                    // The decrypted text exists only in memory; the same
                                                    // stream is also handed to the parser below.
                                                    Mem = new MemoryStream(); 
                                                    DecryptFile(pathIn, sCryptKey, ref Mem);
                                                    Scan = new Scanner(Mem);
                                                    break;
                }

                // Properties are filled in before Parse. Parse, OutWaitExit and LogSaveToFile then
                // run in that order, so the log is saved after the wait.
                parser = new Parser(Scan);
                if (TypeFile == TypeFileSource.UTF8Crypt)
                {
                    parser.Mem = Mem;
                    parser.FCrypt = true;
                }
                parser.Args = args;
                parser.NameFileLog = sLogName;
                parser.NameFileSrc = pathIn;
                parser.Parse();
                parser.OutWaitExit();
                parser.LogSaveToFile();
                // Parser.Result is static, so the catch block reads it the same way after a
                // failure.
                Res = Parser.Result;
                if (TypeFile == TypeFileSource.Win1251)
                    File.Delete(sDestName);

                return Res;
            }
            catch (Exception r)
            {
                // Cleanup repeats the success path here, because an exception from Parse skips the
                // deletion there.
                Res = Parser.Result;
                if (TypeFile == TypeFileSource.Win1251)
                    File.Delete(sDestName);
                // Only a non-empty message is printed. Exceptions rethrown by CreateEncodingFile
                // and DecryptFile arrive here carrying only the original message.
                if (r.Message != null && r.Message != "")
                    Console.WriteLine("Error! " + r.Message);
                // When Parser.FKey is set, the console waits for a key so that the error stays
                // visible.
                if (Parser.FKey)
                {
                    Console.WriteLine("");
                    Console.Write("Press any key ... ");
                    Console.ReadKey(true);
                }
                // A zero result after an exception becomes 1, so a failed run never exits with
                // success.
                if (Res == 0)
                    return 1;
                else
                    return Res;
            }
        }

        /// <summary>
        /// Ctrl+C handler registered in Main. With Cancel false the process ends once the handler
        /// returns, so the log is written and the temporary copy removed here first. parser is
        /// still null if Ctrl+C comes before the Parser is built.
        /// </summary>
        protected static void BreakProg(object Sender, ConsoleCancelEventArgs args)
        {
            string sMes = "Внимание! Прекращение выполнения программы по команде CTRL+C";
            args.Cancel = false;

            Console.WriteLine(sMes);
            if (parser != null)
            {
                parser.OutLog(sMes, false);
                parser.OutWaitExit();
                parser.LogSaveToFile();
            }
            if (TypeFile == TypeFileSource.Win1251)
                File.Delete(sDestName);
        }

        // Перекодирование файла
        private static void CreateEncodingFile(string SrcFile, string DestFile)
        {
            using StreamReader sr = new StreamReader(SrcFile, Encoding.GetEncoding(1251));     // закрываются и после ошибки
            using StreamWriter sw = new StreamWriter(DestFile, false, Encoding.UTF8);
            string sLine = "";

            try
            {
                // The copy is made line by line: ReadLine drops each line ending and WriteLine
                // appends Environment.NewLine, so the last line always ends with a newline. The
                // UTF-8 writer also puts a byte order mark at the start of the new file.
                while ((sLine = sr.ReadLine()) != null)
                {
                    sw.WriteLine(sLine);
                }

                // If reading or writing throws, the using declarations still dispose both streams
                // on the way out.
                sr.Close();
                sw.Close();
            }
            catch (Exception r)
            {
                // Rethrown as a plain Exception that keeps only the message, which Main prints
                // after 'Error! '.
                throw new Exception(r.Message);
            }
        }

        // Декодирование файла
        private static void DecryptFile(string SourceFile, string CryptoKey, ref MemoryStream Mem)
        {
            try
            {
                // The whole file is decrypted with DES into Mem as UTF-8 text. The 8-character key
                // becomes 8 ASCII bytes, and the same bytes serve as the IV, so the file must have
                // been encrypted with that key and IV using the provider's default CBC mode and
                // PKCS7 padding.
                DESCryptoServiceProvider desProvider = new DESCryptoServiceProvider();
                // Установка ключа
				desProvider.Key = Encoding.ASCII.GetBytes(CryptoKey);
				desProvider.IV = desProvider.Key;

                // Вызов конструктора FileStream для открытия файла
                using FileStream fileStreamIn = new FileStream(SourceFile, FileMode.Open, FileAccess.Read);     // закрывается и после ошибки

                // Создание DES дешифратора.
                ICryptoTransform desDecrypt = desProvider.CreateDecryptor();
                // Создание объекта CryptoStream для чтения через поток
                using CryptoStream cryptStreamIn = new CryptoStream(fileStreamIn, desDecrypt, CryptoStreamMode.Read);

                // Вывод дешифрованного текста в поток в памяти
                StreamWriter sw = new StreamWriter(Mem, Encoding.UTF8);

                // Считывает поток и выводит результат в памяти
                sw.Write((new StreamReader(cryptStreamIn)).ReadToEnd());
                // The writer is flushed rather than disposed, because disposing it would close
                // Mem, which Main passes on to the Scanner and the parser. The writer starts at
                // Mem's position 0, writes a UTF-8 byte order mark and leaves the position at the
                // end.
                sw.Flush();
            }
            catch (Exception e)
            {
                // As in CreateEncodingFile, only the message of a failure, such as a decryption
                // error, reaches Main.
                throw new Exception(e.Message);
            }
        }
    }
}
