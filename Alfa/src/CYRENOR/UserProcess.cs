/*
 * Starts an external program and, if asked to wait, polls a flag that the process's Exited event
 * sets, killing the program after a timeout. Run returns true when it does not wait, or when the
 * program exits with code 0; a timeout or a non-zero exit code gives false. Each object keeps one
 * Process instance, which is closed at the end of every Run.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace CYRENOR
{
    public class UserProcess
    {
        Process Proc = new Process();
        private int ElapsedTime;
        private bool EventHandled;

        public bool Run(string FileName, string Arg, string WorkDir, bool WaitExit, int TimeWaitExit)
        {
            ElapsedTime = 0;
            EventHandled = false;

            try
            {
                Proc.StartInfo.FileName = FileName;

                // Null and empty values both become an empty string. This also clears any value
                // left on the reused Process by an earlier Run.
                if (Arg != null && Arg != "")
                    Proc.StartInfo.Arguments = Arg;
                else
                    Proc.StartInfo.Arguments = "";

                if (WorkDir != null && WorkDir != "")
                    Proc.StartInfo.WorkingDirectory = WorkDir;
                else
                    Proc.StartInfo.WorkingDirectory = "";

                // Признак ожидания финиша процесса                            
                if (WaitExit)
                {
                    // Events are enabled before Start so that Exited can fire from another thread;
                    // its handler only sets EventHandled.
                    Proc.EnableRaisingEvents = true;
                    // TimeWaitExit is given in seconds, and 0 means the 120-second default. A
                    // negative value makes the first check in the wait loop fail.
                    if (TimeWaitExit == 0)
                        TimeWaitExit = 120000;	// 2 мин.
                    else
                        TimeWaitExit *= 1000;

                    Proc.Exited += new EventHandler(Proc_Exited);     // Обработчик события Exited
                }
                else
                    TimeWaitExit = 0;

                Proc.Start();
            }
            catch (Exception r)	{ throw new Exception( r.Message); }

            // Выход по событию Exited или по таймауту
            if (WaitExit)
            {
                // Ожидание
                while (!EventHandled)
                {
                    // ElapsedTime is counted, not measured. With TimeWaitExit 1000 the loop sleeps
                    // five times (200 to 1000) and breaks when the count reaches 1200, so the wait
                    // is about one second plus scheduling delays.
                    ElapsedTime += 200;
                    if (ElapsedTime > TimeWaitExit)
                        break;
                    Thread.Sleep(200);
                }

                // Выход по таймауту
                if (!EventHandled)
                {
                    // On timeout the program is killed and false is returned.
                    Proc.Kill();
                    Proc.Close();
                    return false;
                }
                else
                {
                    // ExitCode is read only after Exited has fired, that is, once the process has
                    // ended.
                    if (Proc.ExitCode == 0)
                    {
                        Proc.Close();
                        return true;
                    }
                    else
                    {
                        Proc.Close();
                        return false;
                    }
                }
            }
            else
            {
                // Here true only means that Start succeeded; Close releases the handle, and the
                // program keeps running.
                Proc.Close();
                return true;
            }
        }
        
        // Обработка события Exited
        private void Proc_Exited(object sender, EventArgs e)
        {
            EventHandled = true;
        }
    }
}
