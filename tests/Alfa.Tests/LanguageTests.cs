/*
 * Runs small Alfa programs that cover declarations, expressions, control flow, procedures and
 * functions, procedure variables, script arguments and conversions, and the type, runtime and
 * syntax errors the interpreter must report. Output tests compare the '|'-joined Out results with
 * one expected string. Error tests look for a message, often with its line and column, in
 * Run.Error's result.
 */
using Xunit;

namespace Alfa.Tests
{
    // Язык Alfa: разделы 2-4 описания
    public class LanguageTests
    {
        private static string Out(string sText) { using (Run r = new Run()) return r.Out(sText); }


        [Fact]
        public void DeclaresEveryTypeAndArrays()
        {
            // Scalars start as 0, "" or false, and array elements as 0. A declared size sets Len,
            // while an array declared with [] has Len -1. After sb = sa both names share one
            // array, so writing sb[0] changes sa[0].
            Assert.Equal("0|0|[]|false|0 1 2|3|-1|x", Out(
                "int i; real r; string s; bool b; file f; server v; comobj o; proc p; func q;\n" +
                "int ia[3]; real ra[2]; string sa[1], sb[]; bool ba[1]; file fa[1]; server va[1]; comobj oa[1]; proc pa[1]; func qa[1];\n" +
                "Out(i); Out(r); Out(\"[\" + s + \"]\"); Out(b);\n" +
                "ia[1] = 1; ia[2] = ia[1] + 1; Out(ia[0] + \" \" + ia[1] + \" \" + ia[2]); Out(Len(ia)); Out(Len(sb));\n" +
                "sb = sa; sb[0] = \"x\"; Out(sa[0]); oa[0] = o; fa[0] = f; va[0] = v; pa[0] = \"P\"; qa[0] = q;"));
        }

        [Fact]
        public void EvaluatesExpressionsAndJoins()
        {
            // Int by int divides as integers (7 / 2 is 3), while one real operand gives 3.5. ""
            // inside a literal stands for one quote. || stops at true, so 1 / 0 is never
            // evaluated.
            Assert.Equal("3|1|3.5|-7|2.5 3 true|ab\"c|true|true|false|true", Out(
                "real r; r = 3;\n" +
                "Out(7 / 2); Out(7 % 3); Out(7 / 2.0); Out(-(3 + 2 * 2));\n" +
                "Out(2.5 + \" \" + r + \" \" + true); Out(\"a\" + \"b\" + \"\"\"c\");\n" +
                "Out(\"abc\" < \"abd\"); Out(1 < 1.5 && !(2 >= 3)); Out(true != true); Out(true || 1 / 0 == 0);"));
        }

        [Fact]
        public void RunsIfWhileAndFor()
        {
            // The upper bound is read once: setting n to 10 in the body still gives three passes.
            // A range like 5 to 4 runs no pass and leaves i alone, and after the 0 to 2 loop i is
            // 2, not 3.
            Assert.Equal("odd 1|even 2|odd 3|w3|0|1|2|for done 2", Out(
                "int i, n, k; n = 3;\n" +
                "for (i = 1 to n) { if (i % 2 == 0) Out(\"even \" + i); else Out(\"odd \" + i); n = 10; }\n" +
                "while (k < 3) k = k + 1; Out(\"w\" + k);\n" +
                "for (i = 0 to 2) Out(i); for (i = 5 to 4) Out(\"never\");\n" +
                "Out(\"for done \" + i);"));
        }

        [Fact]
        public void CallsProcsAndFuncsWithRecursionAndReturn()
        {
            // A local g hides the global g. Arrays are passed by reference, so x[1] = 2 is seen in
            // a. return inside a for leaves the function: First gives a[1] + 5 = 7.
            Assert.Equal("120|x 2 5|first 7|g 1", Out(
                "int g, a[2]; g = 1;\n" +
                "func int Fact(int n) { if (n <= 1) return 1; return n * Fact(n - 1); }\n" +
                "proc Show(string m, int x[]) { int g; g = 5; x[1] = 2; Out(m + \" \" + x[1] + \" \" + g); }\n" +
                "func int First(int v[]) { int i; for (i = 0 to 9) { if (i == 1) return v[i] + 5; } return -1; }\n" +
                "Out(Fact(5)); Show(\"x\", a); Out(\"first \" + First(a)); Out(\"g \" + g);"));
        }

