using System;

namespace TableSymb
{
	// Вид объекта: переменная, процедура или функция
	public enum TypeVar { Var, Proc, Func };

	// Тип значения переменной (массив = скаляр + 9)
	public enum TypeVarValue
	{
		None, Real, Int, Str, Bool, File, Server, ComObj, Proc, Func,
		RealArr, IntArr, StrArr, BoolArr, FileArr, ServerArr, ComObjArr, ProcArr, FuncArr,
		Array, Var
	};

	// Вид имени после точки: поле (свойство) или метод
	public enum TypeNameVar { Field, Method };

	// Описание имени после точки
	public struct DescrNameVar
	{
		public TypeNameVar Type;
		public string NameMethod;

		public DescrNameVar(TypeNameVar Type, string NameMethod)
		{
			this.Type = Type;
			this.NameMethod = NameMethod;
		}
	};
}
