/*
 * Runs short Alfa scripts that use the built-in date, text file and process functions, and
 * compares what the scripts print or log with fixed expected text. Each Out call in a script
 * supplies one '|'-separated part of the expected string. Error cases pass the script to Run.Error
 * and look for the message in its result.
 */
using System.IO;
using System.Text;
using Xunit;

namespace Alfa.Tests
{
    // Встроенные функции: даты, текстовые файлы, процессы
    public class BuiltinTests
    {
        /// <summary>
        /// A fresh Run is created for each script and disposed right after its output is taken.
        /// </summary>
        private static string Out(string sText) { using (Run r = new Run()) return r.Out(sText); }

        [Fact]
        public void WorksWithDates()
        {
            // Dates are strings of the form year.month.day hours:minutes:seconds. Adding a month
            // to January 31 clamps to the last day of February. Adding 51 seconds to 14:07:09
            // carries into 14:08:00. The difference of e and d, one day and two hours, prints as
            // 1.02:00:00. OA value 2.5 is the noon of the day that converts to 2.
            Assert.Equal("2021 3 5 14 7 9 5|2021.03.05 00:00:00|2021.04.04 14:07:09 2021.02.28 00:00:00 2022.03.05 14:07:09|" +
                         "2021.03.06 00:07:09 2021.03.05 15:07:09 2021.03.05 14:08:00|-1 1 1.02:00:00|2.5 1900.01.01 12:00:00|true", Out(
                "string d, e; d = \"2021.03.05 14:07:09\";\n" +
                "Out(GetYear(d) + \" \" + GetMonth(d) + \" \" + GetDay(d) + \" \" + GetHour(d) + \" \" + GetMinute(d) + \" \" + GetSecond(d) + \" \" + GetDayOfWeek(d));\n" +
                "Out(GetDate(d)); Out(AddDays(d, 30) + \" \" + AddMonths(\"2021.01.31 00:00:00\", 1) + \" \" + AddYears(d, 1));\n" +
                "Out(AddHours(d, 10) + \" \" + AddMinutes(d, 60) + \" \" + AddSeconds(d, 51));\n" +
                "e = CreateStrDateTime(2021, 3, 6, 16, 7, 9); Out(CompareStrDateTime(d, e) + \" \" + CompareStrDateTime(e, d) + \" \" + SubtractStrDateTime(e, d));\n" +
                "Out(DateTimeToOA(\"1900.01.01 12:00:00\") + \" \" + OAToDateTime(2.5));\n" +
                "Out(CompareStrDateTime(Now(), \"2020.01.01 00:00:00\") == 1);"));
            // A month written with one digit is not parsed. The reported column, 31, is that of
            // the call's closing parenthesis.
            using (Run r = new Run())
                Assert.Contains("Error (line 2, col 31): String '2021.3.5 14:07:09' was not recognized as a valid DateTime.",
                                r.Alfa("int d;\nd = GetDay(\"2021.3.5 14:07:09\");").Out[0]);
        }

        [Fact]
        public void WritesAppendsAndReadsTextFiles()
        {
            using (Run r = new Run())
            {
                // Elements of a file array work like plain file variables. ReadLine after Eof
                // returns an empty string, so the last output is "[]".
                Assert.Equal(new[] { "один", "два", "[]" }, r.Alfa(
                    "file f, fa[2];\n" +
                    "FileOpen(f, \"x.txt\", \"write\"); WriteLine(f, \"один\"); FileClose(f);\n" +
                    "FileOpen(fa[1], \"x.txt\", \"append\"); WriteLine(fa[1], \"два\"); FileClose(fa[1]);\n" +
                    "FileOpen(fa[0], \"x.txt\", \"read\"); while (!Eof(fa[0])) Out(ReadLine(fa[0])); Out(\"[\" + ReadLine(fa[0]) + \"]\"); FileClose(fa[0]);").Out);
                // The file holds the lines in code page 1251, each ended by a bare "\n", and the
                // appended line follows the first one.
                Assert.Equal(Encoding.GetEncoding(1251).GetBytes("один\nдва\n"), File.ReadAllBytes(r.PathOf("x.txt")));
            }
        }

        [Fact]
        public void RunsProcesses()
        {
            // RunProcess gives true for exit code 0. It gives false for exit code 3 and for a
            // process that outlives its one-unit limit. Started without waiting, "true" reports
            // true.
            using (Run r = new Run())
                Assert.Contains("true\r\nfalse\r\ntrue\r\nfalse\r\n", r.Alfa(
                    "Out(RunProcess(\"sh\", \"-c \"\"exit 0\"\"\", \"\", true, 5)); Out(RunProcess(\"sh\", \"-c \"\"exit 3\"\"\", \"\", true, 5));\n" +
                    "Out(RunProcess(\"true\", \"\", \"\", false, 0)); Out(RunProcess(\"sleep\", \"5\", \"\", true, 1));").Log);
        }

        [Theory]
        [InlineData("file f; FileOpen(f, \"x.txt\", \"rw\");", "unknown file mode rw")]
        [InlineData("file f; FileOpen(f, \"x.txt\", \"write\"); Out(ReadLine(f));", "file f is not open for reading")]
        [InlineData("file f; FileOpen(f, \"x.txt\", \"write\"); FileClose(f); FileOpen(f, \"x.txt\", \"read\"); WriteLine(f, \"a\");", "file f is not open for writing")]
        [InlineData("RunProcess(\"/no/such/program\", \"\", \"\", true, 1);", "No such file or directory")]
        public void RefusesBadFilesAndPrograms(string sText, string sError)
        {
            Assert.Contains(sError, Run.Error(sText));
        }
    }
}
