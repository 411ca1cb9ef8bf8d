/*
 * Turns text into a Visio string-formula literal: each double quote is doubled and the result is
 * wrapped in quotes, so a"b becomes "a""b" and null becomes "".
 */
using System;

namespace AldeVio.Util
{
    public class StringToFormulaString
    {
        public string StringToFormulaForString(string inputValue)
        {
            string sFormula;

            try
            {
                sFormula = inputValue ?? String.Empty;
                sFormula = sFormula.Replace("\"", "\"\"");
                sFormula = "\"" + sFormula + "\"";
            }
            catch (Exception)
            {
                throw;
            }

            return sFormula;
        }
    }
}
