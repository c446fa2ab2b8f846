/*
 * Holds the value types of an interpreter's symbol tables and the late-bound calls made on COM
 * objects. ObjVar keeps any value in its untyped Obj field together with a TypeVarValue tag, and
 * CompareType decides which tags may be assigned to it. Arrays are allocated by its first
 * constructor and read element by element through ValueArray. ObjFunc, ObjLabel and ObjFor
 * describe procedures and loops by remembered reading positions, ObjServ and ObjFile wrap a remote
 * server object and a 1251-encoded file, and TableObj maps names to any of these. ComObj creates
 * objects from a ProgID and calls, enumerates and reads them through reflection, returning the
 * results as ObjVar.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;

using System.Reflection;
using System.Collections.Generic;


namespace TableSymb
{
	// Типы переменных
	public struct ObjVar
	{
		/// <summary>
		/// The value itself, as given by ValueType: a boxed double, int or bool, a string, an
		/// array, an ObjFile or ObjServ, or a COM object.
		/// </summary>
		public Object Obj;					
		/// <summary>
		/// Runtime type used for reflective calls; only the ComObj methods set it, and the
		/// constructors leave it null.
		/// </summary>
		public Type tp;
		public string Name;
		public TypeVar VarType;				
		public TypeVarValue ValueType;		

		/// <summary>
		/// Value is the array length for the array tags and is ignored otherwise; a negative length
		/// throws. Scalars start at zero, false or an empty string, File and Server get a fresh
		/// object, and ComObj starts as null. Elements of string, Proc and Func arrays start as
		/// null, not as empty strings.
		/// </summary>
		public ObjVar(string VarName, TypeVar Type, TypeVarValue ValType, int Value)
		{
			Obj = null;
			tp = null;

			Name = VarName;
			VarType = Type;
			ValueType = ValType;

			switch ( ValType)
			{
				case TypeVarValue.RealArr :		Obj = new double[Value];		break;
				case TypeVarValue.IntArr :		Obj = new int[Value];			break;
				case TypeVarValue.StrArr :		Obj = new string[Value];		break;
				case TypeVarValue.BoolArr :		Obj = new bool[Value];			break;
				case TypeVarValue.FileArr :		Obj = new ObjFile[Value];		break;
				case TypeVarValue.ServerArr :	Obj = new ObjServ[Value];		break;
				case TypeVarValue.ComObjArr :	Obj = new ObjVar[Value];		break;
				case TypeVarValue.ProcArr :		Obj = new string[Value];		break;
				case TypeVarValue.FuncArr :		Obj = new string[Value];		break;
				case TypeVarValue.Real :		Obj = (double)0;				break;
				case TypeVarValue.Int :			Obj = 0;						break;
				case TypeVarValue.Str :			Obj = "";						break;
				case TypeVarValue.Bool :		Obj = false;					break;
				case TypeVarValue.File :		Obj = new ObjFile();			break;
				case TypeVarValue.Server :		Obj = new ObjServ();			break;
				case TypeVarValue.ComObj :		Obj = null; tp = null;			break;
				case TypeVarValue.Proc :		Obj = "";						break;
				case TypeVarValue.Func :		Obj = "";						break;
			}
		}

		/// <summary>
		/// Unlike the constructor above, every tag except the four scalar ones leaves Obj null, so
		/// arrays stay unallocated and LenArr reports -1.
		/// </summary>
		public ObjVar(string VarName, TypeVar Type, TypeVarValue ValType)
		{
			tp = null;

			Name = VarName;
			VarType = Type;
			ValueType = ValType;

			switch ( ValType)
			{
				case TypeVarValue.Real :		Obj = (double)0;	break;
				case TypeVarValue.Int :			Obj = 0;			break;
				case TypeVarValue.Str :			Obj = "";			break;
				case TypeVarValue.Bool :		Obj = false;		break;
				default :						Obj = null;			break;
			}
		}

		//true, если типы совпадают
		public bool CompareType(TypeVarValue Type)
		{
			// Direction matters: ValueType is the receiving variable's tag and Type is the
			// incoming one. An Int fits a Real, but a Real does not fit an Int. Each array accepts
			// its element tag (a RealArr also takes an Int), the object-like tags accept None, Str
			// accepts Proc and Func, and each of those accepts Str. Receivers with no case here
			// give false.
			bool FlagRes = false;

			switch (ValueType)
			{
				case TypeVarValue.RealArr :		if ( ( Type == TypeVarValue.RealArr) || ( Type == TypeVarValue.Real) || ( Type == TypeVarValue.Int))
													FlagRes = true;
												break;
				case TypeVarValue.IntArr :		if ( ( Type == TypeVarValue.IntArr) || ( Type == TypeVarValue.Int))
													FlagRes = true;
												break;
				case TypeVarValue.StrArr :		if ( ( Type == TypeVarValue.StrArr) || ( Type == TypeVarValue.Str))
													FlagRes = true;
												break;
				case TypeVarValue.BoolArr :		if ( ( Type == TypeVarValue.BoolArr) || ( Type == TypeVarValue.Bool))
													FlagRes = true;
												break;
				case TypeVarValue.FileArr :		if ( ( Type == TypeVarValue.FileArr) || ( Type == TypeVarValue.File) || ( Type == TypeVarValue.None))
													FlagRes = true;
												break;
				case TypeVarValue.ServerArr :	if ( ( Type == TypeVarValue.ServerArr) || ( Type == TypeVarValue.Server) || ( Type == TypeVarValue.None))
													FlagRes = true;
												break;
				case TypeVarValue.ComObjArr :	if ( ( Type == TypeVarValue.ComObjArr) || ( Type == TypeVarValue.ComObj) || ( Type == TypeVarValue.None))
													FlagRes = true;
												break;
				case TypeVarValue.ProcArr :		if ( ( Type == TypeVarValue.ProcArr) || ( Type == TypeVarValue.Proc) || ( Type == TypeVarValue.None))
													FlagRes = true;
												break;
				case TypeVarValue.FuncArr :		if ( ( Type == TypeVarValue.FuncArr) || ( Type == TypeVarValue.Func) || ( Type == TypeVarValue.None))
													FlagRes = true;
												break;
				case TypeVarValue.Real :		if ( ( Type == TypeVarValue.Real) || ( Type == TypeVarValue.Int))
													FlagRes = true;
												break;
				case TypeVarValue.Int :			if ( Type == TypeVarValue.Int)
													FlagRes = true;
												break;
				case TypeVarValue.Str :			if ( ( Type == TypeVarValue.Str) || ( Type == TypeVarValue.Proc) || ( Type == TypeVarValue.Func))
													FlagRes = true;
												break;
				case TypeVarValue.Bool :		if ( Type == TypeVarValue.Bool)
													FlagRes = true;
												break;
				case TypeVarValue.File :		if ( ( Type == TypeVarValue.File) || ( Type == TypeVarValue.None))
													FlagRes = true;
												break;
				case TypeVarValue.Server :		if ( ( Type == TypeVarValue.Server) || ( Type == TypeVarValue.None))
													FlagRes = true;
												break;
				case TypeVarValue.ComObj :		if ( ( Type == TypeVarValue.ComObj) || ( Type == TypeVarValue.None))
													FlagRes = true;
												break;
				case TypeVarValue.Proc :		if ( ( Type == TypeVarValue.Proc) || ( Type == TypeVarValue.Str) || ( Type == TypeVarValue.None))
													FlagRes = true;
												break;
				case TypeVarValue.Func :		if ( ( Type == TypeVarValue.Func) || ( Type == TypeVarValue.Str) || ( Type == TypeVarValue.None))
													FlagRes = true;
												break;
			}

			return FlagRes;
		}

		/// <summary>
		/// Each overload casts Obj to one array type, so the call must match ValueType, or an
		/// InvalidCastException follows; a null Obj or an index outside the array also throws.
		/// Arrays are shared references, so a write through a copy of this struct still reaches the
		/// same array.
		/// </summary>
		public void SetValueArr(int Index, double Value)	{ ((double[])Obj)[Index] = Value; }
		public void SetValueArr(int Index, int Value)		{ ((int[])Obj)[Index] = Value; }
		public void SetValueArr(int Index, string Value)	{ ((string[])Obj)[Index] = Value; }
		public void SetValueArr(int Index, bool Value)		{ ((bool[])Obj)[Index] = Value; }
		public void SetValueArr(int Index, ObjFile Value)	{ ((ObjFile[])Obj)[Index] = Value; }
		public void SetValueArr(int Index, ObjServ Value)	{ ((ObjServ[])Obj)[Index] = Value; }
		public void SetValueArr(int Index, ObjVar Value)	{ ((ObjVar[])Obj)[Index] = Value; }

		/// <summary>
		/// Builds an element value tagged with the element type; an IntArr, for example, gives an
		/// Int holding the stored int. For an unallocated array Obj stays null, and for non-array
		/// tags only VarType is set. Name is never filled in.
		/// </summary>
		public ObjVar ValueArray(int Index)
		{
			ObjVar OutVar = new ObjVar();
			OutVar.VarType = TypeVar.Var;

			switch (ValueType)
			{
				case TypeVarValue.RealArr :		OutVar.ValueType = TypeVarValue.Real;
												if ( Obj != null)
													OutVar.Obj = ((double[])Obj)[Index];
												break;
				case TypeVarValue.IntArr :		OutVar.ValueType = TypeVarValue.Int;
												if ( Obj != null)
													OutVar.Obj = ((int[])Obj)[Index];
												break;
				case TypeVarValue.StrArr :		OutVar.ValueType = TypeVarValue.Str;
												if ( Obj != null)
													OutVar.Obj = ((string[])Obj)[Index];
												break;
				case TypeVarValue.BoolArr :		OutVar.ValueType = TypeVarValue.Bool;
												if ( Obj != null)
													OutVar.Obj = ((bool[])Obj)[Index];
												break;
				case TypeVarValue.FileArr :		OutVar.ValueType = TypeVarValue.File;
												if ( Obj != null)
													OutVar.Obj = ((ObjFile[])Obj)[Index];
												break;
				case TypeVarValue.ServerArr :	OutVar.ValueType = TypeVarValue.Server;
												if ( Obj != null)
													OutVar.Obj = ((ObjServ[])Obj)[Index];
												break;
				case TypeVarValue.ComObjArr :	OutVar.ValueType = TypeVarValue.ComObj;
												// Here the stored ObjVar replaces OutVar whole, so
												// its own VarType, ValueType and tp come back
												// instead of the values set above. An element that
												// was never assigned returns a default ObjVar.
												if ( Obj != null)
													OutVar = ((ObjVar[])Obj)[Index];
												break;
				case TypeVarValue.ProcArr :		OutVar.ValueType = TypeVarValue.Proc;
													if ( Obj != null)
													OutVar.Obj = ((string[])Obj)[Index];
												break;
				case TypeVarValue.FuncArr :		OutVar.ValueType = TypeVarValue.Func;
												if ( Obj != null)
													OutVar.Obj = ((string[])Obj)[Index];
												break;
			}
			return OutVar;
		}

		/// <summary>
		/// -1 means that no array is allocated. Non-array tags that hold a value give 0, so 0 alone
		/// does not tell an empty array from a scalar.
		/// </summary>
		public int LenArr
		{
			get
			{
				if ( Obj == null)
					return -1;

				switch (ValueType)
				{
					case TypeVarValue.RealArr :		return ((double[])Obj).Length;
					case TypeVarValue.IntArr :		return ((int[])Obj).Length;
					case TypeVarValue.StrArr :		return ((string[])Obj).Length;
					case TypeVarValue.BoolArr :		return ((bool[])Obj).Length;
					case TypeVarValue.FileArr :		return ((ObjFile[])Obj).Length;
					case TypeVarValue.ServerArr :	return ((ObjServ[])Obj).Length;
					case TypeVarValue.ComObjArr :	return ((ObjVar[])Obj).Length;
					case TypeVarValue.ProcArr :		return ((string[])Obj).Length;
					case TypeVarValue.FuncArr :		return ((string[])Obj).Length;
					default :						return 0;
				}
			}
		}
	}

	// Тип процедуры или функции
	public struct ObjFunc
	{
		/// <summary>
		/// Describes a procedure or function. External ones are known by ID, parameter count and
		/// type list; script ones by the ObjLabel where their body starts.
		/// </summary>
		public int ID;
		public string Name;				// имя процедуры или функции

		// системные переменные
		public TypeVar Type;			// тип выражения
		public int NumPar;				// количество входных параметров
		public string TypeInParam;		// список типов входных параметров
		public TypeVarValue TypeReturn;	// тип возвращаемого значения (для функций) 

		public bool FExternal;			// внешняя процедура/функция
		public ObjLabel LabelFunc;		// описание начала процедуры/функции

		/// <summary>
		/// For external routines: FExternal is set and the label is left empty.
		/// </summary>
		public ObjFunc( int ID, string FuncName, TypeVar FuncType, int FuncNumPar,
						string FuncTypeInParam, TypeVarValue FuncTypeReturn)
		{
			this.ID = ID;
			Name = FuncName;
			Type = FuncType;
			NumPar = FuncNumPar;
			TypeInParam = FuncTypeInParam;
			TypeReturn = FuncTypeReturn;
			FExternal = true;
			LabelFunc = new ObjLabel();
		}

		/// <summary>
		/// For routines defined in the script: only the start label is known, so there are no
		/// parameters and the return type is None.
		/// </summary>
		public ObjFunc( string FuncName, TypeVar FuncType, ObjLabel Label)
		{
			ID = 0;
			Name = FuncName;
			Type = FuncType;
			NumPar = 0;
			TypeInParam = "";
			TypeReturn = TypeVarValue.None;
			LabelFunc = Label;
			FExternal = false;
		}

		// Получить тип входного параметра процедуры/функции
		public TypeVarValue TypeParam( int IndexParam)
		{
			// Maps one entry of the comma-separated TypeInParam to a tag; with 'int,string_array'
			// and NumPar 2, index 1 gives StrArr. Entries are compared exactly, so extra spaces or
			// other letter case give None. An index at or beyond NumPar gives None, while a NumPar
			// larger than the entry count, or a negative index, throws IndexOutOfRangeException.
			string [] Lst = TypeInParam.Split(',');

			if ( IndexParam <= NumPar - 1)
			{
				switch (Lst[IndexParam])
				{
					case "real" :			return TypeVarValue.Real;
					case "int" :			return TypeVarValue.Int;
					case "string" :			return TypeVarValue.Str;
					case "bool" :			return TypeVarValue.Bool;
					case "real_array" :		return TypeVarValue.RealArr;
					case "int_array" :		return TypeVarValue.IntArr;
					case "string_array" :	return TypeVarValue.StrArr;
					case "bool_array" :		return TypeVarValue.BoolArr;
					case "file_array" :		return TypeVarValue.FileArr;
					case "server_array" :	return TypeVarValue.ServerArr;
					case "comobj_array" :	return TypeVarValue.ComObjArr;
					case "proc_array" :		return TypeVarValue.ProcArr;
					case "func_array" :		return TypeVarValue.FuncArr;
					case "array" :			return TypeVarValue.Array;
					case "file" :			return TypeVarValue.File;
					case "server" :			return TypeVarValue.Server;
					case "comobj" :			return TypeVarValue.ComObj;
					case "var" :			return TypeVarValue.Var;
					default :				return TypeVarValue.None;
				}
			}
			else
				return TypeVarValue.None;
		}
	}

	// Тип серверов
	public class ObjServ
	{
		/// <summary>
		/// Host, User, Password and IntervalWait live only in oRS. While oRS is null their getters
		/// return an empty string or 0 and their setters do nothing. Every constructor creates oRS,
		/// so it is null only after an explicit assignment.
		/// </summary>
		public saRemoteServ.saRS oRS;
		public string Name;
		public string Title;

		public string Host
		{
			get { if ( oRS == null)	return "";
					return oRS.Host;
			}
			set { if ( oRS != null) oRS.Host = value;	}
		}

		public string User
		{
			get { if ( oRS == null)	return "";
					return oRS.User;
			}
			set { if ( oRS != null) oRS.User = value;	}
		}

		public string Password
		{
			get { if ( oRS == null)	return "";
					return oRS.Password;
			}
			set { if ( oRS != null) oRS.Password = value;	}
		}

		public int IntervalWait
		{
			get { if ( oRS == null)	return 0;
					return oRS.IntervalWait;
			}
			set { if ( oRS != null) oRS.IntervalWait = value;	}
		}

		/// <summary>
		/// Unlike the four properties above, these are kept on this object itself and not in oRS.
		/// </summary>
		public int WaitReboot;
		public string Status;

		/// <summary>
		/// Shares its defaults with the constructor below: host '.', empty credentials,
		/// IntervalWait 60, WaitReboot 300.
		/// </summary>
		public ObjServ()
		{
			oRS = new saRemoteServ.saRSClass();
			oRS.Host = ".";
			oRS.Password = "";
			oRS.User = "";
			oRS.IntervalWait = 60;
			Name = "";
			Title = "";
			WaitReboot = 300;
			Status = "";
		}

		public ObjServ(string ServNameVar)
		{
			oRS = new saRemoteServ.saRSClass();
			oRS.Host = ".";
			oRS.Password = "";
			oRS.User = "";
			oRS.IntervalWait = 60;
			Name = ServNameVar;
			Title = "";
			WaitReboot = 300;
			Status = "";
		}

		/// <summary>
		/// All settings are taken explicitly; Status always starts empty.
		/// </summary>
		public ObjServ(string ServNameVar, string ServTitle, string ServHost,
						string ServUser , string ServPassword,
						int ServIntervalWait, int ServWaitReboot)
		{
			oRS = new saRemoteServ.saRSClass();
			oRS.Host = ServHost;
			oRS.User = ServUser;
			oRS.Password = ServPassword;
			oRS.IntervalWait = ServIntervalWait;
			Name = ServNameVar;
			Title = ServTitle;
			WaitReboot = ServWaitReboot;
			Status = "";
		}

		// Тип поля $
		public TypeVarValue GetTypeField(string NameField)
		{
			// Lists the fields a script may use, each with its tag. Names are matched
			// case-sensitively; Name and Status are not among them and give None.
			switch (NameField)
			{
				case "Host" :			return TypeVarValue.Str;
				case "User" :			return TypeVarValue.Str;
				case "Password" :		return TypeVarValue.Str;
				case "Title" :			return TypeVarValue.Str;
				case "IntervalWait" :	return TypeVarValue.Int;
				case "WaitReboot" :		return TypeVarValue.Int;
				default :				return TypeVarValue.None;
			}
		}
	};

	// Метка
	public struct ObjLabel
	{
		/// <summary>
		/// Snapshot of the reading state (current character, stream position, column and line).
		/// ObjFunc and ObjFor store it to mark where a body starts.
		/// </summary>
		public int ch;			// очередное считанное значение символа
		public int pos;			// позиция в потоке				((@)-5) 11)
		public int col;			// номер столбца				((@)-4) 4)
		public int line;		// номер строки					((@)-3) 1)
		public int oldEols;		// не используем				((@)-2) 0)

		public ObjLabel( int Ch, int Pos, int Col, int Line, int OldEols)
		{
			ch = Ch;
			pos = Pos;
			col = Col;
			line = Line;
			oldEols = OldEols;
		}
	}

	// Тип цикла For
	public struct ObjFor
	{
		/// <summary>
		/// Loop bounds kept together with the label of the loop start. The second constructor
		/// reuses an existing label, and the first builds one from raw reading values.
		/// </summary>
		public int beg;				// Начало цикла				((@)-1)
		public int end;				// Конец цикла				((@)-0)
		public ObjLabel Label;		// описание начала цикла

		public ObjFor(int Beg, int End, int Ch, int Pos, int Col, int Line, int OldEols)
		{
			Label = new ObjLabel( Ch, Pos, Col, Line, OldEols);
			beg = Beg;
			end = End;
		}

		public ObjFor( int Beg, int End, ObjLabel ForLabel)
		{
			Label = ForLabel;
			beg = Beg;
			end = End;
		}
	};

	// Тип файлов
	public struct ObjFile
	{
		public string Name;
		public string Path;
		public FileAccess Access;
		public bool Append;
		public StreamReader oFR;
		public StreamWriter oFW;

		public ObjFile(string Name, string Path, FileAccess Access, bool Append)
		{
			oFW = null;
			oFR = null;

			this.Name = Name;
			this.Path = Path;
			this.Access = Access;
			this.Append = Append;

			// Read access opens a reader and any other access opens a writer, both in code page
			// 1251, which needs the provider registered in Main. Files are opened here, so a
			// missing file or a bad path throws from the constructor. Append matters only for the
			// writer; false truncates an existing file.
			if ( Access == FileAccess.Read)
				oFR = new StreamReader( Path, System.Text.Encoding.GetEncoding(1251));
			else
				oFW = new StreamWriter( Path, Append, System.Text.Encoding.GetEncoding(1251));
		}
	};

	// Таблица объектов описаний (тип)
	public class TableObj<TVar>
	{
		/// <summary>
		/// Names are case-sensitive keys. Add throws on a duplicate name, GetObj and the getter
		/// throw KeyNotFoundException for an unknown one, and the setter adds or replaces. For
		/// struct values such as ObjVar, GetObj returns a copy, so changes must be stored back
		/// through the indexer.
		/// </summary>
		public Dictionary<string, TVar> Table;

		// Добавление в таблицу
		public void Add(string Name, TVar Obj)
		{
			Table.Add( Name, Obj);
		}

		// Проверка наличия имени в таблице
		public bool IsName(string Name)
		{
			return Table.ContainsKey(Name);
		}

		// Количество объектов в таблице
		public int Count()
		{
			return Table.Count;
		}
		
		// Доступ к объекту по имени
		public TVar GetObj(string Name)
		{
			return Table[Name];
		}

		public TableObj()
		{
			Table = new Dictionary<string, TVar>();
		}

		public TVar this[string Name]
		{
			get { return Table[Name];}
			set	{ Table[Name] = value; }
		}
	};

	// Объекты COM
	static class ComObj
	{
		/// <summary>
		/// GetTypeFromProgID returns null for an unregistered ProgID, and CreateInstance then
		/// throws ArgumentNullException. Name stays null.
		/// </summary>
		public static ObjVar Create(string ProgID)
		{
			ObjVar VarObj = new ObjVar();

			VarObj.tp = System.Type.GetTypeFromProgID(ProgID);
			VarObj.Obj = System.Activator.CreateInstance(VarObj.tp);
			VarObj.ValueType = TypeVarValue.ComObj;
			VarObj.VarType = TypeVar.Var;
			
			return VarObj;
		}

		public static ObjVar Invoke(ref ObjVar Var, DescrNameVar NameVar, ref ArrayList ListParam, bool FlagResult)
		{
			ObjVar Res = new ObjVar();

			// Arguments are passed as raw Obj values in list order; every list item must be an
			// ObjVar, or the cast throws.
			int Max = ListParam.Count;
			object [] Par = new object[Max];
			for ( int i = 0; i < Max; i++)
				Par[i] = ((ObjVar)ListParam[i]).Obj;

			Res.VarType = Var.VarType;

			// Without a wanted result, a field is set from the arguments or a method is called and
			// its return value dropped. Res then keeps a null Obj, with only VarType copied from
			// Var.
			if (!FlagResult)
			{
				if (NameVar.Type == TypeNameVar.Field)
					Var.tp.InvokeMember( NameVar.NameMethod,
										 System.Reflection.BindingFlags.DeclaredOnly|
										 System.Reflection.BindingFlags.Instance|
										 System.Reflection.BindingFlags.Public|
										 System.Reflection.BindingFlags.NonPublic|
										 System.Reflection.BindingFlags.SetProperty,
										 null, Var.Obj, Par);
				else
					Var.tp.InvokeMember( NameVar.NameMethod,
										 System.Reflection.BindingFlags.DeclaredOnly|
										 System.Reflection.BindingFlags.Instance|
										 System.Reflection.BindingFlags.Public|
										 System.Reflection.BindingFlags.NonPublic|
										 System.Reflection.BindingFlags.InvokeMethod,
										 null, Var.Obj, Par);
			}
			else
			{
				if (NameVar.Type == TypeNameVar.Field)
					Res.Obj = Var.tp.InvokeMember( NameVar.NameMethod,
													System.Reflection.BindingFlags.DeclaredOnly|
													System.Reflection.BindingFlags.Instance|
													System.Reflection.BindingFlags.Public|
													System.Reflection.BindingFlags.NonPublic|
													System.Reflection.BindingFlags.GetProperty,
													null, Var.Obj, Par);
				else
					Res.Obj = Var.tp.InvokeMember( NameVar.NameMethod,
													System.Reflection.BindingFlags.DeclaredOnly|
													System.Reflection.BindingFlags.Instance|
													System.Reflection.BindingFlags.Public|
													System.Reflection.BindingFlags.NonPublic|
													System.Reflection.BindingFlags.InvokeMethod,
													null, Var.Obj, Par);

				// Only string, double, bool, int and COM-object results get a tag; any other
				// runtime type, such as long or float, is left untagged like null. For a COM
				// result, tp is copied from Var rather than read from the returned object.
				switch (Res.Obj?.GetType().Name)		// null (пустое значение) остается None
				{
					case "String" :
						Res.ValueType = TypeVarValue.Str;
						break;
					case "Double" :
						Res.ValueType = TypeVarValue.Real;
						break;
					case "Boolean" :
						Res.ValueType = TypeVarValue.Bool;
						break;
					case "Int32" :
						Res.ValueType = TypeVarValue.Int;
						break;
					case "__ComObject" :
						Res.ValueType = TypeVarValue.ComObj;
						Res.tp = Var.tp;
						break;
				}
			}

			return Res;
		}

		/// <summary>
		/// Only objects implementing IEnumerable get an enumerator, and its runtime type goes to tp
		/// so that MoveNext, Current and Reset can call it by name. Anything else returns a null
		/// Obj and tp, and passing that on to MoveNext fails on the null tp.
		/// </summary>
		public static ObjVar Enumerator(ref ObjVar Var)
		{
			ObjVar EnumVar = new ObjVar();

			EnumVar.VarType = Var.VarType;

			if (Var.Obj is System.Collections.IEnumerable)
			{
				EnumVar.Obj = ((System.Collections.IEnumerable)Var.Obj).GetEnumerator();
				EnumVar.tp = EnumVar.Obj.GetType();
				EnumVar.ValueType = TypeVarValue.ComObj;
			}
			else
			{
				EnumVar.Obj = null;
				EnumVar.tp = null;
			}

			return EnumVar;
		}

		/// <summary>
		/// Advances EnumVar. When an element exists, it goes to ElemVar.Obj with its runtime type
		/// in tp (null for a null element), and ElemVar's ValueType is left as the caller set it.
		/// At the end both fields are cleared and false is returned.
		/// </summary>
		public static bool MoveNext(ref ObjVar EnumVar, ref ObjVar ElemVar)
		{
			ObjVar Res = new ObjVar();

			Res.Obj = EnumVar.tp.InvokeMember( "MoveNext",
											   System.Reflection.BindingFlags.DeclaredOnly|
											   System.Reflection.BindingFlags.Instance|
											   System.Reflection.BindingFlags.Public|
											   System.Reflection.BindingFlags.NonPublic|
											   System.Reflection.BindingFlags.InvokeMethod,
											   null, EnumVar.Obj, null);

			// MoveNext comes back as a boxed bool, which is unboxed here.
			if ((bool)Res.Obj)
			{
				ElemVar.Obj = EnumVar.tp.InvokeMember( "Current",
														System.Reflection.BindingFlags.DeclaredOnly|
														System.Reflection.BindingFlags.Instance|
														System.Reflection.BindingFlags.Public|
														System.Reflection.BindingFlags.NonPublic|
														System.Reflection.BindingFlags.GetProperty,
														null, EnumVar.Obj, null);
				ElemVar.tp = ElemVar.Obj?.GetType();
				return true;
			}
			else
			{
				ElemVar.Obj = null;
				ElemVar.tp = null;
				return false;
			}
		}

		/// <summary>
		/// Reflective call; an enumerator that does not support Reset throws from here.
		/// </summary>
		public static void Reset(ref ObjVar EnumVar)
		{
			EnumVar.tp.InvokeMember( "Reset",
										System.Reflection.BindingFlags.DeclaredOnly|
										System.Reflection.BindingFlags.Instance|
										System.Reflection.BindingFlags.Public|
										System.Reflection.BindingFlags.NonPublic|
										System.Reflection.BindingFlags.InvokeMethod,
										null, EnumVar.Obj, null);
		}

		/// <summary>
		/// Reads Current without advancing. Unlike MoveNext, the result is always tagged ComObj
		/// whatever the element's runtime type, so callers that need a string or a number must look
		/// at tp.
		/// </summary>
		public static ObjVar Current(ref ObjVar EnumVar)
		{
			ObjVar Res = new ObjVar();
			Res.VarType = TypeVar.Var;
			Res.ValueType = TypeVarValue.ComObj;

			Res.Obj = EnumVar.tp.InvokeMember( "Current",
												System.Reflection.BindingFlags.DeclaredOnly|
												System.Reflection.BindingFlags.Instance|
												System.Reflection.BindingFlags.Public|
												System.Reflection.BindingFlags.NonPublic|
												System.Reflection.BindingFlags.GetProperty,
												null, EnumVar.Obj, null);
			Res.tp = Res.Obj?.GetType();
			return Res;
		}

    }
}
