using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Alfa.Tests
{
    // Запуск программ так, как их запускает пользователь: dotnet alfa.dll <файл> в своем каталоге
    public class Run : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("alfa").FullName;

        /// <summary>
        /// Registers the code-page provider once, so that Encoding.GetEncoding(1251) works both
        /// here and in the tests.
        /// </summary>
        static Run() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }

        public string PathOf(string sName) { return Path.Combine(Dir, sName); }

        /// <summary>
        /// Writes with the default UTF-8 encoding, while Read decodes code page 1251, the encoding
        /// of the logs alfa writes.
        /// </summary>
        public void Write(string sName, string sText) { File.WriteAllText(PathOf(sName), sText); }

        public string Read(string sName) { return File.ReadAllText(PathOf(sName), Encoding.GetEncoding(1251)); }

        public Process Start(string sProgram, params string[] Args)
        {
            ProcessStartInfo Info = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardInput = true };
            // ArgumentList passes each argument as it stands, without quoting. The .dll comes from
            // the test output directory, while the working directory is Dir, so relative script
            // names resolve there.
            Info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, sProgram + ".dll"));
            foreach (string s in Args) Info.ArgumentList.Add(s);
            return Process.Start(Info);
        }

        public (int Code, string Out) Exec(string sProgram, params string[] Args)
        {
            Process p = Start(sProgram, Args);
            // Reading all of the output before WaitForExit stops a full pipe from blocking the
            // child.
            string sOut = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, sOut);
        }

        // Скрипт t.alfa: код возврата, строки вывода после заголовка и журнал
        public (int Code, string[] Out, string Log) Alfa(string sText, params string[] Args)
        {
            Write("t.alfa", sText);
            var r = Exec("alfa", new[] { "t.alfa" }.Concat(Args).ToArray());
            // Drops the first three output lines (the header), each trailing \r and every blank
            // line, so the output "h1\nh2\nh3\nbefore\r\n" gives ["before"].
            return (r.Code, r.Out.Split('\n').Skip(3).Select(s => s.TrimEnd('\r')).Where(s => s != "").ToArray(), Read("t.log"));
        }

        // Последняя строка вывода скрипта, закончившегося ошибкой
        public static string Error(string sText)
        {
            using (Run r = new Run())
            {
                var Res = r.Alfa(sText);
                Xunit.Assert.Equal(1, Res.Code);
                // After a failed run, the last output line carries the error message.
                return Res.Out[Res.Out.Length - 1];
            }
        }

        // Вывод скрипта одной строкой через "|"
        public string Out(string sText) { return string.Join("|", Alfa(sText).Out); }

        // Сервер на 127.0.0.1 (python3), пока не освобожден
        public class Server : IDisposable
        {
            public readonly int Port;
            private readonly Process Proc;
            private readonly StringBuilder Output = new StringBuilder();

            public Server(string sArgs, int Port = 0)
            {
                // Port 0 means a free port is picked; every "PORT" in sArgs is replaced with the
                // chosen number.
                this.Port = Port == 0 ? FreePort() : Port;
                // The -u option turns off python's output buffering, so lines reach Output as they
                // are printed; stderr is read but discarded.
                Proc = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-u " + sArgs.Replace("PORT", this.Port.ToString())) { RedirectStandardOutput = true, RedirectStandardError = true });
                // The handler runs on another thread, so it takes the same lock as Text.
                Proc.OutputDataReceived += (o, e) => { lock (Output) Output.AppendLine(e.Data); };
                Proc.BeginOutputReadLine();
                Proc.BeginErrorReadLine();
                // Tries to connect up to 100 times, 100 ms apart (about 10 seconds), and returns
                // at the first connection that succeeds.
                for (int i = 0; i < 100; i++, Thread.Sleep(100))
                    try { new TcpClient("127.0.0.1", this.Port).Close(); return; } catch (SocketException) { }
                throw new Exception("server did not start: " + sArgs);
            }

            public static int FreePort()
            {
                // Port 0 lets the system assign a free port, which is read back and released
                // before returning.
                TcpListener l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int n = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                return n;
            }

            // Вывод сервера, как только в нем есть sEnd (не дольше 10 с)
            public string Text(string sEnd)
            {
                // If sEnd never appears, it still returns whatever was collected after about 10
                // seconds.
                for (int i = 0; i < 100; i++, Thread.Sleep(100))
                    lock (Output) if (Output.ToString().Contains(sEnd)) break;
                lock (Output) return Output.ToString();
            }

            /// <summary>
            /// Kill(true) ends the whole process tree.
            /// </summary>
            public void Dispose() { Proc.Kill(true); Proc.WaitForExit(); }
        }

        public void Dispose() { Directory.Delete(Dir, true); }
    }
}
