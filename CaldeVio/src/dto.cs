/*
 * Helpers shared across the application: finding or creating a per-user data folder, choosing
 * English or Russian text, parsing numbers written with a comma or a dot, replacing nulls with
 * defaults, testing values for "emptiness", and converting between DateTime and fixed-width digit
 * strings. The class also builds printable serial keys, flattens exception chains and XML trees
 * into text, and converts boxed values to numbers or booleans. Shared static state is small:
 * Message reports GetDataFolder failures, and Language steers Translate. DToC/DToS produce the
 * exact layouts that CToD/SToD read back, and the date readers rely on SubString returning ""
 * rather than throwing when a segment is missing.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Reflection;

namespace CaldeVio
{
    public static class dto
    {
        /// <summary>
        /// Reset at the start of GetDataFolder and set to an error text whenever that method
        /// returns an empty string, so read it right after the call, before another call clears it.
        /// </summary>
        public static string Message = "";
        public static AppIni AI = null;
        //---------------------------------------------
        // Путь в каталоге данных пользователя
        public static string GetDataFolder(string AppName)
        {
            Message = "";
            // The company attribute is read from the entry assembly, not from this library, so the
            // folder follows whichever executable started the process.
            object[] attr = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
            if (attr.Count() < 1)
            {
                Message = "Company Name not found in assembly attributes";
                return "";
            }
            // Only the first attribute is used if several are present.
            string Company = ((AssemblyCompanyAttribute)attr[0]).Company;
            string Dr = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            Dr = Dr + (Dr.EndsWith("\\") ? "" : "\\") + Company + "\\" + AppName;
            if (!Directory.Exists(Dr))
            {
                try
                {
                    // Creates every missing directory on the path; any failure is reported through
                    // Message together with an empty return value.
                    Directory.CreateDirectory(Dr);
                }
                catch (Exception ex)
                {
                    Message = ex.Message;
                    return "";
                }
            }
            return Dr;
        }
        //---------------------------------------------
        // Мультиязыковая конфигурация
        // Входящий параметр всегда на английском
        public static string Language = "EN";
        //---------------------------------------------
        public static string Translate(string En, string Ru)
        {
            // Trimming and lowercasing make "RU" and " ru " select Russian; every other value,
            // including an empty one, falls back to English.
            if (Language.Trim().ToLower() == "ru")
            {
                return Ru;
            }
            else
            {
                return En;
            }
        }
        //---------------------------------------------
        // Преобразователи строки в значения с точкой или запятой
        // Если строка не цифровая, возвращается false, т.е. выказать на экране сообщение об ошибке
        public static bool dTP(string sval, out Double dval)
        {
            // Commas become dots and the format uses "." as the decimal separator, so "3,5" and
            // "3.5" both give 3.5 under any thread culture. Only a leading sign and a decimal
            // point are allowed: thousands separators, exponents and trailing signs fail, and
            // "1,234.5" turns into "1.234.5", which also fails. On failure dval is 0.
            var nfi = new NumberFormatInfo();
            nfi.NumberDecimalSeparator = ".";
            return Double.TryParse(sval.Trim().Replace(',', '.'), 
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, nfi, out dval);
        }
        public static Double dVal(string sval)
        {
            // The parse result is ignored, so unparsable text yields the 0 that TryParse leaves in
            // the out value; "abc" and "0" cannot be told apart here.
            Double d1;
            dTP(sval, out d1);
            return d1;
        }
        public static bool dcTP(string sval, out decimal dval)
        {
            // Same rules as dTP, but parsing into decimal.
            var nfi = new NumberFormatInfo();
            nfi.NumberDecimalSeparator = ".";
            return Decimal.TryParse(sval.Trim().Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, nfi, out dval);
        }
        public static decimal dcVal(string sval)
        {
            // As with dVal, a failed parse returns 0 without any signal.
            decimal d1 = 0;
            dcTP(sval, out d1);
            return d1;
        }
        /// <summary>
        /// Форматирует строку по шаблону (True => "000-00-00", "99#/###" и т.п.)
        /// Маске соответствуют все печатные символы кроме букв и цифр
        /// </summary>
        public static string FormatString(string Mask, string Str)
        {
            // Each letter or digit in the mask takes the next character of Str, and every other
            // mask character is copied as is. The loop stops as soon as Str runs out. Example:
            // mask "000-00-00" with "1234567" gives "123-45-67". With "12345" it gives "123-45":
            // the loop breaks before the second dash, so trailing literals are dropped. Extra
            // characters in Str are ignored.
            string R = "";
            int x = 0;
            foreach (char c in Mask)
            {
                if (x >= Str.Length)
                    break;
                if (!Char.IsLetterOrDigit(c))
                    R = R + c.ToString();
                else
                {
                    R = R + Str[x].ToString();
                    x++;
                }
            }
            return R;
        }
        //---------------------------------------------
        // Если Null, то строка пустая
        public static string NvlString(string vl, string def="")
        {
            return vl != null ? vl : def;
        }
        // Если Null, то число 0
        public static decimal NvlDecimal(decimal? vl, decimal def = 0)
        {
            return vl != null ? vl.Value : def;
        }
        // Если Null то False
        public static bool NvlBool(bool? vl, bool def = false)
        {
            return vl != null ? vl.Value : def;
        }
        // Если null, то def, если def null то DateTime.MinValue
        public static DateTime NvlDateTime(DateTime? vl, DateTime? def=null)
        {
            return vl != null ? vl.Value : (def != null ? def.Value : DateTime.MinValue);
        }
        // Если Null, то число 0
        public static int NvlInt(int? vl, int def = 0)
        {
            return vl != null ? vl.Value : def;
        }
        // Если Null, то число 0
        public static Int16 NvlInt16(Int16? vl, Int16 def = 0)
        {
            return vl != null ? vl.Value : def;
        }
        // Если Null, то число 0
        public static Int64 NvlInt64(Int64? vl, Int64 def = 0)
        {
            return vl != null ? vl.Value : def;
        }
        // Если Null, то число 0
        public static Double NvlInt64(Double? vl, Double def  = 0)
        {
            return vl != null ? vl.Value : def;
        }
        // Если Null, то Guid.Empty
        public static Guid NvlGuid(Guid? vl)
        {
            return vl != null ? vl.Value : Guid.Empty;
        }
        // Если Null, то число 0
        public static double NvlDouble(double? vl, double def = 0)
        {
            return vl != null ? vl.Value : def;
        }

        public static bool IsGuideEmpty(Guid? dt)
        {
            return dt == null || dt == Guid.Empty;
        }
        public static bool IsDateTimeEmpty(DateTime? dt)
        {
            // No DateTime is below MinValue, so this is true only for null or exactly MinValue.
            return dt == null || dt <= DateTime.MinValue;
        }
        public static bool IsDecimalEmpty(decimal? dt)
        {
            return dt == null || dt == Decimal.Zero;
        }
        public static bool IsIntEmpty(int? dt)
        {
            return dt == null || dt == 0;
        }
        //-----------------------------------------------
        // Корректное обращение к подстроке
        // Если st или ln не верные, вернётся пустая строка
        // Длина может быть не указанна, тогда берётся длина до конца (как в Delphi, Pascal)
        // Индексация с 0
        public static string SubString(this string str, int st, int? ln=null)
        {
            // A null ln makes "ln <= 0" false (lifted comparison), so an omitted length passes
            // this guard; an explicit zero or negative length returns "".
            if (str == null || st < 0 || ln <= 0)
                return "";
            if (st >= str.Length)
                return "";
            // With ln null the sum is null and the comparison false, but the "ln == null" test
            // already sends that case to the rest of the string. Example: "abcdef".SubString(4, 5)
            // gives "ef", SubString(2) gives "cdef", SubString(6) gives "".
            if (ln == null || (st+ln)>str.Length)
                return str.Substring(st);
            return str.Substring(st, (int)ln);
        }
        //-----------------------------------------------
        // Проверка объектов для разных типов данных на "пустоту"
        public static bool IsEmpty(object obj)
        {
            // A boxed nullable is boxed as its underlying value or as null, so each "T?" test
            // matches the same objects as the plain "T" test. Empty means null, DBNull, a blank
            // string, false, a numeric zero, DateTime.MinValue or Guid.Empty. Any other type
            // counts as not empty.
            if (obj == null) return true;
            if (obj is string)
                return string.IsNullOrWhiteSpace((string)obj);
            if (obj is DBNull) return true;
            if ((obj is bool) ||
                (obj is bool?)) return !((bool)obj);
            if ((obj is char) ||
                (obj is char?)) return ((char)obj == 0);
            if ((obj is sbyte) ||
                (obj is sbyte?)) return ((sbyte)obj == 0);
            if ((obj is byte) ||
                (obj is byte?)) return ((byte)obj == 0);
            if ((obj is short) ||
                (obj is short?)) return ((short)obj == 0);
            if ((obj is ushort) ||
                (obj is ushort?)) return ((ushort)obj == 0);
            if ((obj is int) ||
                (obj is int?)) return ((int)obj == 0);
            if ((obj is uint) ||
                (obj is uint?)) return ((uint)obj == 0);
            if ((obj is long) ||
                (obj is long?)) return ((long)obj == 0);
            if ((obj is ulong) ||
                (obj is ulong?)) return ((ulong)obj == 0);
            if ((obj is float) ||
                (obj is float?)) return ((float)obj == 0);
            if ((obj is double) ||
                (obj is double?)) return ((double)obj == 0);
            if ((obj is decimal) ||
                (obj is decimal?)) return ((decimal)obj == Decimal.Zero);
            if ((obj is DateTime) ||
                (obj is DateTime?)) return ((DateTime)obj == DateTime.MinValue);
            if ((obj is Guid) ||
                (obj is Guid?)) return ((Guid)obj == Guid.Empty);
            return false;
        }
        //-----------------------------------------------
        // Возвращает "пустое" значение для разных типов данных
        public static object GetEmpty(Type tp)
        {
            // For each type listed here the result is a boxed value that IsEmpty reports as empty.
            // typeof(int?), enums, classes and other types fall through to null.
            if (tp.Equals(typeof(System.Nullable))||tp.IsSubclassOf(typeof(System.Nullable))) return null;
            if (tp.Equals(typeof(String)) || tp.IsSubclassOf(typeof(String))) return "";
            if (tp.Equals(typeof(System.Boolean)) || tp.IsSubclassOf(typeof(System.Boolean))) return false;
            if (tp.Equals(typeof(System.Char)) || tp.IsSubclassOf(typeof(System.Char))) return (Char)0;
            if (tp.Equals(typeof(System.SByte)) || tp.IsSubclassOf(typeof(System.SByte))) return (SByte)0;
            if (tp.Equals(typeof(System.Byte)) || tp.IsSubclassOf(typeof(System.Byte))) return (Byte)0;
            if (tp.Equals(typeof(System.Int16)) || tp.IsSubclassOf(typeof(System.Int16))) return (Int16)0;
            if (tp.Equals(typeof(System.UInt16)) || tp.IsSubclassOf(typeof(System.UInt16))) return (UInt16)0;
            if (tp.Equals(typeof(System.Int32)) || tp.IsSubclassOf(typeof(System.Int32))) return (Int32)0;
            if (tp.Equals(typeof(System.UInt32)) || tp.IsSubclassOf(typeof(System.UInt32))) return (UInt32)0;
            if (tp.Equals(typeof(System.Int64)) || tp.IsSubclassOf(typeof(System.Int64))) return (Int64)0;
            if (tp.Equals(typeof(System.UInt64)) || tp.IsSubclassOf(typeof(System.UInt64))) return (UInt64)0;
            if (tp.Equals(typeof(System.Single)) || tp.IsSubclassOf(typeof(System.Single))) return (Single)0;
            if (tp.Equals(typeof(System.Double)) || tp.IsSubclassOf(typeof(System.Double))) return (Double)0;
            if (tp.Equals(typeof(System.Decimal)) || tp.IsSubclassOf(typeof(System.Decimal))) return Decimal.Zero;
            if (tp.Equals(typeof(System.DateTime)) || tp.IsSubclassOf(typeof(System.DateTime))) return DateTime.MinValue;
            if (tp.Equals(typeof(System.Guid)) || tp.IsSubclassOf(typeof(System.Guid))) return Guid.Empty;
            return null;
        }
        //-----------------------------------------------
        // Сравнивает объекты на равенство, учитывая NULL
        public static bool IsObjectsEqual(object o1, object o2)
        {
            // Ели один из них NULL, а другой нет сразу выход
            if ((o1 == null) != (o2 == null)) return false;
            // Если оба NULL - они равны
            if (o1 == null) return true;
            // Иначе стандартное сравнение
            return o1.Equals(o2);
        }
        //-----------------------------------------------
        // Сравнивает два DateTime на равенство дат без учета времени
        // Если result < 0 то первая дата меньше второй, если > 0 - наоборот, если == 0 - равны
        // Иначе один и/или другой объект равен NULL
        public static int CompareNullableDates(DateTime? d1, DateTime? d2)
        {
            // Null cases return -4 (exactly one null) or -3 (both null). These codes are negative
            // too, so test for them before reading the sign as "earlier". Only .Date is compared,
            // so two times on the same day give 0.
            if ((d1 == null) != (d2 == null)) return (-4);
            if (d1 == null) return (-3);
            if (d2 == null) return (-2);
            if (d1.Value.Date < d2.Value.Date) return (-1);
            if (d1.Value.Date > d2.Value.Date) return (1);
            return (0);
        }
        //-----------------------------------------------
        // Тип входящего параметра "число" или нет
        public static bool IsNumeric(this Type type)
        {
            // Type.GetTypeCode returns the underlying code for an enum, so enum types count as
            // numeric. Char, Boolean and DateTime do not.
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                case TypeCode.Object:
                    // int? and the like have TypeCode.Object, so they are unwrapped and their
                    // underlying type is tested.
                    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                    {
                        return IsNumeric(Nullable.GetUnderlyingType(type));
                    }
                    return false;
            }
            return false;
        }

        //-----------------------------------------------
        // Преобразует строку в DateTime
        // Поддерживает строки, конвертированные DToS и DToC
        public static DateTime SToD(string sd)
        {
            // The positions follow the DToS layout yyyyMMddHHmmss. The starting values of 1 are
            // overwritten, because TryParse sets 0 on failure. An 8-character DToC string
            // therefore gets hour, minute and second 0, which is midnight.
            int y = 1, m = 1, d = 1, h = 1, mi = 1, s = 1;

            Int32.TryParse(SubString(sd, 0, 4), out y);
            Int32.TryParse(SubString(sd, 4, 2), out m);
            Int32.TryParse(SubString(sd, 6, 2), out d);
            Int32.TryParse(SubString(sd, 8, 2), out h);
            Int32.TryParse(SubString(sd, 10, 2), out mi);
            Int32.TryParse(SubString(sd, 12, 2), out s);
            try
            {
                // Any impossible component throws here and is caught: a month of 0, day 31 in a
                // 30-day month, or a year of 0 from a null or empty string. In each case the
                // result is MinValue.
                return new DateTime(y, m, d, h, mi, s);
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        // Преобразует строку ГГГГММДД в дату
        public static DateTime CToD(string sd)
        {
            int y = 1, m = 1, d = 1; 
            // Reads yyyyMMdd, the DToC layout. Anything after position 8 is ignored, so a DToS
            // string yields its date part.
            Int32.TryParse(SubString(sd, 0, 4), out y);
            Int32.TryParse(SubString(sd, 4, 2), out m);
            Int32.TryParse(SubString(sd, 6, 2), out d); 
            try
            {
                return new DateTime(y, m, d);
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        // Перекодирует дату в строку описывающую дату
        public static string DToC(DateTime d)
        {
            // Years below 1000 are padded to four digits so that CToD/SToD can read fixed
            // positions back.
            return d.Year.ToString().Trim().PadLeft(4, '0') +
                            d.Month.ToString().Trim().PadLeft(2, '0') +
                            d.Day.ToString().Trim().PadLeft(2, '0');
        }

        // Перекодирует дату и время в строку описывающую дату и время
        public static string DToS(DateTime d)
        {
            return d.Year.ToString().Trim().PadLeft(4, '0') +
                            d.Month.ToString().Trim().PadLeft(2, '0') +
                            d.Day.ToString().Trim().PadLeft(2, '0') +
                            d.Hour.ToString().Trim().PadLeft(2, '0') +
                            d.Minute.ToString().Trim().PadLeft(2, '0') +
                            d.Second.ToString().Trim().PadLeft(2, '0');
        }
        // Генерирует 20-ти символьный ключ из ограниченного набора символов с использованием времени
        // Ключ пригоден для вывода на печать и ручного ввода
        public static string GenSN()
        {
            // 31 symbols: letters without I, O and Q, and digits without 0 and 1.
            var chrs = "ABCDEFGHJKLMNPRSTUVWXYZ" + "23456789";
            // тики уникальны для каждого мгновения
            long d = DateTime.Now.Ticks % 10000000000000000L;
            // их остаток от деления на количество символов однозначно определит место
            // первого символа в выходной строке
            var r = (int)Math.Floor((double)(d % chrs.Length));
            // целочисленно делим их на длину строки (эта операция многократно уменьшает размер)
            d = d / chrs.Length;
            // далее заполняем строку до 20 символов
            string rs = chrs[r].ToString();
            // The tick count, capped below 10^16, is written in base 31 with the least significant
            // digit first. Because 31^11 exceeds 10^16, at most 11 of the 20 characters come from
            // the clock.
            while (d > 0 && rs.Length < 20)
            {
                r = (int)Math.Floor((double)(d % chrs.Length));
                d = d / chrs.Length;
                rs = rs + chrs[r].ToString();
            }
            Random rnd = new Random();
            // Если строка получилась меньше 20, заполняем её случайными символами
            while (rs.Length < 20)
            {
                // The remaining characters, usually nine or more, are drawn at random, so two
                // calls within the same tick share the clock-based prefix and differ only here.
                rs = rs + chrs[rnd.Next(chrs.Length)].ToString();
            }
            // Разбиваем на группы по 4 символа и возвращаем результат
            return SubString(rs, 0, 4) + "-" + SubString(rs, 4, 4) + "-" + SubString(rs, 8, 4) + "-" + SubString(rs, 12, 4) + "-" + SubString(rs, 16, 4);
        }

        // Возвращает весь текст исключения с учётом внутренних исключений
        public static string GetExceptionMessage(Exception ex)
        {
            // Messages run from the outermost to the innermost exception, joined with " / ".
            string R = ex.Message;
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
                R = R + " / " + ex.Message;
            }
            return R;
        }
        // Возвращает количество дней в месяце по году и месяцу
        public static int DaysInMonth(int y, int m)
        {
            // Out-of-range input returns 0 instead of throwing.
            if (y <= 0 || y > DateTime.MaxValue.Year || m <= 0 || m > 12)
                return 0;
            // The first of the month plus one month, minus one second, lands on the last day of
            // the month. Example: m = 2 in a leap year gives March 1 minus a second, which is
            // February 29, so the result is 29.
            DateTime dt = new DateTime(y, m, 1);
            DateTime dt1 = dt.AddMonths(1);
            DateTime dt2 = dt1.AddSeconds(-1);
            return dt2.Day;
        }
        // Возвращает количество дней в месяце по дате
        public static int DaysInMonth(DateTime d)
        {
            // The same last-day computation, starting from the month of d; the time of day in d
            // plays no part.
            DateTime dt = new DateTime(d.Year, d.Month, 1);
            DateTime dt1 = dt.AddMonths(1);
            DateTime dt2 = dt1.AddSeconds(-1);
            return dt2.Day;
        }

        //-----------------------------------------------
        // Вывод и чтение XML-документа и данных из класса XElement в строку
        public static string XElementToString(XElement XEl)
        {
            // Produces one line per element, indented by three spaces per level. Leaves print
            // "name = value"; parents print only their name. Attributes are ignored. Example:
            // <a><b>1</b><c><d>x</d></c></a> gives "a", "   b = 1", "   c" and "      d = x".
            return (_xeltostr(XEl, "", 0));
        }
        private static string _xeltostr(XElement XEl, string Result, int lev)
        {
            // A line break is added only once Result holds some text, so the first line has no
            // leading break.
            if (!String.IsNullOrWhiteSpace(Result))
            {
                Result = Result + "\r\n";
            }

            Result = Result + "".PadRight(lev * 3) + XEl.Name.LocalName;

            // Only child elements decide leaf status; the text of an element that has children is
            // not printed.
            if (XEl.Elements().Count() == 0)
            {
                Result = Result + " = " + XEl.Value;
            }
            else
            {
                foreach (var SEl in XEl.Elements())
                {
                    Result = _xeltostr(SEl, Result, lev + 1);
                }
            }
            return Result;
        }
        //-----------------------------------------------
        public static void ThreadCultureCheckEn()
        {
            // The culture is cloned before changing it because the culture object returned for the
            // thread can be read-only. Only the two decimal separators change. Group separators
            // and the rest stay as they were, and only the current thread is affected.
            CultureInfo CInf = Thread.CurrentThread.CurrentCulture;
            if (CInf.NumberFormat.CurrencyDecimalSeparator != "." || CInf.NumberFormat.NumberDecimalSeparator != ".")
            {
                CInf = (CultureInfo)CInf.Clone();
                CInf.NumberFormat.CurrencyDecimalSeparator = ".";
                CInf.NumberFormat.NumberDecimalSeparator = ".";
                Thread.CurrentThread.CurrentCulture = CInf;
            }
        }
        //-----------------------------------------------
        public static decimal ToDecimal(object vl)
        {
            if (vl == null) return 0;
            if (vl is decimal) return (decimal)vl;
            if (vl is decimal?) return dto.NvlDecimal((decimal?)vl, 0);
            // A Double outside the decimal range, or NaN, makes this cast throw OverflowException.
            if (vl is Double) return (decimal)((Double)vl);
            if (vl is Double?) return (decimal)dto.NvlDouble((Double?)vl, 0);
            // Other types, strings included, go through Convert, so strings are parsed with the
            // current thread culture.
            return Convert.ToDecimal(vl);
        }

        public static int ToInt32(object vl)
        {
            if (vl == null) return 0;
            if (vl is int) return (int)vl;
            if (vl is int?) return dto.NvlInt((int?)vl, 0);
            // A Double is truncated toward zero (2.9 gives 2, -2.9 gives -2). Other types such as
            // float or decimal go through Convert.ToInt32, which rounds half to even (2.5 gives 2,
            // 3.5 gives 4).
            if (vl is Double) return (int)((Double)vl);
            if (vl is Double?) return (int)dto.NvlDouble((Double?)vl, 0);
            return Convert.ToInt32(vl);
        }

        public static short ToInt16(object vl)
        {
            if (vl == null) return 0;
            if (vl is short) return (short)vl;
            if (vl is short?) return dto.NvlInt16((short?)vl, 0);
            // Truncates toward zero like ToInt32; other types are rounded by Convert.ToInt16.
            if (vl is Double) return (short)((Double)vl);
            if (vl is Double?) return (short)dto.NvlDouble((Double?)vl, 0);
            return Convert.ToInt16(vl);
        }

        public static Int64 ToInt64(object vl)
        {
            if (vl == null) return 0;
            if (vl is Int64) return (Int64)vl;
            if (vl is Int64?) return dto.NvlInt64((Int64?)vl, 0);
            // Truncates toward zero like ToInt32; other types are rounded by Convert.ToInt64.
            if (vl is Double) return (Int64)((Double)vl);
            if (vl is Double?) return (Int64)dto.NvlDouble((Double?)vl, 0);
            return Convert.ToInt64(vl);
        }

        public static bool ToBool(object vl)
        {
            if (vl == null) return false;
            // Any nonzero number is true.
            if (vl is Int32) return (Int32)vl != 0;
            if (vl is Int16) return (Int16)vl != 0;
            if (vl is Int64) return (Int64)vl != 0;
            if (vl is Double) return (Double)vl != 0;
            if (vl is Decimal) return (Decimal)vl != 0;
            if (vl is Int32?) return (Int32?)vl != 0;
            if (vl is Int16?) return (Int16?)vl != 0;
            if (vl is Int64?) return (Int64?)vl != 0;
            if (vl is Double?) return (Double?)vl != 0;
            if (vl is Decimal?) return (Decimal?)vl != 0;
            // Strings must read "True" or "False" (any case) for Convert.ToBoolean; text such as
            // "1" throws FormatException.
            return Convert.ToBoolean(vl);
        }
    }
}
