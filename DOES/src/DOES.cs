/*
 * Keeps named variables and functions in growable arrays with name lookup, plus small types for
 * call frames and results. ObjectTable and FunctionTable share DOESNameTable's slot array, where
 * Length marks the used part. Declare normalises the name, reuses a matching slot or claims one
 * from Next, and sets the element's fields. Next compacts through Purge before growing through
 * Expand, so slots emptied by Erase or blank names are reused before the array gets bigger.
 */
using System;
using System.Linq;

namespace DOES
{
    public class DOESNameTableElement
    {
        public string Name = "";
        public object Object;
        public bool Local;
    }

    public class DOESNameTable
    {
        /// <summary>
        /// Slots from 0 to Length-1 are the used part; any of them may be null or have an empty
        /// Name after erasing.
        /// </summary>
        public DOESNameTableElement[] Table;
        public int Length;
        public int ErrorCode;
        public string ErrorName = "";

        public DOESNameTable(int TableLenght)
        {
            _DOESNameTable(TableLenght);
        }

        public DOESNameTable()
        {
            _DOESNameTable(5000);
        }

        bool _DOESNameTable(int TableLenght)
        {
            Table = new DOESNameTableElement[TableLenght];
            return true;
        }

        /// <summary>
        /// Names are compared after trimming and upper-casing, and Declare stores them the same
        /// way, so lookup ignores case and surrounding spaces. Returns the first match in the used
        /// part, or -1.
        /// </summary>
        public int Find(string Name)
        {
            Name = Name.Trim().ToUpper();
            for (int i = 0; i < Length; i++)
            {
                if (Table[i] != null)
                {
                    if (Table[i].Name == Name)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the index where a new entry should go, which is always the current Length,
        /// possibly after compaction. The caller must increment Length itself, as both Declare
        /// methods do.
        /// </summary>
        public int Next()
        {
            int i = Length;
            if (i >= Table.Count())
            {
                Purge();
                i = Length;
                if (i >= Table.Count())
                {
                    // The index i is still Length here, which is now inside the enlarged array.
                    Expand();
                }
            }
            return i;
        }

        /// <summary>
        /// Moves live entries down over null or blank-named slots and lowers Length to just past
        /// the last moved entry. Example: [A, null, B, blank, C] with Length 5 becomes [A, B, C,
        /// blank, null] with Length 3.
        /// </summary>
        public void Purge()
        {
            // p is the first free slot seen so far, or -1 while none has been found.
            int p = -1;
            for (int i = 0; i < Length; i++)
            {
                if ((Table[i] == null) || (Table[i].Name == ""))
                {
                    if (p == -1)
                    {
                        p = i;
                    }
                }
                else
                {
                    if ((p >= 0) && (p < i))
                    {
                        Table[p] = Table[i];
                        Table[i] = null;
                        p = p + 1;
                        while (!(Table[p] == null) && !(Table[p].Name == "") && (p <= i))
                        { p++; }
                        if (p > i)
                        {
                            p = -1;
                        }
                    }
                }
            }
            if (p >= 0)
            {
                Length = p;
            }
        }

        public void Expand()
        {
            _Expand(3000);
        }

        public void _Expand(int cnt)
        {
            Table = Table.Concat(new DOESNameTableElement[cnt]).ToArray();
        }

        /// <summary>
        /// Length is left unchanged, so the cleared slots stay in the used part until Purge
        /// reclaims them.
        /// </summary>
        public void Erase()
        {
            for (int i = 0; i < Length; i++)
            {
                if (Table[i] != null)
                {
                    Table[i] = null;
                }
            }
        }
    }

    public class DOESRet
    {
        /// <summary>
        /// Ok is false and Value is null when the name was not found.
        /// </summary>
        public bool Ok;
        public Object Value;
    }

    public class ObjectTable : DOESNameTable
    {
        public ObjectTable(int TableLenght)
            : base(TableLenght)
        {
        }

        public ObjectTable()
        {
        }

        public int Declare(String Name, Object Value, bool Local)
        {
            Name = Name.Trim().ToUpper();
            int i = Find(Name);
            // A name may be redeclared only with the same Local flag. Otherwise ErrorCode and
            // ErrorName are set and -1 is returned, leaving the entry as it was.
            if ((i >= 0) && (Table[i] != null) && (Table[i].Local != Local))
            {
                ErrorCode = 1;
                ErrorName = "Variable " + Name + " already exists, but with another local-status!";
                return -1;
            }
            if (i < 0)
            {
                i = Next();
                Length = Length + 1;
            }
            // A slot from Next can be null or can hold an old blank-named element, so the element
            // is created only when missing.
            if (Table[i] == null)
            {
                Table[i] = new DOESNameTableElement();
            }
            Table[i].Name = Name;
            Table[i].Object = Value;
            Table[i].Local = Local;
            return i;
        }

        /// <summary>
        /// Changes only an existing entry and keeps its Local flag. Returns false instead of
        /// creating the name.
        /// </summary>
        public bool Set(String Name, Object Value)
        {
            int i = Find(Name);
            if (i < 0)
            {
                return false;
            }
            Table[i].Object = Value;
            return true;
        }

        public DOESRet Get(String Name)
        {
            DOESRet ret = new DOESRet();
            int i = Find(Name);
            if (i >= 0)
            {
                ret.Ok = true;
                ret.Value = Table[i].Object;
            }
            return ret;
        }
    }

    public class DOESFunction
    {
        public DOESFunction(string[] _ParamNames, string _Code)
        {
            ParamNames = _ParamNames;
            Code = _Code;
        }

        public string[] ParamNames;
        public string Code;

        /// <summary>
        /// Joins the parameter names with commas, for example {"A","B"} gives "A,B". A comma is
        /// added only after non-blank text, so {"","A"} gives "A".
        /// </summary>
        public string GetParmStr()
        {
            if (ParamNames == null)
            {
                return null;
            }
            string str = "";
            for (int i = 0; i < ParamNames.Length; i++)
            {
                if (str.Trim() != "")
                {
                    str = str + ",";
                }
                str = str + ParamNames[i];
            }
            return str;
        }
    }

    public class FunctionTable : DOESNameTable
    {
        public FunctionTable(int TableLenght)
            : base(TableLenght)
        {
        }

        public FunctionTable()
        {
        }

        public int Declare(String Name, String[] Parms, String Code, bool Local)
        {
            Name = Name.Trim().ToUpper();
            int i = Find(Name);
            // Same rule as for variables: redeclaring with a different Local flag fails with
            // ErrorCode 1 and returns -1.
            if ((i >= 0) && (Table[i] != null) && (Table[i].Local != Local))
            {
                ErrorCode = 1;
                ErrorName = "Function " + Name + " already exists, but with another local-status!";
                return -1;
            }
            if (i < 0)
            {
                i = Next();
                Length = Length + 1;
            }
            if (Table[i] == null)
            {
                Table[i] = new DOESNameTableElement();
            }
            Table[i].Name = Name;
            // A redeclaration replaces the stored DOESFunction with a new one.
            Table[i].Object = new DOESFunction(Parms, Code);
            Table[i].Local = Local;
            return i;
        }
    }

    public class DOESStackElement
    {
        /// <summary>
        /// Each frame has its own variable and function tables alongside the function name.
        /// </summary>
        public string Function = "";
        public ObjectTable Objects;
        public FunctionTable Functions;
    }

    public class InvokeResult
    {
        public Object Result;
        public bool HasResult;
    }

    public class DOESType
    {
        public DOESType(Type t)
        {
            SType = t;
        }

        public Type SType;
    }

    public class DOESParm
    {
        public DOESParm(object Val)
        {
            Value = Val;
        }

        public object Value;
    }
}