        [Fact]
        public void CallsThroughProcAndFuncVariables()
        {
            // A proc or func variable can be given a routine's name or a string with the name;
            // copying f to a string gives "Twice".
            Assert.Equal("hi A|hi B|4|Twice", Out(
                "proc p, pa[1]; func f; string s;\n" +
                "proc Hi(string n) { Out(\"hi \" + n); }\n" +
                "func int Twice(int n) { return n * 2; }\n" +
                "p = Hi; p(\"A\"); pa[0] = Hi; pa[0](\"B\"); f = \"Twice\"; Out(f(2)); s = f; Out(s);"));
        }

        [Fact]
        public void ReadsArgsAndConverts()
        {
            // Args holds the script file name and then the extra arguments, so Len is 3 and
            // Args[2] is "12". Int(3.9) truncates to 3, and Real(3) prints as "3".
            using (Run r = new Run())
                Assert.Equal(new[] { "3 t.alfa 12", "12", "3", "2.5", "3" }, r.Alfa(
                    "Out(Len(Args) + \" \" + Args[0] + \" \" + Args[2]); Out(Int(Args[2])); Out(Int(3.9)); Out(Real(\"2.5\")); Out(Real(3));",
                    "x", "12").Out);
        }

        /// <summary>
        /// The column is where the error is found: for i = 1.5 it is column 12, the start of the
        /// value. For F(0), which reaches no return, it is 19, the closing parenthesis of that
        /// call, while F(1) runs without error.
        /// </summary>
        [Theory]
        [InlineData("int i; i = 1.5;", "(line 1, col 12): type mismatch: Real to Int")]
        [InlineData("proc p; func f; p = f;", "type mismatch: Func to Proc")]
        [InlineData("int a[2], i; i = a;", "type mismatch: IntArr to Int")]
        [InlineData("int a[2]; real b[]; b = a;", "type mismatch: IntArr to RealArr")]
        [InlineData("proc P(int n) { }\nP(\"s\");", "type mismatch: Str to Int")]
        [InlineData("func int F() { return \"s\"; }\nOut(F());", "type mismatch: Str to Int")]
        [InlineData("proc P() { return 1; }\nP();", "type mismatch: Int to None")]
        [InlineData("func int F(int n) { if (n > 0) return 1; }\nOut(F(1)); Out(F(0));", "(line 2, col 19): func F returns no value")]
        [InlineData("proc P() { }\nint i; i = P();", "proc P has no value")]
        [InlineData("proc P(int n) { }\nP(1, 2);", "wrong number of parameters of P")]
        [InlineData("OutLog(1, true);", "parameter 1 of OutLog: type mismatch")]
        [InlineData("int a[2]; a[2] = 1;", "index 2 out of range of a")]
        [InlineData("proc P() { int x; }\nP(); x = 1;", "unknown variable x")]
        [InlineData("if (1) Out(1);", "bool expected")]
        [InlineData("Out(\"a\" - 1);", "type mismatch in \"-\"")]
        [InlineData("Out(Int(\"x\"));", "The input string 'x' was not in a correct format.")]
        [InlineData("Undefined();", "unknown proc or func Undefined")]
        [InlineData("server s; s.Color = \"red\";", "unknown field Color")]
        public void RefusesWrongTypesAndCalls(string sText, string sError)
        {
            Assert.Contains(sError, Run.Error(sText));
        }

        [Theory]
        [InlineData("int i\nOut(i);", "(line 2, col 1): Syntax error: \";\" expected, not \"Out\"")]
        [InlineData("string s; s = \"open;", "(line 1, col 15): Syntax error: unexpected \"\"\"")]
        [InlineData("proc P() { }\nfunc int F() { proc Q() { } }", "(line 2, col 22): Syntax error: \"(\" only for server")]
        [InlineData("int 5;", "name expected, not \"5\"")]
        [InlineData("int x; x = 1; /* comment\n*/ x = ;", "(line 2, col 8): Syntax error: unexpected \";\"")]
        public void RefusesBadSyntax(string sText, string sError)
        {
            Assert.Contains(sError, Run.Error(sText));
        }

        [Fact]
        public void ExitEndsTheScriptWithItsCode()
        {
            using (Run r = new Run())
            {
                // Exit called inside a procedure ends the whole script with code 5, so "b" is
                // never printed.
                var Res = r.Alfa("proc Stop() { Exit(5); }\nOut(\"a\"); Stop(); Out(\"b\");");
                Assert.Equal((5, "a"), (Res.Code, string.Join("|", Res.Out)));
            }
        }
    }
}
