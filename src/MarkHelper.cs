/*
 * Classifies a product marking code as UKZ, SI or None by its length and characters; CheckMark
 * tries the UKZ layout first and SI only when that fails.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Resto.Front.Api.TitanPosPlugin
{
    public static class MarkHelper
    {
        public static MarkType CheckMark(string code)
        {
            // Null, empty or all-whitespace input is None; otherwise the checks below get the
            // string as passed, without trimming.
            if (string.IsNullOrWhiteSpace(code?.Trim()))
                return MarkType.None;

            // A code that fits both layouts counts as UKZ.
            if (CheckForUKZ(code))
                return MarkType.UKZ;

            if (CheckForSI(code))
                return MarkType.SI;

            return MarkType.None;

        }

        /// <summary>
        /// UKZ layout: at least 18 characters, "01", then 14 digits at positions 2 to 15, then "21"
        /// at positions 16 and 17, so "0104600000000001" + "21" + serial passes.
        /// </summary>
        private static bool CheckForUKZ(string code)
        {
            //минимальная длина
            if (code.Length < 18)
                return false;

            //первые два символа должны быть цифровыми "01"
            if (!code.StartsWith("01"))
                return false;

            //недопустимые символы в остальных символах
            if (code.Substring(2,14).Any(x=> !int.TryParse(x.ToString(), out _)))
            {
                return false;
            }

            //"21" 17-18 символы являются серийным номером
            if (code.Substring(16, 2)=="21")
                return true;
            
            return false;
        }

        /// <summary>
        /// SI layout: length 31, 33 or 46 and only ASCII letters, digits and "+", so a 31-character
        /// code holding a "-" fails.
        /// </summary>
        private static bool CheckForSI(string code)
        {
            //допустимая длина кода: 31, 33 или 46 символов
            if (code.Length == 31 || code.Length == 33 || code.Length == 46)
            {
                //формат кода ИС: цифры от 0 до 9,
                //заглавные и строчные латинские буквы от a до z,
                //и знак платформы + (повторяющие полностью ограничения спецификации GS1 DataMatrix)
                var rx = new Regex(@"^[0-9a-zA-Z+]+$");

                if (!rx.Match(code).Success)
                    return false;
                
                return true;

            }
            return false;

        }
    }
}
