using System;
using System.Globalization;

namespace GALVOTO.WELVAVIO.Utilities
{
    /// <summary>
    /// Класс предназначен для краткой информации о валюте.
    /// </summary>
    public class CurrencyInfo
    {
        /// <summary>
        /// Количество знаков после десятичной точки
        /// </summary>
        public int DecimalPlaces
        {
            // Instance wrapper over the static Currency settings. All instances share one state.
            get { return Currency.DecimalPlaces; }
            set { Currency.DecimalPlaces = value; }
        }

        /// <summary>
        /// Десятичный разделитель
        /// </summary>
        public string DecimalSeparator
        {
            get { return Currency.DecimalSeparator.ToString(); }
            // Only the first character is used, and Currency replaces anything other than '.' or
            // ',' with '.'. An empty string throws.
            set { Currency.DecimalSeparator = value[0]; }
        }
    }

    /// <summary>
    /// Класс предназначен для работы с валютой.
    /// </summary>
    public static class Currency
    {
        #region Static Members

        private static int dp = 2;
        private static char sep = '.';
        private static string fmt = "F2";
        /// <summary>
        /// Starts from ru-RU. Group separators are cleared before each use, so values print without
        /// thousands grouping.
        /// </summary>
        private static CultureInfo ci = new CultureInfo("ru-RU");

