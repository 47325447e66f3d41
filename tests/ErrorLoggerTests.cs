/*
 * Checks ErrorLogger against log files in the test folders and against a registry key. The tests
 * cover how long the action list is, what LogError writes under which output flags and what it
 * returns, how a message box answer comes back, how an overlong log is cut, and how sizes are
 * carried from one logger to the next through the registry.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace EVDANO.Tests
{
    public class ErrorLoggerTests
    {
        [Fact]
        public void ErrorsGoToTheLogWithVersionOwnMessageAndActions()
        {
            string sLog = Path.Combine(TestData.Folder("log"), "app.log");
            ErrorLogger oLogger = new ErrorLogger(sLog, 1, 2, "#", "Version 1.2");
            oLogger.ActionListLength = 2;
            oLogger.LogAction("Klick Start");
            oLogger.LogAction("Klick Messen");
            oLogger.LogTrace("Spur A");
            // ActionListLength is 2, so of the three entries "Klick Start" drops out. The trace
            // entry is stored with five leading spaces and marked Trace.
            Assert.Equal(new[] { "Klick Messen", "     Spur A" }, oLogger.ActionList.Select(a => a.ActionInfo));
            Assert.Equal(ErrorLogger.Action.ActionArtEnum.Trace, oLogger.ActionList[1].ActionArt);

            Assert.Equal(DialogResult.OK, oLogger.LogError(new Exception("Kaputt"), "eigen", null, ErrorLogger.OUTPUT_IN_LOGFILE | ErrorLogger.OUTPUT_IN_TRACE, ErrorType.Error, MessageBoxButtons.OK, null));
            string sText = File.ReadAllText(sLog);
            Assert.StartsWith("#", sText);
            foreach (string s in new[] { "Version 1.2", "Kaputt", "eigene Meldung: eigen", "Actions:", "Klick Messen", "     Spur A" })
                Assert.Contains(s, sText);
            Assert.DoesNotContain("Klick Start", sText);

            Assert.Equal(DialogResult.Abort, oLogger.LogError(null, "eigen", "lokal", ErrorLogger.OUTPUT_IN_LOGFILE, ErrorType.Error, MessageBoxButtons.OK, null));
            Assert.Equal(DialogResult.OK, oLogger.LogError("ohne lokalen Text", null, ErrorLogger.OUTPUT_IN_LOGFILE, ErrorType.Error, MessageBoxButtons.OK, null));
            // Neither the call with a null exception, which returns Abort, nor the one with a null
            // local text adds anything to the file.
            Assert.Equal(sText, File.ReadAllText(sLog));

            using (MessageBoxAnswerer oAnswerer = new MessageBoxAnswerer(DialogResult.Retry))
            {
                // MessageBoxAnswerer answers the box with Retry, and LogError hands that answer
                // back. The box text carries the local text and the version.
                Assert.Equal(DialogResult.Retry, oLogger.LogError("eigen", "Lokaler Text", ErrorLogger.OUTPUT_IN_MESSAGEBOX, ErrorType.Fatal, MessageBoxButtons.RetryCancel, null));
                Assert.Contains("Lokaler Text", oAnswerer.AllTexts);
                Assert.Contains("Version 1.2", oAnswerer.AllTexts);
            }
        }

        [Fact]
        public void ALogPastItsMaximumIsCutToItsNewestEntries()
        {
            string sLog = Path.Combine(TestData.Folder("log-kuerzen"), "app.log");
            ErrorLogger oLogger = new ErrorLogger(sLog, 1, 2, "#", "");
            for (int i = 0; i < 20; i++)
                oLogger.LogError(new Exception("Fehler " + i + new string('x', 200)), null, null, ErrorLogger.OUTPUT_IN_LOGFILE, ErrorType.Error, MessageBoxButtons.OK, null);

            string sText = File.ReadAllText(sLog);
            // Twenty entries of over 200 chars each, more than 4000 chars in all, end up between
            // 500 and 2000 chars with the sizes 1 and 2 passed here.
            Assert.InRange(sText.Length, 500, 2000);
            Assert.StartsWith("#", sText);
            Assert.Contains("Fehler 19", sText);
            // "Fehler 1x" matches only entry 1, because entries 10 to 19 have a second digit
            // before their x's, so its absence shows that early entries are gone.
            Assert.DoesNotContain("Fehler 1x", sText);

            // an entry longer than the minimum size is kept whole
            oLogger.LogError(new Exception("Langer Fehler"), new string('y', 3000), null, ErrorLogger.OUTPUT_IN_LOGFILE, ErrorType.Error, MessageBoxButtons.OK, null);
            sText = File.ReadAllText(sLog);
            Assert.StartsWith("#", sText);
            Assert.Contains("Langer Fehler", sText);
            Assert.Contains(new string('y', 3000), sText);
            Assert.DoesNotContain("Fehler 19", sText);
        }

        [Fact]
        public void TheSettingsAreReadFromTheRegistryAtTheNextStart()
        {
            const string REGISTRY_PATH = @"Software\EVDANO\Tests\Logger";
            // The key is removed first, with false meaning no error if it is missing, so the first
            // logger starts from its defaults, a maximum of 4.
            Registry.CurrentUser.DeleteSubKeyTree(REGISTRY_PATH, false);

            ErrorLogger oErster = new ErrorLogger(REGISTRY_PATH, "evdanotests", "1.0");
            Assert.Equal(4, oErster.MaxLogFileSizeInKB);
            Assert.True(File.Exists(oErster.LogFileName));
            oErster.MaxLogFileSizeInKB = 6;

            ErrorLogger oZweiter = new ErrorLogger(REGISTRY_PATH, "evdanotests", "1.0");
            // The 6 set on the first logger is read back by the second, along with a minimum of 2
            // and the same log file.
            Assert.Equal(6, oZweiter.MaxLogFileSizeInKB);
            Assert.Equal(2, oZweiter.MinLogFileSizeInKB);
            Assert.Equal(oErster.LogFileName, oZweiter.LogFileName);
        }
    }
}
