/*
 * Checks the script functions that reach outside the interpreter: FTP transfers against a local
 * Python FTP server, mail sending against a debugging SMTP server started while the script
 * retries, JScript through the ScriptControl replacement, and server variables whose reboot and
 * ping always succeed. Calls made before the matching open function must fail with a message.
 * Reflection-based access to arbitrary .NET objects used as comobj values, including enumeration,
 * is tested by calling ComObj directly with hand-built ObjVar values.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TableSymb;
using Xunit;

namespace Alfa.Tests
{
    // FTP, почта, JScript, серверы и объекты COM
    public class ConnectionTests
    {
        [Fact]
        public void TransfersFilesByFtp()
        {
            using (Run r = new Run())
            {
                Directory.CreateDirectory(r.PathOf("root/sub"));
                r.Write("a.txt", "first");
                r.Write("b.txt", "second");
                r.Write("keep.txt", "kept");
                // The server gets write access (-w), a user and password, and the "root" folder as
                // its top directory; PORT in the arguments goes with the Port the script connects
                // to.
                using (var Ftp = new Run.Server("-m pyftpdlib -i 127.0.0.1 -p PORT -w -u user -P pass -d " + r.PathOf("root")))
                {
                    // Uploads a.txt to the top folder and b.txt to "sub". Lists names, then a long
                    // listing. Asks FtpListNameFile for files (true) and for folders (false).
                    // Downloads sub/b.txt as c.txt, then tries a file that does not exist.
                    var Res = r.Alfa(
                        "string l[]; int i;\nFtpOpen(\"127.0.0.1\", " + Ftp.Port + ", \"user\", \"pass\");\n" +
                        "OutLog(\"up \" + FtpUploadFile(\"\", \"a.txt\") + FtpUploadFile(\"sub\", \"b.txt\"), false);\n" +
                        "l = FtpListDirectory(\"\", false); for (i = 0 to Len(l) - 1) OutLog(\"name \" + l[i], false);\n" +
                        "l = FtpListDirectory(\"\", true); OutLog(\"long \" + l[0], false);\n" +
                        "l = FtpListNameFile(\"\", true); OutLog(\"files \" + Len(l) + l[0], false);\n" +
                        "l = FtpListNameFile(\"\", false); OutLog(\"dirs \" + Len(l) + l[0], false);\n" +
                        "OutLog(\"down \" + FtpDownloadFile(\"sub/b.txt\", \"c.txt\"), false);\n" +
                        "OutLog(\"missing \" + FtpDownloadFile(\"none.txt\", \"keep.txt\") + \" \" + FtpErr(), false);");
                    Assert.Contains("up truetrue\r\nname a.txt\r\nname sub\r\nlong -rw-r--r--", Res.Log);
                    // With true only the file a.txt is listed, and with false only the folder sub.
                    // The missing file yields false and a 550 reply in FtpErr.
                    Assert.Contains("files 1a.txt\r\ndirs 1sub\r\ndown true\r\nmissing false The remote server returned an error: (550)", Res.Log);
                    Assert.Equal("second", File.ReadAllText(r.PathOf("c.txt")));
                    // The failed download leaves the existing local file unchanged.
                    Assert.Equal("kept", File.ReadAllText(r.PathOf("keep.txt")));
                }
            }
        }

        [Theory]
        [InlineData("total 0")]
        [InlineData("total 12")]
        public void ListNameFileSkipsTotalLine(string sTotal)
        {
            // Calls the non-public GetList directly on long-listing text; building an FTP object
            // with these arguments and calling GetList needs no server in this test.
            object List = typeof(FTP).GetMethod("GetList", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(new FTP("h", 21, "u", "p"), new object[] { sTotal + "\n-rw-r--r--   1 u  g   5 Mar  5 14:07 a.txt\n" });
            // The "total" header is dropped whatever its count, leaving only the file line.
            Assert.Equal(new[] { "a.txt" }, ((FileStruct[])List).Select(f => f.Name));
        }

        [Fact]
        public void SendsMailWithAttachment()
        {
            using (Run r = new Run())
            {
                r.Write("att.txt", "attached text");
                // The port is picked before any server listens, so the script's first send must
                // fail.
                int Port = Run.Server.FreePort();
                string sSend = "MailSend(\"Report\", \"Body line\", \"att.txt\")";
                // sSend appears twice: once for the reported first attempt and once in a loop that
                // retries every 0.2 until a send succeeds.
                r.Write("t.alfa", "MailOpen(\"127.0.0.1\", " + Port + ", \"u\", \"p\", \"from@x.ru,Sender\", \"to@y.ru\", \"\");\n" +
                                  "Out(\"first \" + " + sSend + " + \" \" + MailErr());\n" +
                                  "while (!" + sSend + ") RunProcess(\"sleep\", \"0.2\", \"\", true, 5);\nMailClose();");
                Process p = r.Start("alfa", "t.alfa");
                string sLine;
                // Reads the script's output until the first attempt is reported, so the SMTP
                // server starts only after that failure.
                while (!(sLine = p.StandardOutput.ReadLine()).Contains("first")) { }
                Assert.Contains("first false Failure sending mail.", sLine);
                using (var Smtp = new Run.Server("-m smtpd -n -c DebuggingServer 127.0.0.1:PORT", Port))
                {
                    // Output is read to the end before WaitForExit, so the process is not left
                    // blocked on a full pipe.
                    p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    string sMail = Smtp.Text("END MESSAGE");
                    Assert.Contains("Subject: Report", sMail);
                    Assert.Contains("Body line", sMail);
                    Assert.Contains(System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("attached text")), sMail);
                    // Splitting at the attachment header leaves exactly one part after the first,
                    // so the file is attached once.
                    Assert.Single(sMail.Split("Content-Disposition: attachment").Skip(1));
                }
            }
        }

        [Fact]
        public void RunsJScript()
        {
            using (Run r = new Run())
            {
                r.Write("s.js", "function Add(a, b) { return a + b; }\nfunction Hello(n) { return \"Hello, \" + n; }\n" +
                                "function Evens(n) { var r = []; for (var i = 0; i < n; i++) r.push(i * 2); return r; }\nfunction Bad() {\n  return noVar; }\n");
                r.Write("v.vbs", "Function F() : F = 1 : End Function");
                // Parameters go to the JScript function as an array: p gives Add(2, 3.5) = 5.5 and
                // Mul = 7, and Evens(3) returns [0, 2, 4], so Len is 3 and a[2] is 4. ScriptOpen
                // replaces the loaded code with the given text.
                var Res = r.Alfa("real p[2], x; string q[1]; int n[1], a[];\np[0] = 2; p[1] = 3.5; q[0] = \"World\"; n[0] = 3;\nScriptLoad(\"s.js\");\n" +
                                 "x = ScriptRun(\"Add\", \"the same\", p); Out(x); Out(ScriptRun(\"Hello\", \"the same\", q));\n" +
                                 "a = ScriptRun(\"Evens\", \"array of int\", n); Out(Len(a) + \" \" + a[2]);\n" +
                                 "ScriptOpen(\"JScript\", \"function Mul(x, y) { return x * y; }\"); Out(ScriptRun(\"Mul\", \"the same\", p));\n" +
                                 "ScriptLoad(\"s.js\"); ScriptRun(\"Bad\", \"none\", p);");
                // The error line and column, 7 and 47, point at the closing parenthesis of
                // ScriptRun("Bad", ...).
                Assert.Equal(new[] { "5.5", "Hello, World", "3 4", "7", "Error! Error (line 7, col 47): " }, Res.Out.Take(5));
                Assert.Equal("Script error. Script line 5 col 10: ReferenceError: noVar is not defined", Res.Out[5]);
                Assert.Contains("Script error: Language VBScript is not supported here: only JScript runs", string.Join("|", r.Alfa("ScriptLoad(\"v.vbs\");").Out));
            }
        }

        [Fact]
        public void DeclaresAndRebootsServers()
        {
            using (Run r = new Run())
            {
                // The declaration arguments fill Title, Host, User, Password, IntervalWait and
                // WaitReboot. A server declared without them has Host "." and WaitReboot 300, as
                // the expected "…300.300" shows.
                var Res = r.Alfa("server s(\"Main\", \"host1\", \"admin\", \"pw\", 30, 0), t, a[2];\n" +
                                 "Out(s.Title + s.Host + s.User + s.Password + s.IntervalWait + s.WaitReboot + t.Host + t.WaitReboot);\n" +
                                 "s.Host = \"127.0.0.1\"; a[1].Title = \"Second\"; a[1].WaitReboot = 0; t = a[1];\n" +
                                 "Out(ServerReboot(s)); Out(ServerReboot(t) + \" \" + a[1].Title + a[0].Title + \".\");");
                Assert.Equal("Mainhost1adminpw300.300", Res.Out[0]);
                // t = a[1] carries over Title and Host. Each reboot logs the title and host with
                // OK and returns true.
                Assert.Contains("Server Main (127.0.0.1): OK\r\ntrue\r\nServer Second (.): OK\r\ntrue Second.", Res.Log);
            }
        }

        [Theory]
        [InlineData("comobj o; o = CreateObject(\"Scripting.FileSystemObject\");", "(line 1, col 56): Value cannot be null.")]
        [InlineData("Out(FtpErr());", "FtpOpen was not called")]
        [InlineData("MailSend(\"s\", \"b\", \"f\");", "MailOpen was not called")]
        [InlineData("int a[]; ScriptRun(\"f\", \"none\", a);", "ScriptOpen was not called")]
        public void RefusesCallsWithoutObject(string sText, string sError)
        {
            Assert.Contains(sError, Run.Error(sText));
        }

        public class Counter
        {
            public int Count { get; set; }
            public string Add(int n) { Count += n; return "count " + Count; }
            public void Clear() { Count = 0; }
        }

        [Fact]
        public void InvokesAndEnumeratesObjects()
        {
            // Any .NET object can act as a comobj value; tp gives the type whose members are
            // looked up by name.
            ObjVar o = new ObjVar { Obj = new Counter(), tp = typeof(Counter), ValueType = TypeVarValue.ComObj };
            ArrayList Par = new ArrayList { new ObjVar { Obj = 5 } };
            // The last argument false sets the field Count to 5. With true, the member's value is
            // returned: Add(2) then gives "count 7".
            ComObj.Invoke(ref o, new DescrNameVar(TypeNameVar.Field, "Count"), ref Par, false);
            Par = new ArrayList { new ObjVar { Obj = 2 } };
            Assert.Equal("count 7", ComObj.Invoke(ref o, new DescrNameVar(TypeNameVar.Method, "Add"), ref Par, true).Obj);
            Par.Clear();
            ObjVar Count = ComObj.Invoke(ref o, new DescrNameVar(TypeNameVar.Field, "Count"), ref Par, true);
            // Reading the field returns the int 7 typed as Int.
            Assert.Equal((TypeVarValue.Int, (object)7), (Count.ValueType, Count.Obj));
            ObjVar Empty = ComObj.Invoke(ref o, new DescrNameVar(TypeNameVar.Method, "Clear"), ref Par, true);
            // A method that returns void gives an ObjVar typed None with a null value.
            Assert.Equal((TypeVarValue.None, (object)null), (Empty.ValueType, Empty.Obj));

            ObjVar List = new ObjVar { Obj = new[] { "a", "b" } }, Elem = new ObjVar();
            ObjVar Enum = ComObj.Enumerator(ref List);
            // The first MoveNext stores "a" in Elem, and the second gives "b", which Current also
            // returns.
            Assert.True(ComObj.MoveNext(ref Enum, ref Elem));
            Assert.True(ComObj.MoveNext(ref Enum, ref Elem));
            Assert.Equal("b", ComObj.Current(ref Enum).Obj);
            Assert.False(ComObj.MoveNext(ref Enum, ref Elem));
            ComObj.Reset(ref Enum);
            // After Reset, enumeration starts over and Elem again receives the first element.
            Assert.True(ComObj.MoveNext(ref Enum, ref Elem));
            Assert.Equal("a", Elem.Obj);
            ObjVar Nulls = new ObjVar { Obj = new object[] { null } };
            Enum = ComObj.Enumerator(ref Nulls);
            // A null element is still enumerated and comes back as a null value.
            Assert.True(ComObj.MoveNext(ref Enum, ref Elem));
            Assert.Null(ComObj.Current(ref Enum).Obj);
        }
    }
}
