/*
 * Runs an Alfa script in one pass. The recursive-descent parser reads tokens from the scanner and
 * carries out each declaration, statement and expression as soon as it is parsed, but only while
 * Run holds. Code that must not run is still parsed, with FExec cleared, so it is syntax-checked
 * and has no effect: untaken branches, skipped loop bodies, short-circuited operands and procedure
 * bodies at declaration. Loops and user calls move the scanner back to ObjLabel positions taken
 * with scanner.Label, and a call swaps in fresh Locals and CurFunc before jumping back to the call
 * site. Parse must run first: it sets up the log, the Args global and the built-in table.
 * Built-ins are dispatched by Fn ID in CallExternal, and the FTP, mail and script objects made by
 * their Open calls stay in fields for later calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using CYRENOR;
using TableSymb;

namespace Alfa
{
    // Интерпретатор Alfa: оператор выполняется при разборе, циклы и вызовы возвращают сканер к меткам
    public class Parser
    {
        /// <summary>
        /// Static, so the caller can read it after Parse returns; the Exit built-in sets it just
        /// before throwing ExitScript.
        /// </summary>
        public static int Result = 0;                   // код возврата (Exit)
        /// <summary>
        /// Set only by the WaitKey built-in; static so it is visible outside the parser instance.
        /// </summary>
        public static bool FKey = false;                // ждать клавишу после ошибки
        public MemoryStream Mem = null;                 // расшифрованный текст скрипта
        /// <summary>
        /// Parse closes Mem in its finally block only when this is set.
        /// </summary>
        public bool FCrypt = false;                     // скрипт был зашифрован
        /// <summary>
        /// Exposed to the script as the global string array Args, which Parse adds before any
        /// script code runs.
        /// </summary>
        public string[] Args = new string[0];           // командная строка
        public string NameFileLog = "";
        public string NameFileSrc = "";

        // Встроенные процедуры и функции
        private enum Fn { Out, OutLog, Exit, WaitKey, Len, Int, Real, Now, DateStr, FileOpen, ReadLine, Eof, WriteLine, FileClose,
                          RunProcess, FtpOpen, FtpUploadFile, FtpDownloadFile, FtpListDirectory, FtpListNameFile, FtpErr,
                          MailOpen, MailSend, MailErr, MailClose, ScriptOpen, ScriptLoad, ScriptRun, ScriptReset, ScriptClose,
                          ServerReboot, CreateObject, GetEnumerator, MoveNext, Reset, Current }

        /// <summary>
        /// Order matters: TypeOf maps index i to TypeVarValue i+1 and As maps back with Type-1. The
        /// first three entries also line up with NetTypes in AddFuncs, so real, int and string must
        /// stay first and in this order.
        /// </summary>
        private static readonly string[] Types = { "real", "int", "string", "bool", "file", "server", "comobj", "proc", "func" };
        /// <summary>
        /// Rel reads at most one of these, so a chained comparison such as a &lt; b &lt; c is not
        /// accepted.
        /// </summary>
        private static readonly string[] RelOps = { "==", "!=", "<", "<=", ">", ">=" };

        // Место значения: переменная, элемент массива, поле
        private class Place
        {
            public string Name;
            /// <summary>
            /// Index is meaningful only when FIndex is set, because 0 is a valid element index.
            /// </summary>
            public bool FIndex;
            public int Index;
            /// <summary>
            /// Null when the designator has no .Field suffix; Load, Store and Call test it for
            /// null.
            /// </summary>
            public string Field;
        }

        /// <summary>
        /// Thrown by the Exit built-in and caught silently in Parse, so it unwinds any depth of
        /// nested calls without logging an error.
        /// </summary>
        private class ExitScript : Exception { }
        /// <summary>
        /// Its message already carries a position prefix, so Parse uses it as is, while other
        /// exceptions get the position of t added.
        /// </summary>
        private class ScriptError : Exception { public ScriptError(string sMes) : base(sMes) { } }

        private Scanner scanner;
        /// <summary>
        /// Get shifts la into t. Parse also sets t = la at the start, so Position(t) works before
        /// the first Get.
        /// </summary>
        private Token t, la;                            // последняя и следующая лексемы
        private OM oLog = new OM();
        private OutCharWait oWait = new OutCharWait();
        private TableObj<ObjVar> Globals = new TableObj<ObjVar>();
        /// <summary>
        /// Null at top level, so VarItem and Table fall back to Globals. CallUser replaces it for
        /// each call and restores the caller's table afterwards, so a body sees its own locals and
        /// the globals but never its caller's locals.
        /// </summary>
        private TableObj<ObjVar> Locals = null;         // переменные текущего вызова
        private TableObj<ObjFunc> Funcs = new TableObj<ObjFunc>();
        /// <summary>
        /// Cleared while parsing code that must not run: untaken branches, loop bodies whose
        /// condition is false, the skipped side of &amp;&amp; and ||, and procedure bodies at
        /// declaration. Each place that clears it saves the old value and restores it.
        /// </summary>
        private bool FExec = true;                      // режим выполнения
        /// <summary>
        /// Set by return so the rest of the body is parsed without running; CallUser clears it
        /// after Body, and while stops looping once it is set.
        /// </summary>
        private bool FReturn = false;                   // выполнен return
        private ObjFunc CurFunc;                        // текущая процедура/функция
        /// <summary>
        /// CallUser resets it to an empty ObjVar before and after each user call; only a return
        /// with an expression fills it.
        /// </summary>
        private ObjVar RetVal;                          // возвращенное значение
        /// <summary>
        /// These three are created by FtpOpen, MailOpen and ScriptOpen or ScriptLoad; Opened raises
        /// a run error when a later call finds one still null.
        /// </summary>
        private FTP oFtp = null;
        private Mail oMail = null;
        private Script oScript = null;

        /// <summary>
        /// Gate for every side effect: a statement or operator does real work only when execution
        /// is on and no return has been hit in the current call.
        /// </summary>
        private bool Run { get { return FExec && !FReturn; } }

        public Parser(Scanner scanner)
        {
            this.scanner = scanner;
        }

        public void Parse()
        {
            oLog.NameFileLog = NameFileLog;
            oLog.Title = "Alfa v1.4: " + NameFileSrc;
            oLog.TimeBeg();
            // Added before the built-ins and before any script code, as a string array.
            Globals.Add("Args", new ObjVar("Args", TypeVar.Var, TypeVarValue.StrArr) { Obj = Args });
            AddFuncs();
            try
            {
                // Primes the lookahead, and sets t too, so an error on the very first token can
                // still report a position.
                la = scanner.Scan();
                t = la;
                while (la.kind != Scanner.EOF)
                {
                    // At top level a leading type keyword starts a variable, proc or func
                    // declaration; anything else is a statement that runs at once.
                    if (IsType()) VarDecl(true);
                    else Statement();
                }
            }
            catch (ExitScript) { }
            catch (Exception e)
            {
                // ScriptError messages already contain line and column; other exceptions, such as
                // a .NET exception thrown inside a built-in, get the position of the last consumed
                // token.
                string sMes = e is ScriptError ? e.Message : Position(t) + e.Message;
                // The error is logged and saved to file, OutWaitExit runs, and the same text is
                // rethrown as a plain Exception to the caller.
                OutLog(sMes, true);
                OutWaitExit();
                throw new Exception(sMes);
            }
            finally
            {
                // Runs whether the script ends normally, by Exit or by an error.
                if (FCrypt) Mem.Close();
            }
        }

        public void OutWaitExit() { oWait.Exit(); }

        public void LogSaveToFile() { oLog.SaveLogFile(); }

        public void OutLog(string sMes, bool FlagSaveToFile) { oLog.OutMessage(sMes, FlagSaveToFile); }

        // Ошибки
        private static string Position(Token tok) { return "Error (line " + tok.line + ", col " + tok.col + "): "; }
        /// <summary>
        /// Syntax errors point at la, the token that did not fit; run errors point at t, the last
        /// consumed token, which is nearest to the operation that failed.
        /// </summary>
        private void SynErr(string sMes) { throw new ScriptError(Position(la) + "Syntax error: " + sMes); }
        private void RunErr(string sMes) { throw new ScriptError(Position(t) + sMes); }

        // Лексемы
        private void Get() { t = la; la = scanner.Scan(); }

        private void Expect(string sVal)
        {
            // A mismatch throws before Get, so the offending token is still la when its position
            // is reported.
            if (la.val != sVal) SynErr("\"" + sVal + "\" expected, not \"" + la.val + "\"");
            Get();
        }

        private string Ident()
        {
            // After Get the identifier is in t, whose text is returned.
            if (la.kind != Scanner.Ident) SynErr("name expected, not \"" + la.val + "\"");
            Get();
            return t.val;
        }

        /// <summary>
        /// Only Sym tokens whose text is in Types count, so the scanner must report type keywords
        /// as Sym.
        /// </summary>
        private bool IsType() { return la.kind == Scanner.Sym && Array.IndexOf(Types, la.val) >= 0; }

        private TypeVarValue Type()
        {
            if (!IsType()) SynErr("type expected, not \"" + la.val + "\"");
            Get();
            return TypeOf(t.val);
        }

        /// <summary>
        /// Example: "int" is at index 1, giving (TypeVarValue)2; callers check IsType first, so the
        /// name is always found.
        /// </summary>
        private static TypeVarValue TypeOf(string sType) { return (TypeVarValue)(Array.IndexOf(Types, sType) + 1); }

        // Тип массива из типа элемента
        private static TypeVarValue ArrType(TypeVarValue Type) { return Type + (TypeVarValue.RealArr - TypeVarValue.Real); }

        /// <summary>
        /// Relies on every array kind lying between RealArr and FuncArr in TypeVarValue.
        /// </summary>
        private static bool IsArr(TypeVarValue Type) { return Type >= TypeVarValue.RealArr && Type <= TypeVarValue.FuncArr; }

        private static bool IsNum(ObjVar v) { return v.ValueType == TypeVarValue.Int || v.ValueType == TypeVarValue.Real; }

        /// <summary>
        /// After moving the scanner, reads a new lookahead; t keeps the token before the jump until
        /// the next Get.
        /// </summary>
        private void Jump(ObjLabel Label)
        {
            scanner.Reset(Label);
            la = scanner.Scan();
        }

        // Описания: переменные, процедуры и функции (FTop - на верхнем уровне)
        private void VarDecl(bool FTop)
        {
            // Consumes the type keyword that IsType already checked.
            Get();
            string sType = t.val;
            // At top level, func followed by another type, as in func int F(...), declares a
            // function with that return type; a bare func name is a variable that can hold a
            // function.
            if (FTop && sType == "func" && IsType())
            {
                TypeVarValue Ret = Type();
                ProcDecl(Ident(), TypeVar.Func, Ret);
                return;
            }
            TypeVarValue Tp = TypeOf(sType);
            string sName = Ident();
            // At top level, proc Name( declares a procedure and proc Name without "(" is a
            // variable. Inside a body FTop is false, so both forms are variables.
            if (FTop && sType == "proc" && la.val == "(")
            {
                ProcDecl(sName, TypeVar.Proc, TypeVarValue.None);
                return;
            }
            // Several names may share one type, e.g. int a, b[3], c; each goes through VarItem.
            while (true)
            {
                VarItem(Tp, sName);
                if (la.val != ",") break;
                Get();
                sName = Ident();
            }
            Expect(";");
        }

        private void VarItem(TypeVarValue Tp, string sName)
        {
            ObjVar v = new ObjVar(sName, TypeVar.Var, Tp, 0);
            if (la.val == "[")
            {
                Get();
                // An empty [] gives n = -1 and an array without a size; otherwise the size must be
                // an int expression. When not running As returns 0, so no server slots are filled.
                int n = la.val == "]" ? -1 : As<int>(Expr(), TypeVarValue.Int);
                Expect("]");
                // Example: int a[3] makes an IntArr of length 3, while int a[] uses the
                // constructor without a length.
                v = n < 0 ? new ObjVar(sName, TypeVar.Var, ArrType(Tp)) : new ObjVar(sName, TypeVar.Var, ArrType(Tp), n);
                // Server arrays get a fresh ObjServ, named after the array, in each slot.
                for (int i = 0; Tp == TypeVarValue.Server && i < n; i++)
                    v.SetValueArr(i, new ObjServ(sName));
            }
            else if (la.val == "(")
            {
                // server s(...) takes exactly six arguments, four strings and then two ints, which
                // As checks when running.
                if (Tp != TypeVarValue.Server) SynErr("\"(\" only for server");
                ObjVar[] Par = new ObjVar[6];
                Get();
                for (int i = 0; i < 6; i++)
                {
                    if (i > 0) Expect(",");
                    Par[i] = Expr();
                }
                Expect(")");
                // The six arguments are always parsed so the scanner moves on, but the server
                // object is built only when running.
                if (Run)
                    v.Obj = new ObjServ(sName, As<string>(Par[0], TypeVarValue.Str), As<string>(Par[1], TypeVarValue.Str),
                                        As<string>(Par[2], TypeVarValue.Str), As<string>(Par[3], TypeVarValue.Str),
                                        As<int>(Par[4], TypeVarValue.Int), As<int>(Par[5], TypeVarValue.Int));
            }
            else if (Tp == TypeVarValue.Server)
                v.Obj = new ObjServ(sName);
            // A declaration in non-running code parses but adds nothing; during a call the name
            // goes into that call's Locals.
            if (Run)
                (Locals ?? Globals).Add(sName, v);
        }

        // Процедура или функция: метка у списка параметров, тело разбирается без выполнения
        private void ProcDecl(string sName, TypeVar Type, TypeVarValue Ret)
        {
            // The label is on the "(" of the parameter list, so CallUser can jump there and
            // reparse the parameters with the call's arguments.
            ObjFunc f = new ObjFunc(sName, Type, scanner.Label(la));
            f.TypeReturn = Ret;
            bool FOld = FExec;
            // Parameters and body are only syntax-checked now; Params(null) is fine because Par is
            // touched only when Run is true.
            FExec = false;
            f.NumPar = Params(null);
            Body();
            FExec = FOld;
            // Registration follows the same Run gate as variable declarations.
            if (Run) Funcs.Add(sName, f);
        }

        // Параметры; при выполнении - локальные переменные со значениями аргументов
        private int Params(List<ObjVar> Par)
        {
            // n counts parameters in declaration order and indexes Par, so arguments bind by
            // position.
            int n = 0;
            Expect("(");
            while (la.val != ")")
            {
                if (n > 0) Expect(",");
                TypeVarValue Tp = Type();
                ObjVar v = new ObjVar(Ident(), TypeVar.Var, Tp);
                if (la.val == "[")
                {
                    Get();
                    Expect("]");
                    // A parameter written as name[] takes an array of the element type.
                    v.ValueType = ArrType(Tp);
                }
                // During a call each parameter becomes a local initialized through Assign, so
                // argument types are checked here, against the declared parameter types.
                if (Run)
                {
                    Assign(ref v, Par[n]);
                    Locals.Add(v.Name, v);
                }
                n++;
            }
            // Consumes ")"; the loop stops only at ")", so a malformed list ends in a syntax error
            // from Type, Ident or Expect.
            Get();
            return n;
        }

        private void Body()
        {
            // Local declarations must come before any statement; once a non-type token appears,
            // later declarations are not recognized.
            Expect("{");
            while (IsType()) VarDecl(false);
            while (la.val != "}" && la.kind != Scanner.EOF) Statement();
            Expect("}");
        }

        // Операторы
        private void Statement()
        {
            // FOld keeps the surrounding execution state so each construct can narrow FExec for
            // its parts and restore it afterwards.
            bool FOld = FExec, FCond;
            switch (la.val)
            {
                case "{":
                    Get();
                    while (la.val != "}" && la.kind != Scanner.EOF) Statement();
                    Expect("}");
                    return;
                case "if":
                    Get();
                    Expect("(");
                    FCond = As<bool>(Expr(), TypeVarValue.Bool);
                    Expect(")");
                    // The then-branch is always parsed but runs only if the surrounding code runs
                    // and the condition is true.
                    FExec = FOld && FCond;
                    Statement();
                    if (la.val == "else")
                    {
                        Get();
                        // The else-branch runs only if the surrounding code runs and the condition
                        // was false.
                        FExec = FOld && !FCond;
                        Statement();
                    }
                    FExec = FOld;
                    return;
                case "while":
                    Get();
                    Expect("(");
                    // The label is on the first token of the condition, so each Jump re-reads and
                    // re-evaluates it.
                    ObjLabel Label = scanner.Label(la);
                    do
                    {
                        // Example: while (i < 3) with i = 0 runs the body and jumps back three
                        // times. On the fourth pass the condition is false, so the body is parsed
                        // once with FExec off to move past it, and the loop ends. In non-running
                        // code As returns false, so the body is parsed once and skipped.
                        FCond = As<bool>(Expr(), TypeVarValue.Bool);
                        Expect(")");
                        FExec = FOld && FCond;
                        Statement();
                        FExec = FOld;
                        // A return inside the body sets FReturn, which stops the jump so the
                        // scanner continues past the loop toward the end of the body.
                        if (FCond && !FReturn) Jump(Label);
                    } while (FCond && !FReturn);
                    return;
                case "for":
                    Get();
                    Expect("(");
                    // The loop variable must be a plain name, with no index or field.
                    Place Var = new Place { Name = Ident() };
                    Expect("=");
                    ObjVar Beg = Expr();
                    Expect("to");
                    ObjVar End = Expr();
                    Expect(")");
                    // Both bounds are evaluated once, before the first pass, and the label is on
                    // the first token of the body, so later passes repeat only the body.
                    ObjFor For = new ObjFor(As<int>(Beg, TypeVarValue.Int), As<int>(End, TypeVarValue.Int), scanner.Label(la));
                    // The variable must already be declared as int.
                    if (Run && LoadVar(Var).ValueType != TypeVarValue.Int) RunErr("int variable expected: " + Var.Name);
                    // Example: for (i = 1 to 3) runs the body with i = 1, 2, 3. For (i = 3 to 1)
                    // turns FExec off, so the body is parsed once without running and i is left
                    // unchanged.
                    FExec = FOld && For.beg <= For.end;
                    for (int i = For.beg; ; i++)
                    {
                        if (Run) Store(Var, Value(i));
                        Statement();
                        // The loop ends after the last value, when execution is off because of
                        // reversed bounds or an enclosing skip, or when the body ran a return.
                        if (!Run || i >= For.end) break;
                        Jump(For.Label);
                    }
                    FExec = FOld;
                    return;
                case "return":
                    Get();
                    // A bare return leaves an empty ObjVar, so RetVal stays empty; a func ending
                    // that way fails in CallUser.
                    ObjVar Res = la.val == ";" ? new ObjVar() : Expr();
                    Expect(";");
                    if (Run)
                    {
                        if (Res.ValueType != TypeVarValue.None)
                        {
                            // Assign checks the value against the declared return type of CurFunc
                            // and, for a real func, stores it as a double.
                            RetVal = new ObjVar("", TypeVar.Var, CurFunc.TypeReturn);
                            Assign(ref RetVal, Res);
                        }
                        // Everything after this in the body is parsed but not run until CallUser
                        // clears FReturn.
                        FReturn = true;
                    }
                    return;
            }
            // Any other statement starts with a designator: followed by "(" it is a call whose
            // value is dropped, otherwise it is an assignment.
            Place p = Designator();
            if (la.val == "(")
                Call(p, false);
            else
            {
                Expect("=");
                ObjVar v = Expr();
                if (Run) Store(p, v);
            }
            Expect(";");
        }

        private Place Designator()
        {
            Place p = new Place { Name = Ident() };
            if (la.val == "[")
            {
                Get();
                // The index is evaluated now; in non-running code it is 0.
                p.Index = As<int>(Expr(), TypeVarValue.Int);
                p.FIndex = true;
                Expect("]");
            }
            if (la.val == ".")
            {
                Get();
                // Only one index and one field are read, so a[i].f is accepted but a.f.g or
                // a[i][j] is not.
                p.Field = Ident();
            }
            return p;
        }

        // Выражения
        private ObjVar Expr() { return Logic("||", And); }

        /// <summary>
        /// Precedence from lowest to highest: ||, &amp;&amp;, one relational operator, + and -, * /
        /// %, then unary operators and operands.
        /// </summary>
        private ObjVar And() { return Logic("&&", Rel); }

        // Правая часть && и || выполняется только при необходимости
        private ObjVar Logic(string sOp, Func<ObjVar> Next)
        {
            ObjVar x = Next();
            while (la.val == sOp)
            {
                Get();
                // For || the right side runs only when the left is false, for && only when it is
                // true. FLeft != true is !FLeft and FLeft != false is FLeft. Example: false && f()
                // parses f() with FExec off, so f is not called and x stays false.
                bool FOld = FExec, FLeft = As<bool>(x, TypeVarValue.Bool);
                FExec = FOld && FLeft != (sOp == "||");
                ObjVar y = Next();
                // When the right side runs it alone decides the result, since the left side did
                // not decide it.
                if (Run) x = Value(As<bool>(y, TypeVarValue.Bool));
                FExec = FOld;
            }
            return x;
        }

        private ObjVar Rel()
        {
            ObjVar x = Binary("+-", Mul);
            // Requiring kind Sym keeps a string literal from being taken as an operator.
            if (la.kind == Scanner.Sym && Array.IndexOf(RelOps, la.val) >= 0)
            {
                Get();
                string sOp = t.val;
                ObjVar y = Binary("+-", Mul);
                if (Run) x = Value(Compare(sOp, x, y));
            }
            return x;
        }

        private ObjVar Mul() { return Binary("*/%", Unary); }

        private ObjVar Binary(string sOps, Func<ObjVar> Next)
        {
            ObjVar x = Next();
            // Only one-character Sym tokens count, so "<=" never matches here. The loop is
            // left-associative, e.g. 8 - 3 - 2 gives 3.
            while (la.kind == Scanner.Sym && la.val.Length == 1 && sOps.Contains(la.val))
            {
                Get();
                string sOp = t.val;
                ObjVar y = Next();
                if (Run) x = Arith(sOp, x, y);
            }
            return x;
        }

        private ObjVar Unary()
        {
            ObjVar x;
            switch (la.kind)
            {
                case Scanner.Number:
                    Get();
                    // Number tokens become int and RealNumber tokens double, both with the
                    // invariant culture, so a dot is always the decimal separator.
                    return Value(int.Parse(t.val, CultureInfo.InvariantCulture));
                case Scanner.RealNumber:
                    Get();
                    return Value(double.Parse(t.val, CultureInfo.InvariantCulture));
                case Scanner.Str:
                    Get();
                    // Strips the surrounding quotes and turns each doubled quote into one, e.g.
                    // "a""b" becomes a"b.
                    return Value(t.val.Substring(1, t.val.Length - 2).Replace("\"\"", "\""));
                case Scanner.Ident:
                    Place p = Designator();
                    if (la.val == "(") return Call(p, true);
                    // In non-running code the name is not looked up, so undeclared names there
                    // raise no error.
                    return Run ? Load(p) : new ObjVar();
            }
            switch (la.val)
            {
                case "true":
                case "false":
                    Get();
                    return Value(t.val == "true");
                case "(":
                    Get();
                    x = Expr();
                    Expect(")");
                    return x;
                case "-":
                    Get();
                    x = Unary();
                    if (!Run) return x;
                    if (!IsNum(x)) RunErr("number expected");
                    // Negation keeps the type: -5 stays int and -2.5 stays real.
                    return x.ValueType == TypeVarValue.Int ? Value(-(int)x.Obj) : Value(-(double)x.Obj);
                case "!":
                    Get();
                    x = Unary();
                    return Run ? Value(!As<bool>(x, TypeVarValue.Bool)) : x;
            }
            // SynErr always throws; the return after it only satisfies the compiler.
            SynErr("unexpected \"" + la.val + "\"");
            return new ObjVar();
        }

        private ObjVar Arith(string sOp, ObjVar x, ObjVar y)
        {
            // With + and a string on either side, the text forms are joined, e.g. "n=" + 3 gives
            // n=3 and true + "x" gives truex.
            if (sOp == "+" && (x.ValueType == TypeVarValue.Str || y.ValueType == TypeVarValue.Str))
                return Value(Text(x) + Text(y));
            if (!IsNum(x) || !IsNum(y)) RunErr("type mismatch in \"" + sOp + "\"");
            // Two ints use int arithmetic, so / truncates and % keeps the sign of the left side: 7
            // / 2 is 3 and -7 % 2 is -1. Integer division by zero throws DivideByZeroException.
            if (x.ValueType == TypeVarValue.Int && y.ValueType == TypeVarValue.Int)
            {
                int a = (int)x.Obj, b = (int)y.Obj;
                switch (sOp)
                {
                    case "+": return Value(a + b);
                    case "-": return Value(a - b);
                    case "*": return Value(a * b);
                    case "/": return Value(a / b);
                    default:  return Value(a % b);
                }
            }
            // Any real operand turns both into double, e.g. 7 / 2.0 gives 3.5; dividing by 0.0
            // gives infinity or NaN rather than an error.
            double c = Convert.ToDouble(x.Obj), d = Convert.ToDouble(y.Obj);
            switch (sOp)
            {
                case "+": return Value(c + d);
                case "-": return Value(c - d);
                case "*": return Value(c * d);
                case "/": return Value(c / d);
                default:  return Value(c % d);
            }
        }

        private bool Compare(string sOp, ObjVar x, ObjVar y)
        {
            int n = 0;
            // Mixed int and real compare as doubles, so 2 == 2.0 is true. Strings compare
            // ordinally by character code, so "B" < "a". Bools allow only == and !=, with n set to
            // 0 or 1.
            if (IsNum(x) && IsNum(y))
                n = Convert.ToDouble(x.Obj).CompareTo(Convert.ToDouble(y.Obj));
            else if (x.ValueType == TypeVarValue.Str && y.ValueType == TypeVarValue.Str)
                n = string.CompareOrdinal((string)x.Obj, (string)y.Obj);
            else if (x.ValueType == TypeVarValue.Bool && y.ValueType == TypeVarValue.Bool && (sOp == "==" || sOp == "!="))
                n = x.Obj.Equals(y.Obj) ? 0 : 1;
            else
                RunErr("type mismatch in \"" + sOp + "\"");
            // The default case serves >=, the last operator in RelOps.
            switch (sOp)
            {
                case "==": return n == 0;
                case "!=": return n != 0;
                case "<":  return n < 0;
                case "<=": return n <= 0;
                case ">":  return n > 0;
                default:   return n >= 0;
            }
        }

        // Значения
        private static ObjVar Value(object o)
        {
            // Maps a .NET value to a script type by its runtime type; anything not listed, such as
            // null or an ObjServ, keeps type None.
            ObjVar v = new ObjVar("", TypeVar.Var, TypeVarValue.None);
            v.Obj = o;
            switch (o)
            {
                case int _:         v.ValueType = TypeVarValue.Int;         break;
                case double _:      v.ValueType = TypeVarValue.Real;        break;
                case string _:      v.ValueType = TypeVarValue.Str;         break;
                case bool _:        v.ValueType = TypeVarValue.Bool;        break;
                case ObjFile _:     v.ValueType = TypeVarValue.File;        break;
                case int[] _:       v.ValueType = TypeVarValue.IntArr;      break;
                case double[] _:    v.ValueType = TypeVarValue.RealArr;     break;
                case string[] _:    v.ValueType = TypeVarValue.StrArr;      break;
                case bool[] _:      v.ValueType = TypeVarValue.BoolArr;     break;
            }
            return v;
        }

        private static string Text(ObjVar v)
        {
            // Bools print in lower case as scripts write them; numbers use the invariant culture,
            // so 2.5 prints with a dot.
            if (v.Obj is bool) return (bool)v.Obj ? "true" : "false";
            return Convert.ToString(v.Obj, CultureInfo.InvariantCulture);
        }

        // Значение нужного типа (без выполнения - значение по умолчанию)
        private T As<T>(ObjVar v, TypeVarValue Type)
        {
            // Non-running code gets default(T), such as 0, false or null, without a type check, so
            // expressions there never raise type errors.
            if (!Run) return default(T);
            // Types[Type - 1] turns the expected kind back into its script name, e.g. Int gives
            // "int expected".
            if (v.ValueType != Type) RunErr(Types[(int)Type - 1] + " expected");
            return (T)v.Obj;
        }

        // Присваивание с проверкой типа; массивы присваиваются по ссылке
        private void Assign(ref ObjVar Dst, ObjVar Src)
        {
            // Arrays need exactly the same array type; other values go through Dst.CompareType.
            if (!Dst.CompareType(Src.ValueType) || (IsArr(Dst.ValueType) && Dst.ValueType != Src.ValueType))
                RunErr("type mismatch: " + Src.ValueType + " to " + Dst.ValueType);
            Dst.Obj = Dst.ValueType == TypeVarValue.Real ? Convert.ToDouble(Src.Obj) : Src.Obj;
            Dst.tp = Src.tp;
        }

        // Таблица, где объявлено имя: локальные, затем глобальные
        private TableObj<ObjVar> Table(string sName)
        {
            // Locals shadow globals of the same name; null means the name is not declared in
            // either.
            if (Locals != null && Locals.IsName(sName)) return Locals;
            return Globals.IsName(sName) ? Globals : null;
        }

        private ObjVar Elem(ObjVar v, int Index)
        {
            if (!IsArr(v.ValueType)) RunErr(v.Name + " is not an array");
            // Valid indexes run from 0 to LenArr-1, e.g. only 0, 1 and 2 for int a[3].
            if (Index < 0 || Index >= v.LenArr) RunErr("index " + Index + " out of range of " + v.Name);
            return v.ValueArray(Index);
        }

        private ObjVar LoadVar(Place p)
        {
            TableObj<ObjVar> Tab = Table(p.Name);
            if (Tab == null) RunErr("unknown name " + p.Name);
            return p.FIndex ? Elem(Tab[p.Name], p.Index) : Tab[p.Name];
        }

        private ObjVar Load(Place p)
        {
            // имя процедуры как значение
            if (Table(p.Name) == null && Funcs.IsName(p.Name) && !p.FIndex && p.Field == null)
                return new ObjVar("", TypeVar.Var, Funcs[p.Name].Type == TypeVar.Proc ? TypeVarValue.Proc : TypeVarValue.Func) { Obj = p.Name };
            ObjVar v = LoadVar(p);
            if (p.Field == null) return v;
            ArrayList List = new ArrayList();
            // Fields of a comobj are read through ComObj.Invoke with true, the same flag Call
            // passes when a value is wanted.
            if (v.ValueType == TypeVarValue.ComObj) return ComObj.Invoke(ref v, new DescrNameVar(TypeNameVar.Field, p.Field), ref List, true);
            // Any other value must be a server; Server rejects other types and unknown fields.
            ObjServ Serv = Server(v, p.Field);
            switch (p.Field)
            {
                case "Host":            return Value(Serv.Host);
                case "User":            return Value(Serv.User);
                case "Password":        return Value(Serv.Password);
                case "Title":           return Value(Serv.Title);
                case "IntervalWait":    return Value(Serv.IntervalWait);
                // The default branch serves WaitReboot and any other field that GetTypeField
                // accepts.
                default:                return Value(Serv.WaitReboot);
            }
        }

        private ObjServ Server(ObjVar v, string sField)
        {
            if (v.ValueType != TypeVarValue.Server) RunErr(v.Name + " has no field " + sField);
            // GetTypeField returns None for a name that is not a server field.
            if (((ObjServ)v.Obj).GetTypeField(sField) == TypeVarValue.None) RunErr("unknown field " + sField);
            return (ObjServ)v.Obj;
        }

        private void Store(Place p, ObjVar Val)
        {
            TableObj<ObjVar> Tab = Table(p.Name);
            if (Tab == null) RunErr("unknown variable " + p.Name);
            ObjVar v = Tab[p.Name];
            // A field target is written through the variable itself or through its indexed
            // element.
            if (p.Field != null)
                SetField(p.FIndex ? Elem(v, p.Index) : v, p.Field, Val);
            else if (!p.FIndex)
            {
                // Assign works on the table's ObjVar, and writing it back keeps the table entry
                // current.
                Assign(ref v, Val);
                Tab[p.Name] = v;
            }
            else
            {
                ObjVar e = Elem(v, p.Index);
                // Giving the element the array's scalar kind, e.g. IntArr minus the offset gives
                // Int, makes Assign check the value against the element type.
                e.ValueType = v.ValueType - (TypeVarValue.RealArr - TypeVarValue.Real);     // пустой элемент comobj
                Assign(ref e, Val);
                // The element is written back cast to the array's element type; a comobj array
                // stores the whole ObjVar, and every kind not listed falls to the string branch.
                switch (v.ValueType)
                {
                    case TypeVarValue.RealArr:      v.SetValueArr(p.Index, (double)e.Obj);  break;
                    case TypeVarValue.IntArr:       v.SetValueArr(p.Index, (int)e.Obj);     break;
                    case TypeVarValue.BoolArr:      v.SetValueArr(p.Index, (bool)e.Obj);    break;
                    case TypeVarValue.FileArr:      v.SetValueArr(p.Index, (ObjFile)e.Obj); break;
                    case TypeVarValue.ServerArr:    v.SetValueArr(p.Index, (ObjServ)e.Obj); break;
                    case TypeVarValue.ComObjArr:    v.SetValueArr(p.Index, e);              break;
                    default:                        v.SetValueArr(p.Index, (string)e.Obj);  break;
                }
            }
        }

        private void SetField(ObjVar v, string sField, ObjVar Val)
        {
            // The value is wrapped in a list because ComObj.Invoke takes its arguments that way;
            // false means no result is expected.
            ArrayList List = new ArrayList { Val };
            if (v.ValueType == TypeVarValue.ComObj)
            {
                ComObj.Invoke(ref v, new DescrNameVar(TypeNameVar.Field, sField), ref List, false);
                return;
            }
            ObjServ Serv = Server(v, sField);
            // Checks the value against the field's own type before writing, so Host needs a string
            // and IntervalWait an int.
            ObjVar f = new ObjVar(sField, TypeVar.Var, Serv.GetTypeField(sField));
            Assign(ref f, Val);
            switch (sField)
            {
                case "Host":            Serv.Host = (string)f.Obj;          break;
                case "User":            Serv.User = (string)f.Obj;          break;
                case "Password":        Serv.Password = (string)f.Obj;      break;
                case "Title":           Serv.Title = (string)f.Obj;         break;
                case "IntervalWait":    Serv.IntervalWait = (int)f.Obj;     break;
                default:                Serv.WaitReboot = (int)f.Obj;       break;
            }
        }

        // Вызовы
        private ObjFunc Function(Place p)
        {
            string sName = p.Name;
            // A name declared as a variable is called indirectly: its value must be a Proc or Func
            // holding the target name, e.g. after proc p; p = Work; the call p() runs Work.
            if (Table(p.Name) != null)
            {
                ObjVar v = LoadVar(p);
                if (v.ValueType != TypeVarValue.Proc && v.ValueType != TypeVarValue.Func) RunErr(p.Name + " is not a proc or func");
                sName = (string)v.Obj;
            }
            if (!Funcs.IsName(sName)) RunErr("unknown proc or func " + sName);
            return Funcs[sName];
        }

        private ObjVar Call(Place p, bool FValue)
        {
            // The target is resolved only when running and not calling a method; otherwise an
            // empty ObjFunc lets the arguments be parsed without effect.
            ObjFunc f = Run && p.Field == null ? Function(p) : new ObjFunc();
            List<ObjVar> Par = new List<ObjVar>();
            Place Dest = null;      // аргумент, в который пишет FileOpen или MoveNext
            Expect("(");
            while (la.val != ")")
            {
                if (Par.Count > 0) Expect(",");
                // FileOpen's first argument and MoveNext's second are written by the call, so they
                // are read as designators and their places kept in Dest; for other built-ins the
                // -1 never matches.
                if (f.FExternal && Par.Count == (f.ID == (int)Fn.FileOpen ? 0 : f.ID == (int)Fn.MoveNext ? 1 : -1))
                {
                    Dest = Designator();
                    Par.Add(LoadVar(Dest));
                }
                else
                    Par.Add(Expr());
            }
            Get();
            // Non-running code stops here, after the arguments have moved the scanner past the
            // call.
            if (!Run) return new ObjVar();
            // A call with a field, obj.Method(...), goes to the comobj through ComObj.Invoke with
            // the arguments as a list.
            if (p.Field != null)
            {
                ObjVar o = LoadVar(p);
                ArrayList List = new ArrayList(Par);
                if (o.ValueType != TypeVarValue.ComObj) RunErr(p.Name + " is not a comobj");
                return ComObj.Invoke(ref o, new DescrNameVar(TypeNameVar.Method, p.Field), ref List, FValue);
            }
            if (Par.Count != f.NumPar) RunErr("wrong number of parameters of " + f.Name);
            // A proc used inside an expression is an error, while a func used as a statement just
            // drops its value.
            if (FValue && f.Type == TypeVar.Proc) RunErr("proc " + f.Name + " has no value");
            return f.FExternal ? CallExternal(f, Par, Dest) : CallUser(f, Par);
        }

        // Вызов процедуры скрипта: новая таблица переменных, переход к параметрам и возврат назад
        private ObjVar CallUser(ObjFunc f, List<ObjVar> Par)
        {
            // The position after the call's ")" and the current t are saved, so parsing resumes
            // exactly after the call once the body has run.
            ObjLabel Back = scanner.Label(la);
            Token tCall = t;
            // Saving Locals and CurFunc and restoring them below lets calls nest and recurse, each
            // with its own locals.
            TableObj<ObjVar> OldLocals = Locals;
            ObjFunc OldFunc = CurFunc;
            Locals = new TableObj<ObjVar>();
            CurFunc = f;
            RetVal = new ObjVar();
            // Jumps to the parameter list, where Params binds the arguments and Body runs the code
            // with FExec as it was at the call site.
            Jump(f.LabelFunc);
            Params(Par);
            Body();
            ObjVar Res = RetVal;
            RetVal = new ObjVar();
            // Clearing FReturn limits the return's effect to this call, so the caller keeps
            // running.
            FReturn = false;
            Locals = OldLocals;
            CurFunc = OldFunc;
            Jump(Back);
            // Restoring t keeps run-error positions at the call rather than inside the callee.
            t = tCall;
            // A func whose body ended without returning a value is an error, reported at the call.
            if (f.Type == TypeVar.Func && Res.ValueType == TypeVarValue.None) RunErr("func " + f.Name + " returns no value");
            return Res;
        }

        private void AddFunc(Fn ID, string sParam, TypeVarValue Ret, string sName = null)
        {
            // The enum name is the script name unless one is given, as for DateStr methods. The
            // parameter count is the number of comma-separated type names, e.g. "string,bool"
            // gives 2 and "" gives 0.
            sName = sName ?? ID.ToString();
            Funcs.Add(sName, new ObjFunc((int)ID, sName, Ret == TypeVarValue.None ? TypeVar.Proc : TypeVar.Func,
                                         sParam == "" ? 0 : sParam.Split(',').Length, sParam, Ret));
        }

        // Таблица встроенных процедур и функций
        private void AddFuncs()
        {
            TypeVarValue None = TypeVarValue.None, Int = TypeVarValue.Int, Str = TypeVarValue.Str, Bool = TypeVarValue.Bool;
            // CallExternal reads these parameter strings back per index through f.TypeParam to
            // check each argument.
            AddFunc(Fn.Out, "var", None);
            AddFunc(Fn.OutLog, "string,bool", None);
            AddFunc(Fn.Exit, "int", None);
            AddFunc(Fn.WaitKey, "bool", None);
            AddFunc(Fn.Len, "array", Int);
            AddFunc(Fn.Int, "var", Int);
            AddFunc(Fn.Real, "var", TypeVarValue.Real);
            AddFunc(Fn.Now, "", Str);
            // функции DateStr под своими именами: параметры и результат - real, int, string
            Type[] NetTypes = { typeof(double), typeof(int), typeof(string) };
            // Each public static DateStr method becomes a built-in of its own name when its return
            // type and all parameter types are double, int or string. The .NET types map to script
            // names through Types, e.g. int maps to "int".
            foreach (MethodInfo m in typeof(DateStr).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                // An unsupported parameter type becomes "", which excludes the method in the next
                // check.
                string[] Param = Array.ConvertAll(m.GetParameters(), x => Array.IndexOf(NetTypes, x.ParameterType) < 0 ? "" : Types[Array.IndexOf(NetTypes, x.ParameterType)]);
                if (Array.IndexOf(NetTypes, m.ReturnType) >= 0 && Array.IndexOf(Param, "") < 0)
                    AddFunc(Fn.DateStr, string.Join(",", Param), (TypeVarValue)(Array.IndexOf(NetTypes, m.ReturnType) + 1), m.Name);
            }
            AddFunc(Fn.FileOpen, "file,string,string", None);
            AddFunc(Fn.ReadLine, "file", Str);
            AddFunc(Fn.Eof, "file", Bool);
            AddFunc(Fn.WriteLine, "file,string", None);
            AddFunc(Fn.FileClose, "file", None);
            AddFunc(Fn.RunProcess, "string,string,string,bool,int", Bool);
            AddFunc(Fn.FtpOpen, "string,int,string,string", None);
            AddFunc(Fn.FtpUploadFile, "string,string", Bool);
            AddFunc(Fn.FtpDownloadFile, "string,string", Bool);
            AddFunc(Fn.FtpListDirectory, "string,bool", TypeVarValue.StrArr);
            AddFunc(Fn.FtpListNameFile, "string,bool", TypeVarValue.StrArr);
            AddFunc(Fn.FtpErr, "", Str);
            AddFunc(Fn.MailOpen, "string,int,string,string,string,string,string", None);
            AddFunc(Fn.MailSend, "string,string,string", Bool);
            AddFunc(Fn.MailErr, "", Str);
            AddFunc(Fn.MailClose, "", None);
            AddFunc(Fn.ScriptOpen, "string,string", None);
            AddFunc(Fn.ScriptLoad, "string", None);
            AddFunc(Fn.ScriptRun, "string,string,array", TypeVarValue.Var);
            AddFunc(Fn.ScriptReset, "", None);
            AddFunc(Fn.ScriptClose, "", None);
            AddFunc(Fn.ServerReboot, "server", Bool);
            AddFunc(Fn.CreateObject, "string", TypeVarValue.ComObj);
            AddFunc(Fn.GetEnumerator, "comobj", TypeVarValue.ComObj);
            AddFunc(Fn.MoveNext, "comobj,comobj", Bool);
            AddFunc(Fn.Reset, "comobj", None);
            AddFunc(Fn.Current, "comobj", TypeVarValue.ComObj);
        }

        // Объект FTP, Mail или Script, созданный своим Open
        private T Opened<T>(T Obj, string sOpen)
        {
            // Raises a run error naming the Open call that must come first.
            if (Obj == null) RunErr(sOpen + " was not called");
            return Obj;
        }

        // Файл, открытый для чтения или записи
        private ObjFile FileArg(ObjVar v, bool FRead)
        {
            ObjFile f = (ObjFile)v.Obj;
            // A file needs oFR to be read and oFW to be written; the one needed must be non-null.
            if (FRead ? f.oFR == null : f.oFW == null) RunErr("file " + f.Name + " is not open for " + (FRead ? "reading" : "writing"));
            return f;
        }

        // Ожидание с выводом символа на консоль
        private T Wait<T>(Func<T> Act)
        {
            // The finally block stops the indicator even when Act throws, so a failing transfer
            // does not leave it running.
            oWait.Start();
            try { return Act(); }
            finally { oWait.Stop(); }
        }

        // Вызов процедуры скрипта JScript; массив object[] переводится в тип, названный в TypeResult
        private ObjVar ScriptRun(string sProc, string sType, ObjVar Arr)
        {
            // Param is sized from the array argument, with Math.Max keeping the size at least 0.
            object[] Param = new object[Math.Max(Arr.LenArr, 0)];
            // Elements are copied so the script procedure gets a plain object array, which Run
            // receives by ref.
            if (Arr.Obj != null) ((Array)Arr.Obj).CopyTo(Param, 0);
            object Res = Opened(oScript, "ScriptOpen").Run(sProc, sType, ref Param);
            // An array result needs a typed array name in sType, e.g. "array of int" turns
            // object[] {1, 2} into int[] {1, 2}, which Value maps to IntArr.
            if (Res is object[] && sType != "none")
            {
                object[] Src = (object[])Res;
                switch (sType)
                {
                    case "array of real":   Res = Array.ConvertAll(Src, x => Convert.ToDouble(x));                                  break;
                    case "array of int":    Res = Array.ConvertAll(Src, x => Convert.ToInt32(x));                                   break;
                    case "array of string": Res = Array.ConvertAll(Src, x => Convert.ToString(x, CultureInfo.InvariantCulture));   break;
                    case "array of bool":   Res = Array.ConvertAll(Src, x => Convert.ToBoolean(x));                                 break;
                    default:                RunErr("ScriptRun: an array result needs \"array of real/int/string/bool\"");       break;
                }
            }
            // With sType "none" the call returns an empty value, whatever the script procedure
            // gave back.
            return sType == "none" ? new ObjVar() : Value(Res);
        }

        private ObjVar CallExternal(ObjFunc f, List<ObjVar> Par, Place Dest)
        {
            // Checks each argument against its declared kind: Array accepts any array type, Var
            // accepts anything, and other kinds go through ObjVar.CompareType. The casts of
            // Par[i].Obj below depend on this check.
            for (int i = 0; i < Par.Count; i++)
            {
                TypeVarValue Tp = f.TypeParam(i);
                if (Tp == TypeVarValue.Array ? !IsArr(Par[i].ValueType) : Tp != TypeVarValue.Var && !new ObjVar("", TypeVar.Var, Tp).CompareType(Par[i].ValueType))
                    RunErr("parameter " + (i + 1) + " of " + f.Name + ": type mismatch");
            }
            switch ((Fn)f.ID)
            {
                case Fn.Out:
                    OutLog(Text(Par[0]), false);        // в журнале раньше, чем на консоли
                    Console.WriteLine(Text(Par[0]));
                    break;
                case Fn.OutLog:
                    OutLog((string)Par[0].Obj, (bool)Par[1].Obj);
                    break;
                case Fn.Exit:
                    // Result is set before throwing, so Parse's caller sees the exit code after
                    // ExitScript unwinds.
                    Result = (int)Par[0].Obj;
                    throw new ExitScript();
                case Fn.WaitKey:
                    FKey = (bool)Par[0].Obj;
                    break;
                case Fn.Len:
                    return Value(Par[0].LenArr);
                case Fn.Int:
                case Fn.Real:
                    ObjVar x = Par[0];
                    // A string is first parsed as an invariant-culture double, e.g. "3.7" gives
                    // 3.7. Int then truncates toward zero, so Int("3.7") is 3 and Int(-2.9) is -2.
                    if (x.ValueType == TypeVarValue.Str) x = Value(double.Parse((string)x.Obj, CultureInfo.InvariantCulture));
                    if (!IsNum(x)) RunErr(f.Name + ": number or string expected");
                    double d = Convert.ToDouble(x.Obj);
                    return f.ID == (int)Fn.Int ? Value((int)d) : Value(d);
                case Fn.Now:
                    return Value(DateStr.ConvertDateTimeToStr(DateTime.Now));
                case Fn.DateStr:
                    // The method is found by the built-in's name and the arguments are converted
                    // to its parameter types. DoNotWrapExceptions lets the method's own exception
                    // reach Parse unwrapped.
                    MethodInfo m = typeof(DateStr).GetMethod(f.Name);
                    object[] a = new object[Par.Count];
                    for (int i = 0; i < a.Length; i++)
                        a[i] = Convert.ChangeType(Par[i].Obj, m.GetParameters()[i].ParameterType);
                    return Value(m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, a, null));
                case Fn.FileOpen:
                    string sMode = (string)Par[2].Obj;
                    if (sMode != "read" && sMode != "write" && sMode != "append") RunErr("unknown file mode " + sMode);
                    // The new ObjFile is stored into the variable named by the first argument,
                    // kept in Dest. "read" opens for reading, while "write" and "append" open for
                    // writing, with append set only for "append".
                    Store(Dest, Value(new ObjFile(Dest.Name, (string)Par[1].Obj, sMode == "read" ? FileAccess.Read : FileAccess.Write, sMode == "append")));
                    break;
                case Fn.ReadLine:
                    // At end of file ReadLine returns null, which becomes an empty string.
                    return Value(FileArg(Par[0], true).oFR.ReadLine() ?? "");
                case Fn.Eof:
                    return Value(FileArg(Par[0], true).oFR.EndOfStream);
                case Fn.WriteLine:
                    FileArg(Par[0], false).oFW.WriteLine((string)Par[1].Obj);
                    break;
                case Fn.FileClose:
                    // Closes whichever of the reader and writer exist.
                    ObjFile File = (ObjFile)Par[0].Obj;
                    if (File.oFR != null) File.oFR.Close();
                    if (File.oFW != null) File.oFW.Close();
                    break;
                case Fn.RunProcess:
                    Func<bool> Proc = () => new UserProcess().Run((string)Par[0].Obj, (string)Par[1].Obj, (string)Par[2].Obj, (bool)Par[3].Obj, (int)Par[4].Obj);
                    // When the fourth argument is true the run goes through Wait, so the indicator
                    // shows while it lasts.
                    return Value((bool)Par[3].Obj ? Wait(Proc) : Proc());
                case Fn.FtpOpen:
                    // A new FtpOpen replaces any earlier FTP object.
                    oFtp = new FTP((string)Par[0].Obj, (int)Par[1].Obj, (string)Par[2].Obj, (string)Par[3].Obj);
                    break;
                case Fn.FtpUploadFile:
                    return Value(Wait(() => Opened(oFtp, "FtpOpen").UploadFile((string)Par[0].Obj, (string)Par[1].Obj)));
                case Fn.FtpDownloadFile:
                    return Value(Wait(() => Opened(oFtp, "FtpOpen").DownloadFile((string)Par[0].Obj, (string)Par[1].Obj)));
                case Fn.FtpListDirectory:
                    return Value(Opened(oFtp, "FtpOpen").ListDirectory((string)Par[0].Obj, (bool)Par[1].Obj));
                case Fn.FtpListNameFile:
                    return Value(Opened(oFtp, "FtpOpen").ListNameFile((string)Par[0].Obj, (bool)Par[1].Obj));
                case Fn.FtpErr:
                    return Value(Opened(oFtp, "FtpOpen").Err);
                case Fn.MailOpen:
                    oMail = new Mail((string)Par[0].Obj, (int)Par[1].Obj, (string)Par[2].Obj, (string)Par[3].Obj,
                                     (string)Par[4].Obj, (string)Par[5].Obj, (string)Par[6].Obj);
                    break;
                case Fn.MailSend:
                    return Value(Wait(() => Opened(oMail, "MailOpen").MailSend((string)Par[0].Obj, (string)Par[1].Obj, (string)Par[2].Obj)));
                case Fn.MailErr:
                    return Value(Opened(oMail, "MailOpen").Err);
                case Fn.MailClose:
                    Opened(oMail, "MailOpen").MailClose();
                    // Clearing oMail makes later mail calls fail in Opened until MailOpen runs
                    // again.
                    oMail = null;
                    break;
                case Fn.ScriptOpen:
                    oScript = new Script((string)Par[0].Obj, (string)Par[1].Obj);
                    break;
                case Fn.ScriptLoad:
                    // ScriptLoad also sets oScript, so later script calls accept either; their
                    // error text names ScriptOpen for both.
                    oScript = new Script((string)Par[0].Obj);
                    break;
                case Fn.ScriptRun:
                    return ScriptRun((string)Par[0].Obj, (string)Par[1].Obj, Par[2]);
                case Fn.ScriptReset:
                    Opened(oScript, "ScriptOpen").Reset();
                    break;
                case Fn.ScriptClose:
                    Opened(oScript, "ScriptOpen").Close();
                    oScript = null;
                    break;
                case Fn.ServerReboot:
                    ObjServ Serv = (ObjServ)Par[0].Obj;
                    // After Reboot the call sleeps WaitReboot seconds and then pings, with both
                    // running inside Wait.
                    Serv.oRS.Reboot();
                    bool FPing = Wait(() => { Thread.Sleep(Serv.WaitReboot * 1000); return Serv.oRS.Ping(); });
                    // The status is kept on the server object and logged without being saved to
                    // file.
                    Serv.Status = FPing ? "OK" : "Error";
                    OutLog("Server " + Serv.Title + " (" + Serv.Host + "): " + Serv.Status, false);
                    return Value(FPing);
                case Fn.CreateObject:
                    return ComObj.Create((string)Par[0].Obj);
                case Fn.GetEnumerator:
                    ObjVar Obj = Par[0];
                    return ComObj.Enumerator(ref Obj);
                case Fn.MoveNext:
                    ObjVar Enum = Par[0], Elem = Par[1];
                    bool FNext = ComObj.MoveNext(ref Enum, ref Elem);
                    // The element from MoveNext is stored back into the variable named by the
                    // second argument.
                    Store(Dest, Elem);
                    return Value(FNext);
                case Fn.Reset:
                    Obj = Par[0];
                    ComObj.Reset(ref Obj);
                    break;
                case Fn.Current:
                    Obj = Par[0];
                    return ComObj.Current(ref Obj);
            }
            // Procedures and every case that breaks return an empty ObjVar, the same value a bare
            // return leaves.
            return new ObjVar();
        }
    }
}
