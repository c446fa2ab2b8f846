/*
 * Runs the built CryptFile and alfa programs as separate processes in a temporary directory
 * through Run, then checks their exit codes, console output, log files and the files they leave.
 * Src is the shared script: it prints "Привет" followed by the count in Args and exits with code
 * 7, so the exit code and the printed count show that the script really ran. CryptFile turns a
 * .alf source into .alfa and .alfc files, and with a key such as Key12345 it encrypts .alfa into
 * .alfc and back again; alfa runs all three kinds.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Alfa.Tests
{
    // Задачи программ alfa и CryptFile, запущенных как пользователем
    public class ProgramTests
    {
        private const string Src = "string s;\ns = \"Привет\";\nOut(s + \" \" + Len(Args));\nExit(7);\n";

        [Fact]
        public void CryptFileEncryptsAndDecrypts()
        {
            using (Run r = new Run())
            {
                // The source is written in code page 1251 but read back with the default reader,
                // so the equality also shows how .alfa is encoded.
                File.WriteAllText(r.PathOf("c.alf"), Src, Encoding.GetEncoding(1251));
                Assert.Equal(0, r.Exec("CryptFile", "c.alf").Code);
                Assert.Equal(Src, File.ReadAllText(r.PathOf("c.alfa")));
                // Deleting .alfa shows that the next call rebuilds it from the .alfc made by the
                // first call.
                File.Delete(r.PathOf("c.alfa"));
                Assert.Equal(0, r.Exec("CryptFile", "c.alfc").Code);
                Assert.Equal(Src, File.ReadAllText(r.PathOf("c.alfa")));

                // With a key, .alfa is encrypted into .alfc; decrypting with the same key must
                // give back the original text.
                Assert.Equal(0, r.Exec("CryptFile", "c.alfa", "Key12345").Code);
                File.Delete(r.PathOf("c.alfa"));
                Assert.Equal(0, r.Exec("CryptFile", "c.alfc", "Key12345").Code);
                Assert.Equal(Src, File.ReadAllText(r.PathOf("c.alfa")));
            }
        }

        [Fact]
        public void CryptFileRefusesBadInput()
        {
            using (Run r = new Run())
            {
                r.Write("c.txt", Src);
                r.Write("c.alfa", Src);
                Assert.Equal((1, true), Says(r.Exec("CryptFile", "c.txt"), "Invalide file name"));
                Assert.Equal((1, true), Says(r.Exec("CryptFile", "none.alf"), "Not exist file name"));
                // A five-character key is refused before any .alfc is written, as the next assert
                // checks.
                Assert.Equal((1, true), Says(r.Exec("CryptFile", "c.alfa", "short"), "Incorrect length of a CryptoKey: 5"));
                Assert.False(File.Exists(r.PathOf("c.alfc")));
                r.Exec("CryptFile", "c.alfa", "Key12345");
                // Decrypting with a different key fails in the cipher's padding check, and the
                // existing .alfa must be left unchanged.
                Assert.Equal((1, true), Says(r.Exec("CryptFile", "c.alfc", "Wrong123"), "Error! Padding is invalid"));
                Assert.Equal(Src, File.ReadAllText(r.PathOf("c.alfa")));
            }
        }

        /// <summary>
        /// Pairs the exit code with whether the output contains sMes, so one Assert.Equal checks
        /// both.
        /// </summary>
        private static (int, bool) Says((int Code, string Out) Res, string sMes) { return (Res.Code, Res.Out.Contains(sMes)); }

        [Fact]
        public void AlfaRunsEachKindOfScript()
        {
            using (Run r = new Run())
            {
                File.WriteAllText(r.PathOf("c.alf"), Src, Encoding.GetEncoding(1251));
                // Len(Args) counts the script name as well as the extra argument, so "c.alf x"
                // prints "Привет 2". The output is also copied to c.log beside the script, under a
                // header that names the file, and running a .alf file must not leave a .alfa
                // behind.
                var Res = r.Exec("alfa", "c.alf", "x");
                Assert.Equal((7, true), (Res.Code, Res.Out.Contains("Привет 2")));
                Assert.Contains("Привет 2", r.Read("c.log"));
                Assert.Contains("Alfa v1.4: c.alf", r.Read("c.log"));
                Assert.False(File.Exists(r.PathOf("c.alfa")));

                r.Exec("CryptFile", "c.alf");
                Assert.Equal(7, r.Exec("alfa", "c.alfa").Code);
                // Without extra arguments the count is 1; with -ck:Key12345 it is 2, so the key
                // option is counted in Args too.
                Assert.Equal((7, true), Says(r.Exec("alfa", "c.alfc"), "Привет 1"));
                r.Exec("CryptFile", "c.alfa", "Key12345");
                Assert.Equal((7, true), Says(r.Exec("alfa", "c.alfc", "-ck:Key12345"), "Привет 2"));
                Assert.Equal((1, true), Says(r.Exec("alfa", "c.alfc", "-ck:Key"), "Incorrect length of a key"));
                // The extension is refused even though no c.txt exists in this directory.
                Assert.Equal((1, true), Says(r.Exec("alfa", "c.txt"), "Invalide file name"));
            }
        }

        [Fact]
        public void AlfaReportsErrorsWithPosition()
        {
            using (Run r = new Run())
            {
                var Res = r.Alfa("int i;\ni = 1\nOut(i);");
                Assert.Equal(1, Res.Code);
                Assert.Contains("Error! Error (line 3, col 1): Syntax error: \";\" expected, not \"Out\"", Res.Out);
                Assert.Contains("Error (line 3, col 1): Syntax error", Res.Log);

                // Column 9 is where the divisor 0 stands in "i = 1 / 0;". Output printed before
                // the error is kept and nothing after it runs.
                Res = r.Alfa("int i;\nOut(\"before\");\ni = 1 / 0;\nOut(\"after\");");
                Assert.Equal(new[] { "before", "Error! Error (line 3, col 9): Attempted to divide by zero." }, Res.Out);
                // The log separates lines with \r\n.
                Assert.Contains("before\r\nError (line 3, col 9): Attempted to divide by zero.", Res.Log);
            }
        }

        [Fact]
        public void AlfaSavesLogOnCtrlC()
        {
            using (Run r = new Run())
            {
                r.Write("t.alfa", "int i;\nOut(\"started\");\nwhile (true) i = i + 1;");
                Process p = r.Start("alfa", "t.alfa");
                // Waiting for "started" makes sure the signal arrives while the endless loop runs,
                // not during start-up.
                while (p.StandardOutput.ReadLine() != "started") { }
                // kill -INT sends the signal CTRL+C raises in a terminal; alfa must exit within 10
                // seconds and write its message to t.log after the earlier output.
                Process.Start("kill", "-INT " + p.Id).WaitForExit();
                Assert.True(p.WaitForExit(10000));
                Assert.Contains("started\r\nВнимание! Прекращение выполнения программы по команде CTRL+C", r.Read("t.log"));
            }
        }

        [Fact]
        public void WaitKeyWaitsAfterAnError()
        {
            using (Run r = new Run())
            {
                r.Write("t.alfa", "WaitKey(true);\nint i; i = 1 / 0;");
                // script -qec runs alfa inside a pseudo-terminal so that WaitKey has a console; -e
                // makes script return alfa's exit code, which is checked below.
                ProcessStartInfo Info = new ProcessStartInfo("script", "-qec \"dotnet " + System.AppContext.BaseDirectory + "alfa.dll t.alfa\" /dev/null")
                                            { WorkingDirectory = r.Dir, RedirectStandardInput = true, RedirectStandardOutput = true };
                Process p = Process.Start(Info);
                string sOut = "";
                // Reads one character at a time and stops at the prompt or at end of stream, where
                // Read returns -1.
                for (int c = 0; c >= 0 && !sOut.Contains("Press any key ..."); c = p.StandardOutput.Read()) sOut += (char)c;
                Assert.Contains("Attempted to divide by zero.", sOut);
                // Still running after 500 ms shows that alfa waits for a key after the error; one
                // keystroke must then end it with code 1.
                Assert.False(p.WaitForExit(500));
                p.StandardInput.Write("x");
                p.StandardInput.Flush();
                Assert.True(p.WaitForExit(10000));
                Assert.Equal(1, p.ExitCode);
            }
        }
    }
}
