/*
 * Holds the shared test helpers. MessageBoxAnswerer closes message boxes and drives named dialogs
 * from a background thread while a test blocks in modal code. TestData makes fresh folders,
 * loggers, sessions, wave files and sine samples. A test wraps the code that may show a box in a
 * using block of MessageBoxAnswerer and reads Texts or AllTexts afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EVDANO;
using EVDANO.FrameworkBase;
using Xunit;

// The tests share message boxes, the registry and the licence data, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EVDANO.Tests
{
    /// <summary>
    /// Answers every message box that the code under test shows while it lives, from another
    /// thread, and keeps their texts.
    /// </summary>
    public sealed class MessageBoxAnswerer : IDisposable
    {
        /// <summary>
        /// The texts of the answered boxes in order, written by the polling thread under a lock on
        /// the list itself.
        /// </summary>
        public readonly List<string> Texts = new List<string>();
        private readonly DialogResult m_eAnswer;
        /// <summary>
        /// Forms already handled, touched only by the polling thread, so that no box or dialog is
        /// handled twice.
        /// </summary>
        private readonly List<Form> m_clAnswered = new List<Form>();
        private readonly string m_sDialog;
        private readonly Action<Form> m_oDialogAction;
        private readonly Thread m_oThread;
        private volatile bool m_bStop;

        /// <summary>
        /// A dialog of the type named sDialog gets oDialogAction once, on its own thread.
        /// </summary>
        public MessageBoxAnswerer(DialogResult eAnswer = DialogResult.OK, string sDialog = null, Action<Form> oDialogAction = null)
        {
            m_eAnswer = eAnswer;
            m_sDialog = sDialog;
            m_oDialogAction = oDialogAction;
            m_oThread = new Thread(answer) { IsBackground = true };
            m_oThread.Start();
        }

        private void answer()
        {
            // Polls the open forms every 20 ms until Dispose sets m_bStop.
            while (!m_bStop)
            {
                Form[] aoForms;
                // The open-forms collection can change while it is copied; that round is then
                // skipped.
                try { aoForms = Application.OpenForms.Cast<Form>().ToArray(); }
                catch (InvalidOperationException) { aoForms = new Form[0]; }
                foreach (Form oForm in aoForms.Where(f => f.GetType().Name == "MessageBoxForm" && !m_clAnswered.Contains(f)))
                {
                    try
                    {
                        // Runs on the box's own thread; a box not yet visible is left unmarked and
                        // tried again in the next round.
                        oForm.Invoke((MethodInvoker)delegate
                        {
                            if (!oForm.Visible) return;
                            lock (Texts)
                                Texts.Add(oForm.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(oForm) as string);
                            // Setting DialogResult closes the modal box with the chosen answer.
                            oForm.DialogResult = m_eAnswer;
                            m_clAnswered.Add(oForm);
                        });
                    }
                    catch (Exception) { }
                }
                // A null m_sDialog matches no type name, so without a dialog name this loop does
                // nothing.
                foreach (Form oForm in aoForms.Where(f => f.GetType().Name == m_sDialog && f.Visible && !m_clAnswered.Contains(f)))
                {
                    try
                    {
                        // BeginInvoke does not wait, because the action may itself show message
                        // boxes that this same thread must answer while the action is still
                        // running.
                        oForm.BeginInvoke(m_oDialogAction, oForm);
                        m_clAnswered.Add(oForm);
                    }
                    catch (Exception) { }
                }
                Thread.Sleep(20);
            }
        }

        public string AllTexts
        {
            get { lock (Texts) return string.Join("\n", Texts); }
        }

        public void Dispose()
        {
            m_bStop = true;
            // Waits for the thread, so no box is answered after the using block ends.
            m_oThread.Join();
        }
    }

    internal static class TestData
    {
        internal static string Folder(string sName)
        {
            // Each name gets its own folder under the temp path, deleted with its contents and
            // recreated, so every test starts empty.
            string sDir = Path.Combine(Path.GetTempPath(), "evdano-tests", sName);
            if (Directory.Exists(sDir)) Directory.Delete(sDir, true);
            Directory.CreateDirectory(sDir);
            return sDir;
        }

        internal static ErrorLogger Logger()
        {
            return new ErrorLogger(Path.Combine(Path.GetTempPath(), "evdano-tests", "test.log"), 100, 200, "#", "tests");
        }

        internal static EltaRio Session()
        {
            // A default session with the shared test logger attached.
            return new EltaRio { ErrorLogger = Logger() };
        }

        /// <summary>
        /// Writes a wave file: samples interleaved by channel, in 16-bit units (8-bit and 24-bit
        /// files get them scaled), with an optional chunk before the data chunk.
        /// </summary>
        internal static FileInfo WriteWave(string sPath, int nChannels, int nBits, int nRate, int[] aiSamples, string sChunkBeforeData = null, short nFormatTag = 1)
        {
            // Bytes per sample for one channel: 1, 2 or 3.
            int nBytes = nBits / 8;
            using (BinaryWriter oWriter = new BinaryWriter(File.Create(sPath)))
            {
                int nData = aiSamples.Length * nBytes;
                // An extra chunk costs its 8-byte header plus its text.
                int nExtra = sChunkBeforeData == null ? 0 : 8 + sChunkBeforeData.Length;
                // The RIFF size counts 36 bytes of WAVE tag, fmt chunk and data header, plus the
                // extra chunk and the data; e.g. 8192 mono 16-bit samples give 16384 data bytes
                // and a size of 16420.
                oWriter.Write("RIFF".ToCharArray()); oWriter.Write(36 + nExtra + nData); oWriter.Write("WAVE".ToCharArray());
                oWriter.Write("fmt ".ToCharArray()); oWriter.Write(16); oWriter.Write(nFormatTag); oWriter.Write((short)nChannels);
                // The byte rate is rate × bytes × channels, and the block align is bytes ×
                // channels.
                oWriter.Write(nRate); oWriter.Write(nRate * nBytes * nChannels); oWriter.Write((short)(nBytes * nChannels)); oWriter.Write((short)nBits);
                if (sChunkBeforeData != null)
                {
                    oWriter.Write("LIST".ToCharArray()); oWriter.Write(sChunkBeforeData.Length); oWriter.Write(sChunkBeforeData.ToCharArray());
                }
                oWriter.Write("data".ToCharArray()); oWriter.Write(nData);
                foreach (int n in aiSamples)
                {
                    // 8-bit data is unsigned, n/256 + 128, so 0 becomes 128; 24-bit data gets a
                    // fixed low byte followed by n as the two high bytes.
                    if (nBytes == 1) oWriter.Write((byte)(n / 256 + 128));
                    else if (nBytes == 2) oWriter.Write((short)n);
                    else { oWriter.Write((byte)0x55); oWriter.Write((short)n); }
                }
            }
            return new FileInfo(sPath);
        }

        internal static int[] Sine(double dFrequency, double dAmplitude, double dRate, int nSamples, int nStart = 0)
        {
            int[] ai = new int[nSamples];
            for (int i = 0; i < nSamples; i++)
                ai[i] = (int)Math.Round(dAmplitude * Math.Sin(2 * Math.PI * dFrequency * (i + nStart) / dRate));
            return ai;
        }
    }
}
