/*
 * Reads and writes keys of one existing INI file through the Win32 profile-string functions. It
 * also parses numbers stored with either a decimal point or a decimal comma. The constructor fixes
 * the path and checks that the file exists, and every later call works on that path.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Globalization;


namespace NeFilter
{
    public class IniFile   // revision 11
    {
        /// <summary>
        /// Public and writable, so later calls follow any change to it, while the existence check
        /// runs only in the constructor.
        /// </summary>
        public string IniFilePathName;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        private NumberFormatInfo m_providerDecimalPoint = new NumberFormatInfo();
        private NumberFormatInfo m_providerDecimalKomma = new NumberFormatInfo();

        public IniFile(string INIPath)
        {
            // A name without a backslash is placed in the folder named by the windir environment
            // variable, so filter.ini becomes that folder plus \filter.ini.
            if (INIPath.Contains("\\"))
            {
                IniFilePathName = INIPath;
            }
            else
            {
                IniFilePathName = System.Environment.GetEnvironmentVariable("windir") + "\\" + INIPath;
            }

            if (!System.IO.File.Exists(IniFilePathName))
            {
                throw new Exception("Konstruktor INIFile: INI File '" + IniFilePathName + "' existiert nicht");
            }

            m_providerDecimalPoint.NumberDecimalSeparator = ".";
            m_providerDecimalKomma.NumberDecimalSeparator = ",";
        }

        public void IniWriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, IniFilePathName);
        }


        public string IniReadValue(string Section, string Key)
        {
            StringBuilder temp = new StringBuilder(255);
            // The buffer holds 255 characters, so longer values come back cut short. A missing
            // section or key gives the empty default string.
            int iNoOfCharactersRead = GetPrivateProfileString(Section, Key, "", temp, 255, IniFilePathName);

            return temp.ToString();
        }

        public double GetDoubleFromIniFile(string sSection, string sKey)
        {
            double dValue = Double.NaN;
            string sResult = IniReadValue(sSection, sKey);
            try
            {
                // The separator is taken from the text. 2.5 parses with the point format and 2,5
                // with the comma format, both giving 2.5. Text with neither separator, such as 7,
                // goes through the comma format.
                if (sResult.Contains("."))
                    dValue = System.Convert.ToDouble(sResult, m_providerDecimalPoint);
                else
                    dValue = System.Convert.ToDouble(sResult, m_providerDecimalKomma);
            }
            catch (Exception exp)
            {
                string sErrorDetail;

                // Empty text, from a missing or blank entry, fails to parse and gets its own
                // reason. The starting NaN is never returned, because every failure throws.
                if (sResult == "")
                    sErrorDetail = "Eintrag ist leer oder existiert nicht";
                else
                    sErrorDetail = exp.Message;

                throw new Exception(string.Format("Lesen der Filterparameter aus INI-Datei {0} Section {1}: Aus dem Eintrag für key {2} ('{3}') konnte kein Wert gelesen werden.{4}Grund: {5}", IniFilePathName, sSection, sKey, sResult, System.Environment.NewLine, sErrorDetail));
            }

            return dValue;
        }

    }
}