        /// <summary>
        /// Свойство предназначено для получения настроек культурной среды.
        /// </summary>
        public static CultureInfo CultureInfo {
            get {
                ci.NumberFormat.NumberDecimalSeparator = sep.ToString();
                ci.NumberFormat.NumberDecimalDigits = dp;
                ci.NumberFormat.CurrencyGroupSeparator =
                    ci.NumberFormat.NumberGroupSeparator = "";
                ci.NumberFormat.CurrencyGroupSizes =
                    ci.NumberFormat.NumberGroupSizes = new int[1];
                return ci;
            }
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Свойство предназначено для получения/назначения количества
        /// знаков после десятичной точки
        /// </summary>
        public static int DecimalPlaces {
            get { return dp; }
            set {
                dp = value;
                // Clamped to 0..3, and the "F" format string is rebuilt to match. For example, 5
                // becomes 3 and gives "F3".
                if (dp > 3) dp = 3;
                if (dp < 0) dp = 0;
                fmt = "F" + dp.ToString();
            }
        }

        /// <summary>
        /// Свойство предназначено для получения/назначения разделителя дробной части
        /// </summary>
        public static char DecimalSeparator {
            get { return sep; }
            set {
                sep = value;
                if (sep != '.' && sep != ',')
                    sep = '.';
            }
        }

        /// <summary>
        /// Метод преобразует число из строкового в <see cref="decimal"/> представление.
        /// Делимитер в строке может быть как "точка", так и "запятая" - независимо от текущего
        /// значения <see cref="Currency.DecimalSeparator"/>.
        /// При ошибке преобразования возвращает 0 (ровно 0).
        /// </summary>
        /// <param name="str">Исходное строковое представление числа</param>
        /// <returns>10й представление</returns>
        public static decimal ToDecimal(string str)
        {
            string s = str;
            try {
                ci.NumberFormat.NumberDecimalSeparator = sep.ToString();
                // The last '.' or ',' is taken as the decimal point and every other '.' or ',' as
                // a group mark. For example, "1.234,5" becomes "1234,5", parsed as 1234.5.
                int pos = str.LastIndexOfAny(new char[] { '.', ',' });
                if (pos >= 0) {
                    // The parse separator temporarily follows the input. The next call resets it
                    // from sep.
                    if (str[pos] != sep)
                        ci.NumberFormat.NumberDecimalSeparator = str[pos].ToString();
                    if (str[pos] == '.')
                        s = str.Replace(",", null);
                    else
                        s = str.Replace(".", null);
                }
                // Spaces and apostrophes are dropped as thousands marks, so "1 234'5" parses as
                // 12345.
                s = s.Replace(" ", null).Replace("'", null);
                return Convert.ToDecimal(s, ci);
            }
            catch { }
            // Null or unparsable input gives exactly 0, which cannot be told apart from a real
            // zero.
            return 0; // Exception
        }

        /// <summary>
        /// Метод преобразует число из строкового в <see cref="double"/> представление.
        /// Делимитер в строке может быть как "точка", так и "запятая" - независимо от текущего
        /// значения <see cref="Currency.DecimalSeparator"/>.
        /// При ошибке преобразования возвращает 0 (ровно 0).
        /// </summary>
        /// <param name="str">Исходное строковое представление числа</param>
        /// <returns>10й представление</returns>
        public static double ToDouble(string str)
        {
            string s = str;
            try {
                ci.NumberFormat.NumberDecimalSeparator = sep.ToString();
                int pos = str.LastIndexOfAny(new char[] { '.', ',' });
                if (pos >= 0) {
                    if (str[pos] != sep)
                        ci.NumberFormat.NumberDecimalSeparator = str[pos].ToString();
                    if (str[pos] == '.')
                        s = str.Replace(",", null);
                    else
                        s = str.Replace(".", null);
                }
                s = s.Replace(" ", null).Replace("'", null);
                return Convert.ToDouble(s, ci);
            }
            catch { }
            return 0; // Exception
        }

        /// <summary>
        /// Метод преобразует число (<see cref="decimal"/> представление) в строковое
        /// </summary>
        /// <param name="val">10й представление исходного числа</param>
        /// <returns>Строковое представление исходного числа</returns>
        public static string ToString(decimal val)
        {
            ci.NumberFormat.NumberDecimalSeparator = sep.ToString();
            ci.NumberFormat.NumberDecimalDigits = dp;
            ci.NumberFormat.CurrencyGroupSeparator = ci.NumberFormat.NumberGroupSeparator = "";
            ci.NumberFormat.CurrencyGroupSizes = ci.NumberFormat.NumberGroupSizes = new int[1];
            return val.ToString(fmt, ci);
        }

        /// <summary>
        /// Метод преобразует число (<see cref="double"/> представление) в строковое
        /// </summary>
        /// <param name="val">10й представление исходного числа</param>
        /// <returns>Строковое представление исходного числа</returns>
        public static string ToString(double val)
        {
            ci.NumberFormat.NumberDecimalSeparator = sep.ToString();
            ci.NumberFormat.NumberDecimalDigits = dp;
            ci.NumberFormat.CurrencyGroupSeparator = ci.NumberFormat.NumberGroupSeparator = "";
            ci.NumberFormat.CurrencyGroupSizes = ci.NumberFormat.NumberGroupSizes = new int[1];
            return val.ToString(fmt, ci);
        }

        /// <summary>
        /// Метод преобразует число (<see cref="decimal"/> представление) в строковое
        /// </summary>
        /// <param name="val">10й представление исходного числа</param>
        /// <param name="sep">Разделитель дробной части</param>
        /// <param name="dp">Количество знаков после десятичной точки</param>
        /// <returns>Строковое представление исходного числа</returns>
        public static string ToString(decimal val, char sep, int dp)
        {
            ci.NumberFormat.NumberDecimalSeparator = sep.ToString();
            ci.NumberFormat.NumberDecimalDigits = dp;
            ci.NumberFormat.CurrencyGroupSeparator = ci.NumberFormat.NumberGroupSeparator = "";
            ci.NumberFormat.CurrencyGroupSizes = ci.NumberFormat.NumberGroupSizes = new int[1];
            // Overrides sep and dp for this call only, but leaves them set in the shared culture.
            return val.ToString("F" + dp.ToString(), ci);
        }

        /// <summary>
        /// Метод преобразует число (<see cref="double"/> представление) в строковое
        /// </summary>
        /// <param name="val">10й представление исходного числа</param>
        /// <param name="sep">Разделитель дробной части</param>
        /// <param name="dp">Количество знаков после десятичной точки</param>
        /// <returns>Строковое представление исходного числа</returns>
        public static string ToString(double val, char sep, int dp)
        {
            ci.NumberFormat.NumberDecimalSeparator = sep.ToString();
            ci.NumberFormat.NumberDecimalDigits = dp;
            ci.NumberFormat.CurrencyGroupSeparator = ci.NumberFormat.NumberGroupSeparator = "";
            ci.NumberFormat.CurrencyGroupSizes = ci.NumberFormat.NumberGroupSizes = new int[1];
            return val.ToString("F" + dp.ToString(), ci);
        }

        /// <summary>
        /// Округление в MDE представление
        /// </summary>
        /// <param name="val">Число (decimal)</param>
        /// <returns>Округленное число (decimal)</returns>
        public static decimal Round(decimal val)
        {
            // Rounds to DecimalPlaces with halves away from zero. For example, with dp = 2, 1.005
            // becomes 1.01 and -1.005 becomes -1.01.
            return FromMDE(ToMDE(val));
        }

        /// <summary>
        /// Метод преобразует число из <see cref="decimal"/> представления в MDE-представление:
        /// умножает на 10 в степени Currency.DecimalPlaces и округляет до целого.
        /// </summary>
        /// <param name="val">10й представление исходного числа</param>
        /// <returns>MDE-представление исходного числа</returns>
        public static long ToMDE(decimal val)
        {
            // Adding or subtracting 0.5 before the truncating cast gives half-away-from-zero
            // rounding. For example, 2.345 times 100 plus 0.5 gives 235.
            if (val >= 0m)
                return (long)(val * (decimal)Math.Pow(10.0, dp) + 0.5m);
            else
                return (long)(val * (decimal)Math.Pow(10.0, dp) - 0.5m);
        }

        /// <summary>
        /// Метод преобразует число из MDE - представления (умноженное на 10 в степени Currency.DecimalPlaces)
        /// в <see cref="decimal"/> представление
        /// </summary>
        /// <param name="val">MDE-представление исходного числа (умноженное на 10 в степени Currency.DecimalPlaces)</param>
        /// <returns>10й представление исходного числа</returns>
        public static decimal FromMDE(long val)
        {
            return val / (decimal)Math.Pow(10.0, dp);
        }

        /// <summary>
        /// Метод преобразует число из MDE - представления (умноженное на 10 в степени Currency.DecimalPlaces)
        /// в <see cref="decimal"/> представление
        /// </summary>
        /// <param name="str">MDE-представление исходного числа (умноженное на 10 в степени Currency.DecimalPlaces)</param>
        /// <returns>10й представление исходного числа</returns>
        public static decimal FromMDE(string str)
        {
            long val = 0L;
            try {
                // An unparsable or null string gives 0.
                val = Convert.ToInt64(str);
            }
            catch { }
            return val / (decimal)Math.Pow(10.0, dp);
        }
        #endregion
    }
}
