// Замена COM-компонента MSScriptControl (только Windows): вызываемые члены ScriptControl и Error.
// JScript выполняется библиотекой Jint; для VBScript интерпретатора нет, AddCode сообщает об этом.
using System;
using Jint;
using Jint.Runtime;

namespace MSScriptControl
{
    public class Error
    {
        public int Line;
        public int Column;
        public string Text = "";
    }

    public class ScriptControl
    {
        private Engine oEngine = new Engine();
        public string Language = "";
        public Error Error = new Error();

        // Добавление кода скрипта
        public void AddCode(string Code)
        {
            if (!String.Equals(Language, "JScript", StringComparison.OrdinalIgnoreCase))
                Fail("Language " + Language + " is not supported here: only JScript runs", 0, 0);
            Call(() => oEngine.Execute(Code));
        }

        // Вызов процедуры скрипта
        public object Run(string ProcedureName, ref object[] Parameters)
        {
            object[] Par = Parameters;
            object Res = null;
            Call(() => Res = oEngine.Invoke(ProcedureName, Par).ToObject());
            return Res;
        }

        // Сброс кода скрипта
        public void Reset()
        {
            oEngine = new Engine();
            Error = new Error();
        }

        // Выполнение с заполнением Error при ошибке скрипта
        private void Call(Action Act)
        {
            try
            {
                Act();
            }
            catch (JavaScriptException e)
            {
                Fail(e.Error.ToString(), e.Location.Start.Line, e.Location.Start.Column + 1);
            }
            catch (Acornima.ParseErrorException e)
            {
                Fail(e.Description, e.LineNumber, e.Column);
            }
        }

        private void Fail(string Text, int Line, int Column)
        {
            Error = new Error { Line = Line, Column = Column, Text = Text };
            throw new Exception("Script error");
        }
    }
}
