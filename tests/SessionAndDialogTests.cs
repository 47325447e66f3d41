/*
 * Covers the EltaRio session setup and the Login and Passworteingabe dialogs without showing them:
 * private controls are reached through field and button handlers are run through click, both by
 * reflection. Benutzer is a minimal IBenutzer that counts Save calls, so the tests can see when a
 * password change is stored. MessageBoxAnswerer answers the message boxes and, for the password
 * dialog, fills it in on the dialog's own thread.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EVDANO.Dialoge;
using EVDANO.FrameworkBase;
using VelreTro.FrameworkBase;
using Xunit;

namespace EVDANO.Tests
{
    /// <summary>A caller's user.</summary>
    public class Benutzer : IBenutzer
    {
        /// <summary>
        /// Number of Save calls so far.
        /// </summary>
        public int Saved;

        public Benutzer(string sName, int nId, string sPasswort)
        {
            Name = sName;
            BenutzerId = nId;
            Passwort = sPasswort;
        }

        public string Name { get; private set; }
        /// <summary>
        /// The first name is accepted and dropped.
        /// </summary>
        public string Vorname { set { } }
        public string Passwort { get; set; }
        public int BenutzerId { get; set; }

        public bool Save()
        {
            // Always reports success, so a caller never sees a failed save.
            Saved++;
            return true;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class SessionAndDialogTests
    {
        /// <summary>
        /// Reads a private instance field, such as a dialog's control, by name.
        /// </summary>
        private static T field<T>(object o, string sName)
        {
            return (T)o.GetType().GetField(sName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        private static void click(object o, string sHandler)
        {
            // Calls a private handler as a click would, with a null sender and empty event args.
            o.GetType().GetMethod(sHandler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, new object[] { null, EventArgs.Empty });
        }

        [Fact]
        public void InitializeSetsTheCultureTheLoggerAndTheResources()
        {
            // The session sets the thread's cultures, so both are kept here and restored in
            // finally for later tests.
            CultureInfo oCulture = Thread.CurrentThread.CurrentCulture, oUICulture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                EltaRio oSession = new EltaRio(this, null);
                Assert.Equal("de-DE", oSession.Culture.Name);
                Assert.Equal("de-DE", Thread.CurrentThread.CurrentCulture.Name);
                // With no registry path the session has no logger.
                Assert.Null(oSession.ErrorLogger);
                Assert.Equal(new Size(3, 2), oSession.GetImageFromRessource("punkt.png").Size);

                EltaRio oMitLogger = new EltaRio(this, @"Software\EVDANO\Tests\Session");
                // A registry path makes the session log to a file named after the test assembly.
                Assert.EndsWith("EVDANO.Tests.dll.log", oMitLogger.ErrorLogger.LogFileName);
                Assert.Equal(@"Software\EVDANO\Tests\Session", oMitLogger.ApplicationRegistryPath);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = oCulture;
                Thread.CurrentThread.CurrentUICulture = oUICulture;
            }
        }

        private static CollectionBase benutzer(params IBenutzer[] aoBenutzer)
        {
            CollectionBase clBenutzer = new CollectionBase();
            foreach (IBenutzer oBenutzer in aoBenutzer)
                clBenutzer.Add(oBenutzer);
            return clBenutzer;
        }

        [Fact]
        public void LoginChecksThePasswordAndOpensTheMainDialog()
        {
            EltaRio oSession = TestData.Session();
            // The password is stored in the encrypted form that Login compares the typed text
            // against.
            Benutzer oAnna = new Benutzer("Anna", 1, Utilities.GetCryptedString(15, "geheim1"));
            int nOpened = 0;
            // The callback counts how often Login opens the main dialog; the third argument is
            // Anna's id, which Login reports back as BenutzerID.
            using (Login oLogin = new Login(oSession, benutzer(new Benutzer("Bert", 2, "x"), oAnna), 1, null, () => { nOpened++; return true; }))
            {
                field<TextBox>(oLogin, "tbPasswort").Text = "falsch";
                using (MessageBoxAnswerer oAnswerer = new MessageBoxAnswerer())
                {
                    click(oLogin, "btOK_Click");
                    Assert.Contains("falsches Passwort", oAnswerer.AllTexts);
                }
                // A wrong password leaves the session without a user.
                Assert.Null(oSession.Benutzer);

                field<TextBox>(oLogin, "tbPasswort").Text = "geheim1";
                click(oLogin, "btOK_Click");
                Assert.Same(oAnna, oSession.Benutzer);
                Assert.Equal(1, oLogin.BenutzerID);
                Assert.Equal(1, nOpened);
            }
        }

        [Fact]
        public void AUserWithoutPasswordCreatesOneInPassworteingabe()
        {
            EltaRio oSession = TestData.Session();
            Benutzer oBert = new Benutzer("Bert", 2, "");
            int nOpened = 0;
            using (Login oLogin = new Login(oSession, benutzer(new Benutzer("Anna", 1, "x"), oBert), 2, null, () => { nOpened++; return true; }))
            {
                // A user without a password gets a red info text and a disabled OK button, so only
                // Passworteingabe leads on.
                Assert.Equal(Color.Red, field<Label>(oLogin, "lbInfo").ForeColor);
                Assert.False(field<Button>(oLogin, "btOK").Enabled);

                // Runs on the dialog's thread: a mismatched pair, a four-letter password and a
                // valid pair, each confirmed with OK; the first two are rejected with message
                // boxes.
                Action<Form> oEingabe = oDialog =>
                {
                    foreach (string[] asPasswort in new[] { new[] { "neues1", "neues2" }, new[] { "kurz", "kurz" }, new[] { "neues1", "neues1" } })
                    {
                        field<TextBox>(oDialog, "tbPasswort").Text = asPasswort[0];
                        field<TextBox>(oDialog, "tbPasswortWiederholung").Text = asPasswort[1];
                        click(oDialog, "btOK_Click");
                    }
                };
                // This answerer closes those boxes with OK and hands the dialog of type
                // Passworteingabe to oEingabe.
                using (MessageBoxAnswerer oAnswerer = new MessageBoxAnswerer(DialogResult.OK, "Passworteingabe", oEingabe))
                {
                    click(oLogin, "btPassworteingabe_Click");
                    Assert.Contains("nicht gleich", oAnswerer.AllTexts);
                    Assert.Contains("mindestens 5 Zeichen", oAnswerer.AllTexts);
                }
                // Only the valid pair is stored, in encrypted form and saved once, and the login
                // then completes for Bert.
                Assert.Equal(Utilities.GetCryptedString(15, "neues1"), oBert.Passwort);
                Assert.Equal(1, oBert.Saved);
                Assert.Same(oBert, oSession.Benutzer);
                Assert.Equal(1, nOpened);
            }
        }
    }
}
