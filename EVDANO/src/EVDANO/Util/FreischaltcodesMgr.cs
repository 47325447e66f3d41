using System;
using System.Text;

namespace EVDANO.Util
{
    public class FreischaltcodesMgr
    {
        public enum AnalyseArt
        {
            eNone = 0,
            eGeraeuschanalyseNach45681=1,
            eFrequenzanalyse=2,
            eArbeitsschutzSchall=3,
            eHumanschwingungen=4
        }

        public FreischaltcodesMgr(string sPasswort)
        {
            if (sPasswort != "<PASSWORD_PLACEHOLDER>")
                throw new Exception("ungüliges Passwort!");
        }

        /// <summary>
        /// hier werden anhand eines Freischaltcodes die Registriernummern für die verschiedenen Analysen ermittelt.
        /// Der Freischaltcode wird mit dem für die Analyseart gültigen Seed exor'ed und leicht verändert.
        /// Bei korrektem Freischaltcode ist das Ergebnis bis auf Schreibfehler die Registriernummer zur Freischaltung
        /// der Analyse.
        /// </summary>
        /// <param name="sFreischaltCode">vorhandener Freischaltcode</param>
        /// <param name="eAnalyseArt">Analyseart für die die Freischaltung gelten soll</param>
        /// <returns>Registriernummer zur Freischaltung der Analyse</returns>
        public string RegistriernummerVerwürfeln(string sFreischaltCode, AnalyseArt eAnalyseArt)
        {
            string sSeed="SEED_PLACEHOLDER_HUMAN_000000000000000000000000000000000000";//Human-Seed
            switch (eAnalyseArt)
            {
                case FreischaltcodesMgr.AnalyseArt.eFrequenzanalyse:
                    sSeed = "SEED_PLACEHOLDER_FREQUENZ_000000000000000000000000000000000000000000000000000000000000";
                    break;
                case FreischaltcodesMgr.AnalyseArt.eGeraeuschanalyseNach45681:
                    sSeed = "SEED_PLACEHOLDER_GERAEUSCH_00000000000000000000000000000000000000000000000000000000000";
                    break;
            }
            byte[] bCode=Encoding.ASCII.GetBytes(sFreischaltCode);
            byte[] bSeed = Encoding.ASCII.GetBytes(sSeed);
            string sReturn = sSeed.Substring(10, 3);
            for (int i = 0; i < bCode.Length; i++)
            {
                int iZeichen = bCode[i] ^ bSeed[i];
                while (iZeichen > 120)
                    iZeichen -= 120;
                if (iZeichen < 32)
                    iZeichen += 32;
                sReturn+=Encoding.ASCII.GetString(new byte[] { Convert.ToByte(iZeichen) });
            }
            sReturn += sSeed.Substring(20, 2);
            return sReturn;
        }

        /// <summary>
        /// Liefert aus dem alten Registriercode einen Key der den neuen Keyformat entspricht.
        /// Dabei werden wie beim Neuen Key alle gültigen Zeichen verwendet.
        /// </summary>
        /// <param name="sAlterCode"></param>
        /// <returns></returns>
        public string AltenCodeVerschönern(string sAlterCode)
        {

            string sReturn = "";
            byte[] bCode = Encoding.ASCII.GetBytes(sAlterCode);
            for (int i=0;i<sAlterCode.Length;i++)
            {
                int iWert = bCode[i];
                if (iWert < 48)
                    iWert += 16;
                if (iWert >= 58 && iWert < 65 || iWert>90 && iWert<97)
                    iWert += 7;
                if (iWert > 122)
                    iWert -= 13;
                sReturn+=Encoding.ASCII.GetString(new byte[] {Convert.ToByte(iWert)});
            }
            sReturn = sReturn.Insert(12, "-");
            sReturn = sReturn.Insert(8, "-");
            sReturn = sReturn.Insert(4, "-");
            return sReturn;
        }

    }
}
