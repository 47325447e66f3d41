/*
 * Static helpers for running OleDb commands, showing dialogs, formatting values and some numeric
 * tasks, with no state shared between calls. Each database method that opens its own connection
 * takes the connection string from the session and closes the connection in a finally block. Every
 * database method catches exceptions and hands them to ShowDataBaseConnectionMessage, which shows
 * a message box and writes to the session's error logger, so callers never see the exception and
 * cannot tell failure from success except through ExecuteScalar's fallback value. Some helpers
 * build on others: the one-argument GetCryptedString calls the two-argument one, GetSCM divides by
 * GetGCD, and ToRoman calls itself once per numeral it emits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Management;
using System.Xml.Serialization;

using EVDANO.FrameworkBase;
using System.Data.OleDb;

namespace EVDANO
{
    /// <summary>
    /// Diese Klasse bündelt alle Funktionen des Datenzugriffs und andere Funktionen, die einfach an sich stehen.
    /// </summary>
    public class Utilities
    {
        /// <summary>
        /// Führt ein SQL Kommando aus
        /// </summary>
        /// <param name="sSQL">Eigentliches SQL Kommando</param>
        /// <param name="oCmd">Command</param>
        /// <param name="oSession">Session</param>
        public static void ExecuteNonQuery(string sSQL, OleDbCommand oCmd, EltaRio oSession)
        {
            try
            {
                // The SQL text goes to the trace listeners before it runs, so a failing statement
                // can be matched to its text in the trace output.
                Trace.WriteLine(sSQL);
                oCmd.CommandText = sSQL;
                oCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // The session is used only here, to report the error; the exception is swallowed,
                // so any transaction or follow-up work in the caller continues.
                ShowDataBaseConnectionMessage(oSession,ex);
            }
        }
        /// <summary>
        /// Führt ein SQL Kommando aus
        /// </summary>
        /// <param name="sSQL">Eigentliches SQL Kommando</param>
        /// <param name="oSession">Session</param>
        public static void ExecuteNonQuery(string sSQL, EltaRio oSession)
        {
            OleDbConnection conn = null;
            try
            {
            Trace.WriteLine(sSQL);
            // A new connection is opened for each call and closed in finally, so each call runs in
            // its own connection with no transaction spanning several calls.
            conn = new OleDbConnection(oSession.ConnectionString);
            OleDbCommand oCmd = new OleDbCommand(sSQL, conn);
            oCmd.Connection.Open();
            oCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ShowDataBaseConnectionMessage(oSession, ex);
            }
            finally
            {
                // The null-conditional handles the case where the OleDbConnection constructor
                // itself threw, for example on a malformed connection string.
                conn?.Close();
            }
        }
        /// <summary>
        /// Führt ein SQL Kommando aus
        /// </summary>
        /// <param name="oSession">Session</param>
        /// <param name="sSQL">Eigentliches SQL Kommando</param>
        /// <param name="values">Parameterwerte</param>
        public static void ExecuteNonQuery(EltaRio oSession, string sSQL, params object[] values)
        {
            OleDbConnection conn = null;
            try
            { 
                Trace.WriteLine(sSQL);

                // The SQL must hold one positional placeholder per entry in values, in the same
                // order.
                conn = new OleDbConnection(oSession.ConnectionString);
                OleDbCommand oCmd = new OleDbCommand(sSQL, conn);
                int iCount = 0;
                foreach (var item in values)
                {
                    // A null value is bound as DBNull, so it keeps its place: OleDb binds
                    // parameters by position.
                    object oValue = item ?? DBNull.Value;
                    // Names run @Param0, @Param1 and so on, following the order of values.
                    string sParamName = "@Param" + iCount.ToString();
                    OleDbParameter param = new OleDbParameter(sParamName, oValue.GetType());
                    param.Value = oValue;
                    oCmd.Parameters.Add(param);
                    iCount++;
                }
                oCmd.Connection.Open();
                oCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ShowDataBaseConnectionMessage(oSession, ex);
            }
            finally
            {
                conn?.Close();
            }
        }
        
        /// <summary>
        /// Methode GetDateString:Gibt einen DatePicker Value(DateTime) als formatierten String zurück. 
        /// </summary>
        /// <param name="oDt">Datumswert</param>
        /// <returns>Formatierter String</returns>
        public static string GetDateString(DateTime oDt)
        {
            // DateTime.MinValue serves as the "no date" marker and yields an empty string.
            string sDt = "";
            if (oDt != DateTime.MinValue)
            {
                // The short date format follows the current culture, so the same date can produce
                // different text on different machines.
                sDt = oDt.ToShortDateString();
            }
            return (sDt);
        }
        /// <summary>
        /// Führt ein SQL Kommando aus
        /// </summary>
        /// <param name="sSQL">Eigentliches SQL Kommando</param>
        /// <param name="oSession">Session</param>
        public static object ExecuteScalar(string sSQL, EltaRio oSession)
        {
            // If the query fails, the caller gets the string "0" rather than null; on success it
            // gets whatever ExecuteScalar returns, which is null when there is no row and
            // DBNull.Value when the first column holds NULL.
            object oValue = "0";
            OleDbConnection conn = null;
            try
            {
                Trace.WriteLine(sSQL);
                conn = new OleDbConnection(oSession.ConnectionString);
                OleDbCommand oCmd = new OleDbCommand(sSQL, conn);
                oCmd.Connection.Open();
                oValue = oCmd.ExecuteScalar();
            }
            catch (Exception ex)
            {
                ShowDataBaseConnectionMessage(oSession, ex);
            }
            finally
            {
                conn?.Close();
            }
            return (oValue);
        }
        /// <summary>
        /// Zeigt eine MessageBox bei einem erwarteten Datenbankfehler an
        /// </summary>
        /// <param name="oSession">Session</param>
        /// <param name="ex">Exception</param>
        public static void ShowDataBaseConnectionMessage(EltaRio oSession,Exception ex)
        {
            Encoding oEnc= Encoding.ASCII;
            // The separator is the single ASCII character with code 13, a carriage return, placed
            // between the heading and the message text.
            string sReturn =oEnc.GetString(new Byte[] {13});

            // The box is modal, so the log entry below is written only after the user clicks OK.
            System.Windows.Forms.MessageBox.Show("Datenbankfehler" + sReturn + ex.Message, "Info", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);

            // The log text also carries the stack trace, which the user never sees in the box.
            string sMessage = "Datenbankfehler" + sReturn + ex.Message + sReturn + ex.StackTrace;
            oSession.ErrorLogger.LogError(ex,sMessage, sMessage, 13, ErrorType.Error, System.Windows.Forms.MessageBoxButtons.OK, null);
        }
        /// <summary>
        /// Zeigt eine MessageBox Frage zum Löschen
        /// </summary>
        /// <param name="oWindow">Fenster</param>
        /// <param name="oObject">Datenobjekt</param>
        /// <param name="sMessage">Anzuzeigende Message</param>
        /// <returns>DialogResult</returns>
        public static DialogResult AskForDelete(IWin32Window oWindow, DataLayerBase oObject, string sMessage)
        {
            // A referenced object is never offered for deletion: the user sees its reference text
            // and the method returns No without asking.
            if (oObject.IsReferenced)
            {
                System.Windows.Forms.MessageBox.Show(oObject.IsReferencedText, "Info", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return (DialogResult.No);
            }
            else
            {
                string sCaption = "";
                MessageBoxButtons oButtons = MessageBoxButtons.YesNo;
                // The question box is owned by oWindow and preselects Yes (Button1), so pressing
                // Enter confirms the delete.
                DialogResult oRet = System.Windows.Forms.MessageBox.Show(oWindow, sMessage, sCaption, oButtons, System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                return (oRet);
            }
        }
        /// <summary>
        /// Methode GetLogicDataValueAsString. Konvertiert die Boolschen Datenbankspaltenwerte in String für das Grid
        /// </summary>
        /// <param name="n">Datavalue aus den Tabellenspalten</param>
        /// <returns>string</returns>
        public static string GetLogicDataValueAsString(double n)
        {
            string sValue = "False";
            // Only exactly 1.0 gives "True"; 0, 2 and every other value give "False".
            if (n == 1.0)
            {
                sValue = "True";
            }
            return sValue;
        }
        /// <summary>
        /// Methode GetLogicValueAsString:Konvertiert den Logikwert in einen lesbaren String für das Grid
        /// </summary>
        /// <returns>string</returns>
        public static string GetLogicValueAsString(double dValue, EltaRio oSession)
        {
            string sValue = "";
            // Recognises three codes: 0 gives "nein", 1 gives "ja" and 2 gives "unbestimmt"; any
            // other value gives an empty string.
            if (dValue == 0)
            {
                sValue = "nein";
            }
            else
            {
                if (dValue == 1.0)
                {
                    sValue = "ja";
                }
                else if (dValue == 2.0)
                {
                    sValue = "unbestimmt";
                }
            }
            return (sValue);
        }
        /// <summary>
        /// Ermittelt den Applikationspfad
        /// </summary>
        /// <returns>Applikationspfad</returns>
        public static string GetApplicationPath()
        {
            string sAppPath = Application.ExecutablePath;
            // This cuts at the last directory separator and drops the file name, so C:\App\Tool.exe
            // becomes C:\App, and C:\App\bin\Debug\Tool.exe becomes C:\App as well.
            sAppPath = sAppPath.Substring(0, sAppPath.LastIndexOfAny(new char[] { char.Parse(@"\"), Path.DirectorySeparatorChar }));
            // Example: C:\App\bin\Release\Tool.exe is first cut to C:\App\bin\Release and then
            // becomes C:\App; Replace removes every occurrence of the segment, not only the
            // trailing one.
            if (sAppPath.EndsWith(@"\bin\Debug"))
            {
                sAppPath = sAppPath.Replace(@"\bin\Debug", "");
            }
            else if (sAppPath.EndsWith(@"\bin\Release"))
            {
                sAppPath = sAppPath.Replace(@"\bin\Release", "");
            }
            return (sAppPath);
        }
        /// <summary>
        /// Ersetzt Sonderzeichen in einem Dateinamen
        /// </summary>
        /// <param name="s">s</param>
        /// <returns>string</returns>
        public static string ReplaceCharsForFileName(string s)
        {
            // Ten characters become underscores, including the dot, so "a.b:c" becomes "a_b_c" and
            // any extension dot is lost as well.
            return s.Replace("/", "_").Replace("\\", "_").Replace(":", "_").Replace(".", "_").Replace("*", "_").Replace("?", "_").Replace("\"", "_").Replace("<", "_").Replace(">", "_").Replace("|", "_");
        }
        /// <summary>
        /// Prüft auf Sonderzeichen in einem Dateinamen
        /// </summary>
        /// <param name="s">s</param>
        /// <returns>string</returns>
        public static bool CheckCharsForFileName(string s)
        {
            // Rejects a wider set than ReplaceCharsForFileName replaces (for example "&", "(" or
            // ";"), so text passed through that method can still fail here; an empty string
            // passes.
            if (s.IndexOf("/") > -1) return false;
            if (s.IndexOf("\\") > -1) return false;
            if (s.IndexOf(":") > -1) return false;
            if (s.IndexOf(".") > -1) return false;
            if (s.IndexOf("*") > -1) return false;
            if (s.IndexOf("?") > -1) return false;
            if (s.IndexOf("<") > -1) return false;
            if (s.IndexOf(">") > -1) return false;
            if (s.IndexOf("|") > -1) return false;
            if (s.IndexOf("!") > -1) return false;
            if (s.IndexOf("§") > -1) return false;
            if (s.IndexOf("\"") > -1) return false;
            if (s.IndexOf("^") > -1) return false;
            if (s.IndexOf("°") > -1) return false;
            if (s.IndexOf("$") > -1) return false;
            if (s.IndexOf("%") > -1) return false;
            if (s.IndexOf("&") > -1) return false;
            if (s.IndexOf("(") > -1) return false;
            if (s.IndexOf(")") > -1) return false;
            if (s.IndexOf("=") > -1) return false;
            if (s.IndexOf("}") > -1) return false;
            if (s.IndexOf("{") > -1) return false;
            if (s.IndexOf("?") > -1) return false;
            if (s.IndexOf("`") > -1) return false;
            if (s.IndexOf("´") > -1) return false;
            if (s.IndexOf("+") > -1) return false;
            if (s.IndexOf("#") > -1) return false;
            if (s.IndexOf("~") > -1) return false;
            if (s.IndexOf(";") > -1) return false;
            return true;
        }
        /// <summary>
        /// Ermittelte einen verschlüsselten String
        /// </summary>
        /// <param name="sSource">Zum Verschlüsseln</param>
        /// <returns>verschlüsselter String</returns>
        public static string GetCryptedString(string sSource)
        {
            // The default length of 15 yields a 14-character result, because the loop in the
            // overload runs iTargetLength - 1 times.
            return GetCryptedString(15, sSource);
        }
        /// <summary>
        /// Ermittelte einen verschlüsselten String
        /// </summary>
        /// <param name="iTargetLength">Länge des Ergebnisses</param>
        /// <param name="sSource">Zum Verschlüsseln</param>
        /// <returns>verschlüsselter String</returns>
        public static string GetCryptedString(int iTargetLength, string sSource)
        {
            byte bSum = 0;
            int iCounter = 0;
            int iRemainder = 0;
            // The extra slot holds a terminating zero char, so the source is read cyclically with
            // a zero between repeats; an empty source still gives a length of 1.
            int iCryptDataLength = sSource.Length + 1;
            string sReturn = "";
            char[] cCryptData = new char[iCryptDataLength];

            // Einlesen
            for (iCounter = 0; iCounter < sSource.Length; iCounter++)
            {
                cCryptData[iCounter] = sSource[iCounter];
            }

            // 0-Byte hinten dran
            cCryptData[sSource.Length] = (char)0;

            // Nix verschlüsseln?
            if (iCryptDataLength == 0 || iTargetLength == 0) return sReturn;

            // Verschlüsseln
            for (iCounter = 0; iCounter < iTargetLength - 1; iCounter++)
            {
                // bSum is a byte, so the running sum wraps modulo 256. Example for source "A" (65)
                // and target length 3: step 0 gives bSum 81 and remainder (65*81 + 0) % 62 = 57,
                // the letter 'v'; step 1 gives bSum 98 and remainder (0*98 + 65) % 62 = 3, the
                // digit '3'; the result is "v3".
                bSum += (byte)(17 * (cCryptData[iCounter % iCryptDataLength] + iCounter));
                iRemainder = (int)cCryptData[iCounter % iCryptDataLength] * bSum + (int)cCryptData[(iCounter + 1) % iCryptDataLength];
                // 62 is the size of the output alphabet below: 10 digits, 26 upper-case and 26
                // lower-case letters.
                iRemainder %= 62;

                // Ergebnis teilen [ 0 - 9 | A - Z | a - z ]
                if (iRemainder < 10) sReturn = sReturn + (char)((int)'0' + iRemainder);
                else if (iRemainder < 36) sReturn = sReturn + (char)((int)'A' + iRemainder - 10);
                else sReturn = sReturn + (char)((int)'a' + iRemainder - 36);
            }
            return sReturn;
        }

        /// <summary>
        /// Berechnet die Regressionsgerade zweier Vektoren
        /// </summary>
        /// <param name="adX">Vektor X</param>
        /// <param name="adY">Vektor Y</param>
        /// <param name="dAchsenabschnitt">double</param>
        /// <param name="dSteigung">double</param>
        public static void GetRegressionsgerade(double[] adX, double[] adY, ref double dAchsenabschnitt, ref double dSteigung)
        {
            // Least-squares fit: the slope is the sum of products of deviations from the means
            // divided by the sum of squared X deviations.
            Double xq = 0;
            Double yq = 0;

            // adY is read at adX's positions, so it needs at least adX.Length entries.
            for (int x = 0; x < adX.Length; x++)
            {
                xq += adX[x];
                yq += adY[x];
            }
            // With empty arrays this is 0/0, and the outputs become NaN, because double division
            // by zero does not throw.
            xq = xq / adX.Length;
            yq = yq / adY.Length;

            Double Y = 0;
            Double n = 0;
            for (int x = 0; x < adX.Length; x++)
            {
                Y += (adX[x] - (xq)) * (adY[x] - (yq));
                n += Math.Pow((adX[x] - (xq)), 2.0);
            }
            // Example X = {1,2,3}, Y = {2,4,6}: the means are 2 and 4, Y = 4 and n = 2, so the
            // slope is 2 and the intercept is 4 - 2*2 = 0. When all X values are equal, n is 0 and
            // the slope becomes NaN or infinity.
            dSteigung = Y / n;
            dAchsenabschnitt = yq - dSteigung * xq;
        }
        /// <summary>
        /// Deep Clone a object
        /// </summary>
        /// <typeparam name="T">Typ of object</typeparam>
        /// <param name="source">Instance</param>
        /// <returns>Instance</returns>
        public static T Clone<T>(T source)
        {
            // The check looks at the static type T and runs before the null check, so even a null
            // source of a non-serializable T throws.
            if (!typeof(T).IsSerializable)
            {
                throw new ArgumentException("The type must be serializable.", "source");
            }

            // Don't serialize a null object, simply return the default for that object
            if (Object.ReferenceEquals(source, null))
            {
                return default(T);
            }

            // The deep copy is a round trip through BinaryFormatter into memory; every object
            // reachable from source must be serializable, or Serialize throws.
            IFormatter formatter = new BinaryFormatter();
            Stream stream = new MemoryStream();
            formatter.Serialize(stream, source);
            // The stream must be rewound, or Deserialize would start reading at the end of the
            // data.
            stream.Seek(0, SeekOrigin.Begin);
            return (T)formatter.Deserialize(stream);
        }
        /// <summary>
        /// Ergibt den größten gemeinsamen Teiler zweier Zahlen
        /// </summary>
        /// <param name="Number1">q</param>
        /// <param name="Number2">d</param>
        /// <returns>GCD</returns>
        public static Int64 GetGCD(Int64 Number1, Int64 Number2)
        {
            // Euclid's algorithm: for 48 and 18 the remainders are 12, 6 and 0, so 6 is returned.
            // A Number2 of zero throws DivideByZeroException on the first step.
            Int64 Rest = 0;
            do
            {
                Rest = Number1 % Number2;
                Number1 = Number2;
                Number2 = Rest;
            } while (Rest != 0);
            return Number1;            
        }
        /// <summary>
        /// Ergibt das kleinste gemeinsame Vielfache zweier (>0) Zahlen
        /// </summary>
        /// <param name="Number1">q</param>
        /// <param name="Number2">d</param>
        /// <returns>SCM</returns>
        public static Int64 GetSCM(Int64 Number1, Int64 Number2)
        {
            // Example 4 and 6: 24 / GCD 2 = 12. The product is formed before the division, so
            // large inputs can overflow Int64 even when the result would fit.
            return (Number1 * Number2) / GetGCD(Number1, Number2);   
        }
        /// <summary>
        /// Prüft ob Number2 ein Teiler von Number1 ist
        /// </summary>
        /// <param name="Number1">q</param>
        /// <param name="Number2">d</param>
        /// <returns>bool</returns>
        public static bool IsDivider(Int64 Number1, Int64 Number2)
        {
            // A Number2 of zero throws DivideByZeroException.
            return (Number1 % Number2 == 0);
        }
        /// <summary>
        /// Konvertiert Zahlen in Römerzahlen
        /// </summary>
        /// <param name="Number">Zahl</param>
        /// <returns>Römer</returns>
        public static string ToRoman(Int64 Number)
        {
            // Emits the largest fitting numeral and recurses on the rest, e.g. 1994 gives M, CM,
            // XC, IV, so "MCMXCIV". Negative input matches no branch and gives an empty string;
            // large values produce one M per thousand, with matching recursion depth.
            if (Number == 0) return String.Empty;
            if (Number >= 1000) return "M" + ToRoman(Number - 1000);
            if (Number >= 900) return "CM" + ToRoman(Number - 900);
            if (Number >= 500) return "D" + ToRoman(Number - 500);
            if (Number >= 400) return "CD" + ToRoman(Number - 400);
            if (Number >= 100) return "C" + ToRoman(Number - 100);
            if (Number >= 90) return "XC" + ToRoman(Number - 90);
            if (Number >= 50) return "L" + ToRoman(Number - 50);
            if (Number >= 40) return "XL" + ToRoman(Number - 40);
            if (Number >= 10) return "X" + ToRoman(Number - 10);
            if (Number >= 9) return "IX" + ToRoman(Number - 9);
            if (Number >= 5) return "V" + ToRoman(Number - 5);
            if (Number >= 4) return "IV" + ToRoman(Number - 4);
            if (Number >= 1)
                return "I" + ToRoman(Number - 1);
            return string.Empty;
        }
        /// <summary>
        /// Konvertiert Römerzahlen in Zahlen
        /// </summary>
        /// <param name="Roman">Römer</param>
        /// <returns>Zahl</returns>
        public static Int64 FromRoman(string Roman)
        {
            
            // Lower-case input is accepted through ToUpper, and an empty string gives 0.
            if (Roman.Length == 0) return 0;
            Roman = Roman.ToUpper();
            Int64 w = 0;
            for (int i = 0; i < Roman.Length; i++)
            {
                int z = 0;
                switch (Roman[i])
                {
                    case 'M':
                        z = 1000;
                        break;
                    case 'D':
                        z = 500;
                        for (int j = i + 1; j < Roman.Length; j++)
                        {
                            if ("M".IndexOf(Roman[j]) >= 0)
                            {
                                z = -500;
                                break;
                            }
                        }
                        break;
                    case 'C':
                        z = 100;
                        for (int j = i + 1; j < Roman.Length; j++)
                        {
                            if ("MD".IndexOf(Roman[j]) >= 0)
                            {
                                z = -100;
                                break;
                            }
                        }
                        break;
                    case 'L':
                        z = 50;
                        for (int j = i + 1; j < Roman.Length; j++)
                        {
                            if ("MDC".IndexOf(Roman[j]) >= 0)
                            {
                                z = -50;
                                break;
                            }
                        }
                        break;
                    case 'X':
                        z = 10;
                        for (int j = i + 1; j < Roman.Length; j++)
                        {
                            if ("MDCL".IndexOf(Roman[j]) >= 0)
                            {
                                z = -10;
                                break;
                            }
                        }
                        break;
                    case 'V':
                        z = 5;
                        for (int j = i + 1; j < Roman.Length; j++)
                        {
                            if ("MDCLX".IndexOf(Roman[j]) >= 0)
                            {
                                z = -5;
                                break;
                            }
                        }
                        break;
                    case 'I':
                        z = 1;
                        for (int j = i + 1; j < Roman.Length; j++)
                        {
                            if ("MDCLXV".IndexOf(Roman[j]) >= 0)
                            {
                                z = -1;
                                break;
                            }
                        }
                        break;
                    default:
                        // The exception message reports the zero-based position of the first
                        // character that is not a Roman numeral.
                        throw new ArgumentException("Roman number string contains an illegal character at index " + i);
                }
                w += Convert.ToInt64(z);
            }
            return Convert.ToInt64(w);
        }
        /// <summary>
        /// Ermittelt die Teiler einer Zahl
        /// </summary>
        /// <param name="PrimeFactorization">Liste der Primfaktoren</param>
        /// <returns>List der Teiler</returns>
        public static List<Int64> GetDividers(SortedDictionary<Int64, Int64> PrimeFactorization)
        {
            // FirstBase maps each prime to its place value in a mixed-radix counter whose digits
            // are the exponents; each place value is the product of (exponent + 1) over the primes
            // before it in sorted order.
            SortedDictionary<Int64, Int64> FirstBase = new SortedDictionary<Int64, Int64>();
            Int64 maxCounter = 1;
            foreach (KeyValuePair<Int64, Int64> kv in PrimeFactorization)
            {
                // maxCounter ends as the number of divisors, the product of (exponent + 1) over
                // all primes; for 12 = {2:2, 3:1} it is 3 * 2 = 6.
                maxCounter *= kv.Value + 1;
                Int64 prod = 1;
                foreach (KeyValuePair<Int64, Int64> data in FirstBase)
                {
                    prod *= PrimeFactorization[data.Key] + 1;
                }
                FirstBase.Add(kv.Key, prod);
            }
            List<Int64> list = new List<Int64>(Convert.ToInt32(maxCounter));

            // Each counter value decodes to one exponent combination. For 12, FirstBase is {2:1,
            // 3:3}; counter 4 gives exponent (4/1)%3 = 1 for 2 and (4/3)%2 = 1 for 3, so the
            // product is 6.
            for (Int64 counter = 0; counter < maxCounter; counter++)
            {
                Int64 product = 1;
                foreach (KeyValuePair<Int64, Int64> kv in PrimeFactorization)
                {
                    Int64 exponent = (counter / FirstBase[kv.Key]) % (kv.Value + 1);
                    for (Int64 Exp = 1; Exp <= exponent; Exp++)
                    {
                        product *= kv.Key;
                    }
                }
                list.Add(product);
            }
            // Sorting gives ascending order; for 12 the list is 1, 2, 3, 4, 6, 12, and an empty
            // factorization gives just 1.
            list.Sort();
            return list;
        }
    }
}
