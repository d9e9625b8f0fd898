/*
 * Static extension helpers that turn loosely typed values into strings, numbers, dates and
 * booleans, plus string utilities and a formatter for Chinese uppercase money text. The Obj*
 * converters share one pattern: reject null and DBNull.Value, parse the value's ToString() with
 * the target type's TryParse, then fall back to zero, false, DateTime.MinValue or a caller-given
 * errorValue. The JSON helpers delegate to SerializeHelper. ObjectToModal builds on ToSerialize,
 * ObjToInt, ObjToDecimal and ObjToDate to copy JSON fields onto a typed model. No method keeps
 * state between calls.
 */
using BRIVOVIO.Common.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace BRIVOVIO.Common.Infrastructure
{
    /// <summary>
    /// 扩展转换
    /// </summary>
    public static class ConvertExtensions
    {
        /// <summary>
        /// 克隆 深度复制
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="thisValue"></param>
        /// <returns></returns>
        public static T ToClone<T>(this object thisValue) where T : class, new()
        {
            // Copies by round-tripping through SerializeHelper, so the clone holds only what that
            // serializer writes and reads back; thisValue need not be of type T, and fields are
            // matched by the serializer's rules.
            return SerializeHelper.Deserialize<T>(SerializeHelper.Serialize(thisValue));
        }
        /// <summary>
        /// <![CDATA[序列化成json格式字符串]]>
        /// </summary>
        /// <param name="thisValue"></param>
        /// <returns></returns>
        public static string ToSerialize(this object thisValue)
        {
            return SerializeHelper.Serialize(thisValue);
        }
        /// <summary>
        /// /反序列化object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="thisValue"></param>
        /// <returns></returns>

        public static T ToDerialize<T>(this string thisValue)
        {
            return SerializeHelper.Deserialize<T>(thisValue);
        }
        /// <summary>
        /// //转换为空的属性为默认值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="t"></param>
        /// <param name="str"></param>
        /// <returns></returns>
        public static T FillStringWithEmptyProprty<T>(this T t, string str = "")
        {
            return SerializeHelper.FillStringWithEmptyProprty(t, str);
        }

        /// <summary>
        /// 提取字符串中的中文
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string KeepChinese(this string str)
        {
            // Walks every char and keeps those whose code lies from 0x4E00 through 0x9FA5, so
            // "a中b文1" gives "中文". Surrogate halves fall outside that range and are dropped, and a
            // null str throws on Length.
            string chinese = "";
            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] >= 0x4e00 && str[i] <= 0x9FA5)
                    chinese += str[i].ToString();
            }
            return chinese;
        }

        /// <summary>
        /// 返回此值是否包含在值序列中
        /// </summary>
        /// <param name="thisInt"></param>
        /// <param name="inValues"></param>
        /// <returns></returns>
        public static bool IsContainsIn(this int thisValue, params int[] inValues)
        {
            // Linear search with default int equality; calling with no values returns false.
            return inValues.Contains(thisValue);
        }

        /// <summary>
        /// 返回此值是否包含在利用包含逻辑的字符窜值序列中
        /// </summary>
        /// <param name="thisInt"></param>
        /// <param name="inValues"></param>
        /// <returns></returns>
        public static bool IsContainsAny(this string thisValue, params string[] inValues)
        {
            // True when any entry is an ordinal, case-sensitive substring of thisValue. An empty
            // entry matches every string, and an empty inValues gives false.
            return inValues.Any(it => thisValue.Contains(it));
        }
        /// <summary>
        /// Object转换成Int类型
        /// </summary>
        /// <param name="thisValue">Object类型的值</param>
        /// <returns>int类型的值</returns>
        public static int ObjToInt(this object thisValue)
        {
            int reval = 0;
            // Null returns 0 straight away. DBNull.Value and text that int.TryParse rejects also
            // end at 0, because a failed TryParse leaves reval at 0; so "12.5" gives 0, not 12.
            if (thisValue == null) return 0;
            if (thisValue != null && thisValue != DBNull.Value && int.TryParse(thisValue.ToString(), out reval))
                return reval;
            return reval;
        }
        /// <summary>
        /// Object转换成Int类型
        /// </summary>
        /// <param name="thisValue">Object类型的值</param>
        /// <returns>int类型的值</returns>
        public static int ObjToInt(this object thisValue, int errorValue)
        {
            int reval = 0;
            // Same checks as the one-argument overload, but every failure returns errorValue. A
            // caller that passes -1 can therefore tell a real "0" from null, DBNull or text like
            // "abc".
            if (thisValue != null && thisValue != DBNull.Value && int.TryParse(thisValue.ToString(), out reval))
                return reval;
            return errorValue;
        }
        /// <summary>
        /// Object转换成高精度数值型类型
        /// </summary>
        /// <param name="thisValue">Object类型的值</param>
        /// <returns>double类型的值</returns>
        public static double ObjToMoney(this object thisValue)
        {
            double reval = 0;
            // Parses the value's text with double.TryParse under the current culture; null, DBNull
            // or unparseable input returns 0.
            if (thisValue != null && thisValue != DBNull.Value && double.TryParse(thisValue.ToString(), out reval))
                return reval;
            return 0;
        }
        /// <summary>
        /// Object转换成高精度数值型类型
        /// </summary>
        /// <param name="errorValue">指定的默认值</param>
        /// <returns>double类型的值</returns>
        public static double ObjToMoney(this object thisValue, double errorValue)
        {
            double reval = 0;
            // Any failure returns errorValue instead of 0.
            if (thisValue != null && thisValue != DBNull.Value && double.TryParse(thisValue.ToString(), out reval))
                return reval;
            return errorValue;
        }

        /// <summary>
        /// object转换成String类型
        /// </summary>
        /// <param name="thisValue">object类型的值</param>
        /// <returns>string类型的值</returns>
        public static string ObjToString(this object thisValue)
        {
            // Trims leading and trailing whitespace from ToString(). Null becomes the empty
            // string, and DBNull.Value also yields its own empty ToString().
            if (thisValue != null) return thisValue.ToString().Trim(); return "";
        }

        /// <summary>
        /// object转换成String类型
        /// </summary>
        /// <param name="thisValue">object类型的值</param>
        /// <returns>string类型的值</returns>
        public static string ObjToString(this object thisValue, string errorValue)
        {
            // Only null maps to errorValue; DBNull.Value is not special here and yields an empty
            // string.
            if (thisValue != null) return thisValue.ToString().Trim();
            return errorValue;
        }
        /// <summary>
        /// DateTime类型的值转string 
        /// </summary>
        /// <param name="dateTime"></param>
        /// <param name="ends"></param>
        /// <returns></returns>
        public static string DatetimeToString(this DateTime dateTime, string ends = "/")
        {
            // Produces "yyyyMMdd" + ends + "HHmmss" + ends, including the trailing separator, so
            // the default gives a path-like "yyyyMMdd/HHmmss/" and an empty ends gives a 14-digit
            // stamp.
            return dateTime.ToString("yyyyMMdd") + ends + dateTime.ToString("HHmmss") + ends;
        }

        /// <summary>
        /// int类型补位 成 "000"形式 （强类型成长度为i，不足补fillChar）
        /// </summary>
        /// <param name="thisValue"> </param>
        /// <returns>string</returns>
        public static string FillChar(this int thisValue, int i, char fillChar = '0')
        {
            var ret = thisValue.ToString();
            // Pads on the left only and never truncates: 7 with i=3 gives "007", while 12345 with
            // i=3 stays "12345".
            if (ret.Length < i)
            {
                ret = ret.PadLeft(i, fillChar);
            }

            return ret;
        }

        /// <summary>
        /// strin类型补位  成 "00001"形式 （弱类型成长度为i，不足补fillChar）
        /// </summary>
        /// <param name="thisValue"> </param>
        /// <returns>string</returns>
        public static string FillChar(this string thisValue, int i, char fillChar = '0')
        {
            string ret = thisValue;
            // thisValue must not be null; "42" with i=5 gives "00042", and longer text is returned
            // unchanged.
            if (ret.Length < i)
            {
                ret = ret.PadLeft(i, fillChar);
            }

            return ret;
        }

        /// <summary>
        /// Object类型的值转换成decimal
        /// </summary>
        /// <param name="thisValue">Object类型的值</param>
        /// <returns>decimal类型的值</returns>
        public static decimal ObjToDecimal(this object thisValue)
        {
            decimal result;
            result = 0.00M;
            // Null, DBNull or text decimal.TryParse rejects all give decimal.Zero.
            if (thisValue != null && thisValue != DBNull.Value && decimal.TryParse(thisValue.ToString(), out result))
                return result;
            return decimal.Zero;
        }

        /// <summary>
        /// 四舍五入扩展
        /// </summary>
        /// <param name="thisValue"></param>
        /// <param name="pointLength"></param>
        /// <returns></returns>
        public static decimal ObjToDecimal(this object thisValue, int pointLength)
        {
            decimal result;
            result = 0.00M;
            // The parsed value is rounded to pointLength places by CalculationHelper.GetRound.
            // Failures return 0 without rounding.
            if (thisValue != null && thisValue != DBNull.Value && decimal.TryParse(thisValue.ToString(), out result))
                return CalculationHelper.GetRound(result, pointLength);
            return decimal.Zero;
        }
        /// <summary>
        /// 四舍五入扩展
        /// </summary>
        /// <param name="thisValue"></param>
        /// <param name="pointLength"></param>
        /// <returns></returns>
        public static decimal ObjToDecimal(this object thisValue, string pointLength)
        {
            decimal result;
            result = 0.00M;
            // pointLength is text turned into an int by Convert.ToInt32, which gives 0 for null
            // and throws FormatException for non-numeric text; this happens only after the value
            // itself has parsed.
            if (thisValue != null && thisValue != DBNull.Value && decimal.TryParse(thisValue.ToString(), out result))
                return CalculationHelper.GetRound(result, Convert.ToInt32(pointLength));
            return decimal.Zero;
        }

        /// <summary>
        /// 长度规则的四舍五入扩展
        /// </summary>
        /// <param name="thisValue"></param>
        /// <param name="totalLength">包含小数点长度</param>
        /// <param name="pointLength"></param>
        /// <returns></returns>
        public static decimal ObjToDecimal(this object thisValue, int totalLength, int pointLength)
        {
            decimal result;
            result = 0.00M;
            // Fits a number into totalLength characters, counting the decimal point. thisValue
            // must not be null, since ToString() is called on it unguarded.
            var val = thisValue.ToString();
            // Integer text gets a point plus zeros, then parses to a decimal whose scale keeps
            // those zeros. When the free width (totalLength minus text length) exceeds
            // pointLength, pointLength zeros are added. Otherwise the free width minus one zeros
            // are added, and only a bare point when the free width is 0 or 1. For example, 12 with
            // 6 and 2 becomes "12.00", and 123 with 5 and 3 becomes "123.0".
            if (!thisValue.ToString().Contains("."))
                result = ($"{thisValue}" + ".".PadRight(Math.Max(0, totalLength - val.Length > pointLength ? pointLength + 1 : totalLength - val.Length), '0')).ObjToDecimal();
            else
            {
                // Text containing a point always splits into at least an integer part and a
                // fraction part.
                var arr = val.Split('.');
                if (arr.Length >= 2)
                {
                    var intLength = arr[0].Length;
                    var pointLen = arr[1].Length;
                    // The fraction is padded to pointLength only when the whole text fits
                    // totalLength and has no more decimals than allowed, so "1.5" with 6 and 2
                    // becomes "1.50".
                    if (val.Length <= totalLength && pointLen <= pointLength)
                        val = arr[0] + "." + arr[1].PadRight(pointLength, '0');

                    // Rounds to min(pointLength, totalLength - 1 - intLength) places through
                    // GetRound. For "123.456" with totalLength 6 and pointLength 3, 6-1-3=2, so it
                    // rounds to 2 places. A leading minus sign counts toward intLength.
                    result = CalculationHelper.GetRound(val.ObjToDecimal(), totalLength - 1 - intLength > pointLength ? pointLength : totalLength - 1 - intLength);
                }
            }

            return result;
        }

        /// <summary>
        /// Object类型的值转换成decimal
        /// </summary>
        /// <param name="thisValue">Object类型的值</param>
        /// <param name="errorValue">转换出错时的默认值</param>
        /// <returns>decimal类型的值</returns>
        public static decimal ObjToDecimal(this object thisValue, decimal errorValue)
        {
            decimal result;
            result = 0.00M;
            // Any failure returns errorValue instead of 0.
            if (thisValue != null && thisValue != DBNull.Value && decimal.TryParse(thisValue.ToString(), out result))
                return result;
            return errorValue;
        }
        /// <summary>
        /// Returns DateTime.MinValue for null, DBNull or text DateTime.TryParse rejects, since a
        /// failed TryParse leaves result at MinValue. On success the value is converted again with
        /// Convert.ToDateTime, which returns a DateTime input as is and parses text with the
        /// current culture.
        /// </summary>
        public static DateTime ObjToDate(this object thisValue)
        {
            DateTime result = DateTime.MinValue;
            if (thisValue != null && thisValue != DBNull.Value && DateTime.TryParse(thisValue.ToString(), out result))
            {
                result = Convert.ToDateTime(thisValue);
            }
            return result;
        }

        /// <summary>
        /// 是不是时间
        /// </summary>
        /// <param name="thisValue"></param>
        /// <returns></returns>
        public static bool IsDate(this object thisValue)
        {
            DateTime result;
            // The text must contain "/" or "-" before parsing, so a bare time such as "10:30"
            // returns false even though DateTime.TryParse accepts it.
            if (thisValue != null && thisValue != DBNull.Value && (thisValue.ToString().Contains("/") || thisValue.ToString().Contains("-")) && DateTime.TryParse(thisValue.ToString(), out result))
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Object类型的值转换成DateTime
        /// </summary>
        /// <param name="thisValue">Object类型的值</param>
        /// <param name="errorValue">转换出错时的默认值</param>
        /// <returns>decimal类型的值</returns>
        public static DateTime ObjToDate(this object thisValue, DateTime errorValue)
        {
            DateTime result = DateTime.MinValue;
            // Unlike the one-argument overload, the TryParse result is returned directly, and
            // failure returns errorValue.
            if (thisValue != null && thisValue != DBNull.Value && DateTime.TryParse(thisValue.ToString(), out result))
                return result;
            return errorValue;
        }

        /// <summary>
        /// Object类型的值转换成bool类型
        /// </summary>
        /// <param name="thisValue">Object类型的值</param>
        /// <returns>bool类型的值</returns>
        public static bool ObjToBool(this object thisValue)
        {
            bool reval = false;
            // Only text that bool.TryParse accepts ("true" or "false" in any case, surrounding
            // whitespace allowed) decides the result. "1", "yes", null and DBNull all give false.
            if (thisValue != null && thisValue != DBNull.Value && bool.TryParse(thisValue.ToString(), out reval))
                return reval;
            return reval;
        }

        /// <summary>
        /// string类取后N位，不足N位取原文字符串
        /// </summary>
        /// <param name="str"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        public static string LastString(this string str, int len)
        {
            // "abcdef" with len 3 gives "def"; a len equal to or above the length returns str
            // itself, and a null str throws.
            if (str.Length > len)
                return str.Substring(str.Length - len, len);
            return str;
        }

        /// <summary>
        /// string类取前N位，不足N位取原文字符串
        /// </summary>
        /// <param name="str"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        public static string StartString(this string str, int len)
        {
            // "abcdef" with len 3 gives "abc"; shorter text is returned unchanged.
            if (str.Length > len)
                return str.Substring(0, len);
            return str;
        }


        /// <summary>
        /// ToBase64
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string ToBase64(this string source)
        {
            string rst = string.Empty;
            // Null and empty input both return an empty string. Other text is encoded as UTF-8
            // before Base64, which Base64ToString reverses.
            if (!string.IsNullOrEmpty(source))
            {
                byte[] inputByte = Encoding.UTF8.GetBytes(source);
                rst = Convert.ToBase64String(inputByte);
            }
            return rst;
        }

        /// <summary>
        /// Base64ToString
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string Base64ToString(this string source)
        {
            string rst = string.Empty;
            if (!string.IsNullOrEmpty(source))
            {
                // Throws FormatException for text that is not valid Base64, and reads the bytes
                // back as UTF-8.
                byte[] inputByte = Convert.FromBase64String(source);
                rst = Encoding.UTF8.GetString(inputByte);
            }
            return rst;
        }
        /// <summary>
        /// 转Unicode
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string ToUnicode(this string source)
        {
            // Encoding.Unicode is UTF-16 little-endian, so each char gives two bytes, low byte
            // first. A null source throws.
            byte[] bytes = Encoding.Unicode.GetBytes(source);
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i += 2)
            {
                stringBuilder.AppendFormat("\\u{0}{1}", bytes[i + 1].ToString("x").PadLeft(2, '0'), bytes[i].ToString("x").PadLeft(2, '0'));
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Unicode转换为字符串
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string UnicodeToString(this string source)
        {
            return new Regex(@"\\u([0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled).Replace(
                    source, x => string.Empty + Convert.ToChar(Convert.ToUInt16(x.Result("$1"), 16)));
        }

        /// <summary>
        /// ToUpperFirst
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string ToUpperFirst(this string str)
        {
            // Empty text is returned as is; a null str throws on Length.
            if (str.Length == 0)
            {
                return str;
            }
            else
            {
                char firstChar = str[0];
                // The rest of the string is lowercased with the current culture, so "hELLO wORLD"
                // becomes "Hello world", not just a capitalised first letter.
                return firstChar.ToString().ToUpper() + str.Remove(0, 1).ToLower();
            }
        }

        /// <summary>
        /// 转换为大写金额
        /// </summary>
        /// <param name="strSource"></param>
        /// <returns></returns>
        public static string ToChineseMoney(this decimal money) /** 将数字转换为大写金额 **/
        {
            bool isNegative = false;

            // The sign is removed first and 负 is prefixed at the end, so the digit scan below only
            // sees non-negative text.
            if (money < 0)
            {
                money = -money;
                isNegative = true;
            }
            string strSource = null;
            string strSourceTemp = null;
            string strSourceResult = null; /** 临时金额 **/
            int intLen = 0;
            int i = 0;

            // The text is rounded to two places, then a one-decimal result gets a trailing "0" and
            // a whole number gets ".00". For rounded text this leaves the last three characters as
            // the point, the jiao digit and the fen digit.
            string strTemp = CalculationHelper.GetRound(money, 2).ToString();
            if (strTemp.IndexOf(".") > 0)
            {
                if (strTemp.IndexOf(".") == strTemp.Length - 2)
                {
                    strTemp = strTemp + "0";
                }
            }
            else
            {
                strTemp = strTemp + ".00";
            }

            strSource = strTemp;
            intLen = strSource.Length;
            i = 1;
            strSourceResult = "";
            // Scans from the right, where i counts positions from the end: i=1 is the fen digit,
            // i=2 jiao, i=3 the point, i=4 the units digit, then tens, hundreds and thousands,
            // with 万 at i=8 and 亿 at i=12.
            while (!(i > intLen))
            {
                // Maps each character to its uppercase numeral, and the point to 圆.
                switch ((strSource.Substring(strSource.Length - i, 1)))
                {
                    case ".":
                        strSourceTemp = "圆";
                        break;
                    case "0":
                        strSourceTemp = "零";
                        break;
                    case "1":
                        strSourceTemp = "壹";
                        break;
                    case "2":
                        strSourceTemp = "贰";
                        break;
                    case "3":
                        strSourceTemp = "叁";
                        break;
                    case "4":
                        strSourceTemp = "肆";
                        break;
                    case "5":
                        strSourceTemp = "伍";
                        break;
                    case "6":
                        strSourceTemp = "陆";
                        break;
                    case "7":
                        strSourceTemp = "柒";
                        break;
                    case "8":
                        strSourceTemp = "捌";
                        break;
                    case "9":
                        strSourceTemp = "玖";
                        break;
                }
                // Appends the place unit for the position. The point (i=3) and the units digit
                // (i=4) get none, and neither does any position past 16.
                switch (i)
                {
                    case 1:
                        strSourceTemp = strSourceTemp + "分";
                        break;
                    case 2:
                        strSourceTemp = strSourceTemp + "角";
                        break;
                    case 3:
                        strSourceTemp = strSourceTemp + "";
                        break;
                    case 4:
                        strSourceTemp = strSourceTemp + "";
                        break;
                    case 5:
                        strSourceTemp = strSourceTemp + "拾";
                        break;
                    case 6:
                        strSourceTemp = strSourceTemp + "佰";
                        break;
                    case 7:
                        strSourceTemp = strSourceTemp + "仟";
                        break;
                    case 8:
                        strSourceTemp = strSourceTemp + "万";
                        break;
                    case 9:
                        strSourceTemp = strSourceTemp + "拾";
                        break;
                    case 10:
                        strSourceTemp = strSourceTemp + "佰";
                        break;
                    case 11:
                        strSourceTemp = strSourceTemp + "仟";
                        break;
                    case 12:
                        strSourceTemp = strSourceTemp + "亿";
                        break;
                    case 13:
                        strSourceTemp = strSourceTemp + "拾";
                        break;
                    case 14:
                        strSourceTemp = strSourceTemp + "佰";
                        break;
                    case 15:
                        strSourceTemp = strSourceTemp + "仟";
                        break;
                    case 16:
                        strSourceTemp = strSourceTemp + "万";
                        break;
                    default:
                        strSourceTemp = strSourceTemp + "";
                        break;
                }
                // Prepending rebuilds left-to-right order, so 1005.50 becomes 壹仟零佰零拾伍圆伍角零分 before
                // cleanup.
                strSourceResult = strSourceTemp + strSourceResult;
                i = i + 1;
            }

            // Cleanup is a chain of Replace calls, each working on the previous output. It drops
            // units after zeros, collapses zero runs, turns trailing zero jiao/fen into 整, and
            // folds zeros next to 亿, 万 and 圆. For example, 壹仟零佰零拾伍圆伍角零分 ends as 壹仟零伍圆伍角整.
            strSourceResult = strSourceResult.Replace("零拾", "零");
            strSourceResult = strSourceResult.Replace("零佰", "零");
            strSourceResult = strSourceResult.Replace("零仟", "零");
            strSourceResult = strSourceResult.Replace("零零零", "零");
            strSourceResult = strSourceResult.Replace("零零", "零");
            strSourceResult = strSourceResult.Replace("零角零分", "整");
            strSourceResult = strSourceResult.Replace("零分", "整");
            strSourceResult = strSourceResult.Replace("零角", "零");
            strSourceResult = strSourceResult.Replace("零亿零万零圆", "亿圆");
            strSourceResult = strSourceResult.Replace("亿零万零圆", "亿圆");
            strSourceResult = strSourceResult.Replace("零亿零万", "亿");
            strSourceResult = strSourceResult.Replace("零万零圆", "万圆");
            strSourceResult = strSourceResult.Replace("零亿", "亿");
            strSourceResult = strSourceResult.Replace("零万", "万");
            strSourceResult = strSourceResult.Replace("零圆", "圆");
            strSourceResult = strSourceResult.Replace("零零", "零");

            // Strips one leading 圆, 零, 角 or 分, checked in that order. So 0.50, which reaches 圆伍角整
            // after cleanup, ends as 伍角整.
            if ((strSourceResult.Substring(0, 1)) == "圆")
            {
                strSourceResult = strSourceResult.Substring(1, strSourceResult.Length - 1);
            }
            if ((strSourceResult.Substring(0, 1)) == "零")
            {
                strSourceResult = strSourceResult.Substring(1, strSourceResult.Length - 1);
            }
            if ((strSourceResult.Substring(0, 1)) == "角")
            {
                strSourceResult = strSourceResult.Substring(1, strSourceResult.Length - 1);
            }
            if ((strSourceResult.Substring(0, 1)) == "分")
            {
                strSourceResult = strSourceResult.Substring(1, strSourceResult.Length - 1);
            }
            // A result starting with 整 means the amount was zero: 0.00 goes 零圆零角零分 → 零圆整 → 圆整 → 整,
            // and is then written out as 零圆整.
            if ((strSourceResult.Substring(0, 1)) == "整")
            {
                strSourceResult = "零圆整";
            }

            if (isNegative == true)
            {
                return "负" + strSourceResult;
            }
            else
            {
                return strSourceResult;
            }
        }

        /// <summary>
        /// 以T为模型，以obj2匹配
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="t">模型</param>
        /// <param name="obj2">赋值对象</param>
        /// <returns></returns>
        public static T ObjectToModal<T>(T t, object obj2)
        {
            // obj2 must serialize to a JSON object, or reading it as a JObject throws. Date-like
            // text stays text. t is changed in place and then returned.
            string json = ToSerialize(obj2);
            JObject jObject = JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            // Only public instance properties of t's runtime type are candidates, and a null t
            // throws here.
            PropertyInfo[] properties = t.GetType().GetProperties();
            // Each top-level JSON field becomes one entry. Nested objects and arrays arrive as
            // JSON token objects, not as typed models.
            Dictionary<string, object> values = jObject.ToObject<Dictionary<string, object>>();
            foreach (var kvp in values)
            {
                // Names match case-insensitively through ToUpper, and the first hit wins. JSON
                // keys without a matching property are ignored.
                var p = properties.FirstOrDefault(p => p.Name.ToUpper() == kvp.Key.ToUpper());
                if (p != null)
                {
                    // Only string, int, int?, decimal, decimal?, DateTime and DateTime? properties
                    // are written; others keep their value. Numbers pass through ObjToInt or
                    // ObjToDecimal on their text, so a null or unparseable value sets 0 even on a
                    // nullable property, and 3.7 written into an int gives 0.
                    if (p.PropertyType == typeof(string))
                        p.SetValue(t, kvp.Value?.ToString());
                    else if (p.PropertyType == typeof(int) || p.PropertyType == typeof(int?))
                        p.SetValue(t, kvp.Value.ObjToInt());
                    else if (p.PropertyType == typeof(decimal) || p.PropertyType == typeof(decimal?))
                        p.SetValue(t, kvp.Value.ObjToDecimal());
                    else if (p.PropertyType == typeof(DateTime?) || p.PropertyType == typeof(DateTime))
                    {
                        // A null value leaves a date property unchanged; text ObjToDate cannot
                        // parse sets DateTime.MinValue.
                        if (kvp.Value != null)
                        {
                            p.SetValue(t, kvp.Value.ObjToDate());
                        }
                    }
                }
            }
            return t;
        }
    }
}
