/*
 * Loads and writes PCM wave files: it parses and checks the RIFF header, decodes 8-, 16- or 24-bit
 * samples from mono or stereo files into ints on a 16-bit scale, computes a signal level in dB and
 * writes new wave files. FileInfoSet (or ReadWaveHeader) must run first, since it fills
 * m_oWaveHeader and m_oFileInfo, which the reading and copying methods other than GetRMS then use
 * to seek past the header and to count frames. Reads go through GetNextSample, one frame per call,
 * driven in blocks by ReadFileSection. Both saving methods call createRIFF, which opens Writer and
 * WaveFile, writes a header with zero lengths and overwrites the member header; they then append
 * data, patch the two length fields and close both streams. The section getters work on the array
 * ReadFullWaveData fills, between AusschnittIndexMin and AusschnittIndexMax.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows.Forms;
using EVDANO.FrameworkBase;
using System.Diagnostics;

namespace EVDANO.WaveHandling
{
    /// <summary>
    /// Holds one loaded wave file's header, its decoded samples and an output writer as shared
    /// state, so calls on one instance depend on each other's order; Dispose closes a writer and
    /// output stream that a failed save left open.
    /// </summary>
    public class WaveMgr : IDisposable
    {
        #region Structs
        /// <summary>
        /// Hilfsstructure zum Rohmaterial lesen
        /// </summary>
        public struct InputFormat
        {
            /// <summary>
            /// Int-sized format fields; the createRIFF overload that takes this struct writes each
            /// of them as four bytes.
            /// </summary>
            public int Channels;
            public int SamplesPerSecond;
            public int AverageBytesPerSecond;
            public int BitsPerSample;
        }

        /// <summary>
        /// Die Regel-Struktur
        /// </summary>
        public struct WaveFormat
        {
            /// <summary>
            /// Format for the header written by createRIFF. Channels and BitsPerSample are short,
            /// so BinaryWriter writes two bytes for each, giving the 44-byte layout; FormatTag and
            /// BlockAlign are not written from here, as createRIFF writes 1 and its own
            /// channels-times-bytes value.
            /// </summary>
            public short FormatTag;
            public short Channels;
            public int SamplesPerSecond;
            public int AverageBytesPerSecond;
            public short BlockAlign;
            public short BitsPerSample;
        };

        /// <summary>
        /// Die Klasse, welche die Waveheader Informationen enthält
        /// </summary>
        public struct WaveHeader
        {
            /// <summary>
            /// The first thirteen fields are read in this order from the start of the file by
            /// ReadWaveHeader: RIFF tag and size, WAVE tag, fmt tag and length, the 16-byte fmt
            /// body, then the id and size of the data chunk.
            /// </summary>
            public uint sRiff4;
            public uint uFileLength;
            public uint sWave4;
            public uint sFMT4;
            public uint uFMTLen;
            public ushort uFormatTag;
            public ushort nChannels;
            public uint uScanRate;
            public uint uBytesPerSecond;
            public ushort uBlockAlign;
            public ushort nBitsPerSample;
            public uint sData4;
            public uint uDataLength;

            //nebst dem Originalheader wird dieses Informationsteil tragen
            public uint nBytesPerSample;
            /// <summary>
            /// Offset of the first data byte, that is the stream position just after the data
            /// chunk's id and size.
            /// </summary>
            public long lHeaderLength;
            public double dScanRate;
            /// <summary>
            /// File length minus lHeaderLength, not uDataLength, so any bytes after the data chunk
            /// count as data too.
            /// </summary>
            public long lDataLength;
            /// <summary>
            /// Counts frames, not single-channel values: lDataLength divided by bytes per sample
            /// and by channels.
            /// </summary>
            public long lNumerOfSamples;

        }

        #endregion

        /// <summary>
        /// Selects how GetNextSample turns one frame into one value; eStereo is refused there,
        /// since only one int comes back per frame.
        /// </summary>
        public enum WaveLoadMode
        {
            eStereo = 0,
            eMonoFromFirstChannel = 1,
            eMonoFromSecondChannel = 2,
            eMonoFromBothChannels = 3
        }


        #region Private/Protected Members

        /// <summary>
        /// Header of the loaded file, filled by ReadWaveHeader; createRIFF overwrites it to
        /// describe an output file, and AusschnittSpeichern restores it afterwards while
        /// DateiSpeichern leaves it describing the output.
        /// </summary>
        protected WaveHeader m_oWaveHeader;

        /// <summary>
        /// Decoded samples from ReadFullWaveData; the section getters index into it, so it must be
        /// filled before they are called.
        /// </summary>
        protected int[] m_aiWaveData;

        /// <summary>
        /// Its ErrorLogger receives every error this class logs; only the second constructor sets
        /// it, and the logging paths dereference it.
        /// </summary>
        protected EltaRio m_oEltaRio;

        //Anfang und Ende im View:
        private long m_iAusschnittIndexMin;
        /// <summary>
        /// Exclusive upper bound of the section the getters return; FileInfoSet sets it to the
        /// frame count of the file.
        /// </summary>
        private long m_iAusschnittIndexMax;
        /// <summary>
        /// Set by GetRMS from the header it reads; the SoundLengthInSecondes property computes its
        /// value separately and does not read this field.
        /// </summary>
        protected double m_nSoundLengthInSecondes = 0;
        protected bool m_bRecording = false;

        /// <summary>
        /// Output writer and its stream, opened by createRIFF and closed and nulled either by the
        /// saving method on success or by Dispose.
        /// </summary>
        protected BinaryWriter m_oWriter = null;
        protected FileStream m_oWaveFile = null;
        protected bool m_bAusschnittGeaendert = false;
        protected FileInfo m_oFileInfo = null;
        protected int[] m_aiShortBuf = new int[8192];
        /// <summary>
        /// Frames per block for GetAusschnittValues and GetRMS; changeable through ReadBlockLength.
        /// </summary>
        protected uint m_uReadBlockLength = 4096;

        /// <summary>
        /// statische blockweise Leselänge - bezogen auf korrektes Wave-Audio: fixe Grösse von 
        /// 2*WAV_BLOCK_SIZE, weil jeder Wert im Stereo-Wavefile 2 Bytes belegt.
        /// </summary>
        private uint WRITE_BLOCK_LENGTH = 16384;
        /// <summary>
        /// Progress of GetRMS in percent, updated before each block it reads.
        /// </summary>
        protected int m_nPosition = 0;

        #endregion

        #region Construktoren
        /// <summary>
        /// Leaves m_oEltaRio null; paths that log an error need the other constructor.
        /// </summary>
        public WaveMgr()
        {

        }

        public WaveMgr(EltaRio oEltaRio)
        {
            m_oEltaRio = oEltaRio;
        }
        #endregion


        #region GetNextSample
        /// <summary>
        /// get next sample - return int 16!
        /// </summary>
        /// <param name="oBR"> BinaryReader</param>
        /// <param name="oWaveHeader">WaveHeader</param>
        /// <param name="bSuccess">wurde ein Sample gelesen, ja/nein</param>
        /// <param name="eWaveLoadMode">Mono von links, rechts oder aus beiden Kanälen gemischt</param>
        /// <returns>ungenormter Hex-Wert</returns>
        internal int GetNextSample(BinaryReader oBR, WaveHeader oWaveHeader, ref bool bSuccess, WaveLoadMode eWaveLoadMode)
        {
            //bei Fehler
            bSuccess = false;

            // A stereo result cannot be held in one int, so this mode is logged as fatal and 0
            // comes back with bSuccess false, which makes ReadFileSection stop after this slot.
            if (eWaveLoadMode == WaveLoadMode.eStereo )
            {
                Exception e = new Exception("GetNextSample(WaveLoadMode.eStereo)kann kein Stereo-Ergebnis liefern.");
                m_oEltaRio.ErrorLogger.LogError(e, null, null, 13, ErrorType.Fatal, MessageBoxButtons.OK, null);
                return 0;
            }


            // Integer division of the bit depth: 8 bits give 1, 16 give 2, 24 give 3;
            // ReadWaveHeader accepts only these three.
            uint uBytesPerSample = oWaveHeader.nBitsPerSample / 8u;
            int iSample = 0;
            try
            {
                switch (oWaveHeader.nChannels)
                {
                    #region 1 Kanal
                    case 1:
                        //genau 1 Kanal
                        switch (uBytesPerSample)
                        {
                            case 1:
                                // Unsigned 8-bit data is centred on 128 and scaled by 256 to the
                                // 16-bit range: byte 200 gives (200 - 128) * 256 = 18432, byte 0
                                // gives -32768.
                                iSample = (oBR.ReadByte() - 128) * 256;
                                break;
                            case 2:
                                iSample = oBR.ReadInt16();
                                break;
                            case 3:
                                // The lowest of the three bytes is read and dropped; the upper two
                                // are shifted into the top of an int so the sign comes from the
                                // last byte, and dividing by 65536 shifts it back. Bytes 00 00 FF:
                                // 255 << 24 wraps to -16777216, divided by 65536 gives -256.
                                byte[] aSampleIn1Arr = oBR.ReadBytes(3);
                                iSample = (aSampleIn1Arr[1] << 16) + (aSampleIn1Arr[2] << 24);
                                iSample = iSample / 65536;
                                break;
                            default:
                                break;
                        }
                        // Set after any sample width, so a width outside 1 to 3 reads nothing and
                        // returns 0 as a success.
                        bSuccess = true;

                        break;
                    #endregion

                    #region 2 Kanäle
                    // A stereo frame is the left sample followed by the right one; every mode
                    // reads both, so the stream stays aligned on the next frame.
                    case 2:
                        //2 Kanäle - nach eWaveLoadMode je nach gewünschtem Wavemode
                        //je 1. Byte links , 2. Byte rechts:
                        switch (uBytesPerSample)
                        {
                            case 1:
                                switch (eWaveLoadMode)
                                {
                                    case WaveLoadMode.eMonoFromBothChannels:
                                        // The sum of both bytes minus twice the centre 128, times
                                        // 128 rather than 256, averages the two channels: bytes
                                        // 200 and 100 give (300 - 256) * 128 = 5632.
                                        iSample = (Convert.ToInt32(oBR.ReadByte()) + Convert.ToInt32(oBR.ReadByte()) - 256) * 128;
                                        break;
                                    case WaveLoadMode.eMonoFromFirstChannel:
                                        iSample = (Convert.ToInt32(oBR.ReadByte()) - 128) * 256;
                                        // The second channel's byte is read only to move past it.
                                        Convert.ToInt32(oBR.ReadByte());
                                        break;
                                    case WaveLoadMode.eMonoFromSecondChannel:
                                        Convert.ToInt32(oBR.ReadByte());
                                        iSample = (Convert.ToInt32(oBR.ReadByte()) - 128) * 256;
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            case 2:

                                switch (eWaveLoadMode)
                                {
                                    case WaveLoadMode.eMonoFromBothChannels:
                                        // Average of the two 16-bit values, truncated toward zero
                                        // by integer division: 1001 and 0 give 500.
                                        iSample = (Convert.ToInt32(oBR.ReadInt16()) + Convert.ToInt32(oBR.ReadInt16())) / 2;
                                        break;
                                    case WaveLoadMode.eMonoFromFirstChannel:
                                        iSample = Convert.ToInt32(oBR.ReadInt16());
                                        Convert.ToInt32(oBR.ReadInt16());
                                        break;
                                    case WaveLoadMode.eMonoFromSecondChannel:
                                        Convert.ToInt32(oBR.ReadInt16());
                                        iSample = Convert.ToInt32(oBR.ReadInt16());
                                        break;
                                    default:
                                        break;
                                }

                                break;
                            case 3:
                                //auf je 3 Byte aufteilen
                                byte[] aSampleIn2Arr = oBR.ReadBytes(3);
                                // Each channel is decoded like the mono 24-bit case, dropping the
                                // low byte, before the mode picks or averages them.
                                int iLeftSample = (aSampleIn2Arr[1] << 16) + (aSampleIn2Arr[2] << 24);
                                iLeftSample = iLeftSample / 65536;

                                aSampleIn2Arr = oBR.ReadBytes(3);
                                int iRightSample = (aSampleIn2Arr[1] << 16) + (aSampleIn2Arr[2] << 24);
                                iRightSample = iRightSample / 65536;

                                switch (eWaveLoadMode)
                                {
                                    case WaveLoadMode.eMonoFromBothChannels:
                                        iSample = (iLeftSample + iRightSample) / 2;
                                        break;
                                    case WaveLoadMode.eMonoFromFirstChannel:
                                        iSample = iLeftSample;
                                        break;
                                    case WaveLoadMode.eMonoFromSecondChannel:
                                        iSample = iRightSample;
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            default:
                                break;
                        }
                        bSuccess = true;


                        break;
                    #endregion

                    // Only reached for a header not checked by ReadWaveHeader, which rejects
                    // channel counts other than 1 and 2; bSuccess stays false.
                    default:
                        Exception oException = new Exception("Es können nur Mono- oder Stereodateien gelesen werden");
                        m_oEltaRio.ErrorLogger.LogError(oException, null, null, 13, ErrorType.Fatal, MessageBoxButtons.OK, null);
                        break;
                }
            }
            catch (Exception oException)
            {
                // A ThreadAbortException is not logged; bSuccess stays false after any exception,
                // since it is only set once the reads of a frame are done.
                if (!(oException is System.Threading.ThreadAbortException))
                {
                    m_oEltaRio.ErrorLogger.LogError(oException, null, null, 13, ErrorType.Fatal, MessageBoxButtons.OK, null);
                }
            }
            return iSample;
        }
        #endregion

        #region ReadFileSection
        /// <summary>
        /// Wav-Section einlesen ab der aktuellen Position
        /// </summary>
        /// <param name="oBR"></param>
        /// <param name="oWaveHeader"></param>
        /// <param name="Length">Anzahl zu lesende Samples</param>
        /// <param name="aiInputBuffer">Ziel-Inputbuffer</param>
        /// <returns>Erfolg oder nicht Erfolg</returns>
        protected bool ReadFileSection(BinaryReader oBR, WaveHeader oWaveHeader, long Length, ref int[] aiInputBuffer, WaveLoadMode eWaveLoadMode)
        {
            // Starts true so the loop runs; from then on it carries GetNextSample's result for the
            // last frame.
            bool bSuccess = true;
            try
            {
                // Fills aiInputBuffer from index 0, one value per frame, and stops after the first
                // failed frame, leaving later entries as they were; the buffer must hold at least
                // Length entries, as an IndexOutOfRangeException is not caught here.
                for (int i = 0; (i < Length) && bSuccess; i++)
                {
                    aiInputBuffer[i] = this.GetNextSample(oBR, oWaveHeader, ref bSuccess, eWaveLoadMode);
                }
            }
            catch (OutOfMemoryException ex)
            {
                m_oEltaRio.ErrorLogger.LogError(ex,
                                                  "Dieser Rechner hat nicht genug Speicherplatz für diese Berechnung",
                                                  "Dieser Rechner hat nicht genug Speicherplatz für diese Berechnung",
                                                  13,
                                                  ErrorType.Error,
                                                  MessageBoxButtons.OK,
                                                  null);
            }

            // False once any frame failed, so callers can tell a short read from a full one.
            return bSuccess;
        }
        #endregion

        #region ReadFullWaveData
        /// <summary>
        /// gets a copy of all wav-data points in a integer array
        /// </summary>
        /// <returns>a copy of all wav-data points</returns>
        public int[] ReadFullWaveData(WaveLoadMode eWaveLoadMode)
        {

            // Sized from the member header, so the header of FileInfo must have been read first;
            // this replaces WaveData even when the file cannot be opened below.
            m_aiWaveData = new int[m_oWaveHeader.lNumerOfSamples];

            FileStream oWaveFile = null;
            BinaryReader oBR = null;
            try
            {
                // Each failure to open shows a message box and returns an empty array; the three
                // not-found cases share one text and every other exception gets the text about the
                // file being open elsewhere.
                oWaveFile = new FileStream(FileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (DirectoryNotFoundException) { MessageBox.Show(string.Format("Der File '{0}' wurde nicht gefunden.", FileInfo.FullName), "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error); if (oWaveFile != null) { oWaveFile.Close(); } return new int[0]; }
            catch (DriveNotFoundException) { MessageBox.Show(string.Format("Der File '{0}' wurde nicht gefunden.", FileInfo.FullName), "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error); if (oWaveFile != null) { oWaveFile.Close(); } return new int[0]; }
            catch (FileNotFoundException) { MessageBox.Show(string.Format("Der File '{0}' wurde nicht gefunden.", FileInfo.FullName), "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error); if (oWaveFile != null) { oWaveFile.Close(); } return new int[0]; }
            catch (Exception)
            {
                MessageBox.Show("Der File konnte nicht geöffnet werden" + Environment.NewLine +
                                "Möglicherweise ist dieser File von einem anderen Programm geöffnet.", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                if (oWaveFile != null)
                {
                    oWaveFile.Close();
                }
                return new int[0];
            }
            try
            {

                oBR = new BinaryReader(oWaveFile);


                // Seeks past the whole header, including any chunks skipped before the data chunk.
                oBR.BaseStream.Seek(m_oWaveHeader.lHeaderLength, System.IO.SeekOrigin.Begin);


                long length = m_oWaveHeader.lNumerOfSamples;

                // The result is ignored: after a failed frame the remaining entries stay 0.
                this.ReadFileSection(oBR, m_oWaveHeader, length, ref m_aiWaveData, eWaveLoadMode);

                oBR.Close();
            }
            catch (OutOfMemoryException e)
            {
                if (oBR != null)
                    oBR.Close();

                m_oEltaRio.ErrorLogger.LogError(e,
                                                  "Dieser Rechner hat nicht genug Speicherplatz für diese Berechnung",
                                                  "Dieser Rechner hat nicht genug Speicherplatz für diese Berechnung",
                                                  13,
                                                  ErrorType.Error,
                                                  MessageBoxButtons.OK,
                                                  null);

            }
            oWaveFile.Close();

            // The stored array itself is returned, so changes to it also show through WaveData and
            // the section getters.
            return m_aiWaveData;
        }
        #endregion

        #region ReadWaveHeader
        public WaveHeader ReadWaveHeader(string sFileName)
        {
            FileInfo oFI = new FileInfo(sFileName);
            // Opened read-only with shared reading; the finally block closes it even when the
            // header read throws, for instance on a file that ends inside its header.
            FileStream oWaveFile = new FileStream(oFI.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            BinaryReader oBR = new BinaryReader(oWaveFile);

            bool bSuccess;
            try
            {
                bSuccess = this.ReadWaveHeader(ref oBR, oFI.Length, oFI.Name);
            }
            finally
            {
                oBR.Close();
                oWaveFile.Close();
            }

            // The overload stores a header only on success, so after a failure the previous member
            // header stays with these three fields zeroed, which makes ReadFullWaveData return an
            // empty array.
            if (!bSuccess)
            {
                m_oWaveHeader.lNumerOfSamples = 0;
                m_oWaveHeader.lDataLength = 0;
                m_oWaveHeader.nChannels = 0;
            }

            return m_oWaveHeader;
        }

        public bool ReadWaveHeader(ref BinaryReader oBR, long lFileLength, string sFileName)
        {
            // Apart from a null reader, every read below advances the stream, and a file shorter
            // than the fixed part throws EndOfStreamException to the caller.
            if (oBR == null)
            {
                return false;
            }

            WaveHeader oWaveHeader;
            oWaveHeader = new WaveHeader();
            oWaveHeader.sRiff4 = oBR.ReadUInt32();
            oWaveHeader.uFileLength = oBR.ReadUInt32();
            oWaveHeader.sWave4 = oBR.ReadUInt32();
            oWaveHeader.sFMT4 = oBR.ReadUInt32();
            oWaveHeader.uFMTLen = oBR.ReadUInt32();
            oWaveHeader.uFormatTag = oBR.ReadUInt16();
            // Only format tag 1 passes; it is checked as soon as it is read, before the tags and
            // the rest, and it is the only rejection that shows a message.
            if (oWaveHeader.uFormatTag != 1)
            {
                MessageBox.Show(string.Format("Es können nur Dateien im Format Windows-PCM gelesen werden (Standard-Wave)." +
                                              "S{0}Die Datei {1} hat ein anderes Format", Environment.NewLine, sFileName), "Fehler");
                return false;
            }

            oWaveHeader.nChannels = oBR.ReadUInt16();
            oWaveHeader.uScanRate = oBR.ReadUInt32();
            oWaveHeader.uBytesPerSecond = oBR.ReadUInt32();
            oWaveHeader.uBlockAlign = oBR.ReadUInt16();
            oWaveHeader.nBitsPerSample = oBR.ReadUInt16();
            //zusatz header mit apply data ( für hdihandle relevantl);
            uint i = 16;
            for (; i < oWaveHeader.uFMTLen; i++)
            {
                oBR.ReadByte();
            }

            uint sData4;
            uint uDataLength;
            //data header mit samplecount
            const uint sDATA = (((uint)'a') << 24) + (((uint)'t') << 16) + (((uint)'a') << 8) + ((uint)'d');

            // Walks chunk by chunk from the end of fmt: each id and size is read, and chunks other
            // than data are skipped by their size until data is found; running out of bytes ends
            // the walk with false through the catch.
            while (true)
            {
                try
                {
                    sData4 = oBR.ReadUInt32();
                    uDataLength = oBR.ReadUInt32();
                }
                catch (Exception)
                {
                    return false;
                }
                if (sData4 == sDATA)
                {
                    break;
                }
                // A chunk that declares more bytes than remain ends the walk as well.
                if (uDataLength > oBR.BaseStream.Length - oBR.BaseStream.Position)
                {
                    return false;
                }
                // Skips the chunk byte by byte; the size check above keeps this within the stream.
                for (i = 0; i < uDataLength; i++)
                {
                    oBR.ReadByte();
                }
            }

            oWaveHeader.sData4 = sData4;
            oWaveHeader.uDataLength = uDataLength;

            // The three tags are checked only after the walk; they are compared with the values
            // createRIFF stores for the tags it writes.
            if (oWaveHeader.sRiff4 != 0x46464952)
                //nicht in Riff-Format
                return false;

            if (oWaveHeader.sWave4 != 0x45564157)
                //nicht in Wave-Format
                return false;


            if (oWaveHeader.sFMT4 != 0x20746d66)
                //nicht in fmt-Format
                return false;

            // Bytes per sample from the bit depth: 16 gives 2.
            oWaveHeader.nBytesPerSample = oWaveHeader.nBitsPerSample / 8u;

            // Only 8-, 16- and 24-bit samples pass, and the stated byte rate and block align must
            // match the sample size and channel count: 44100 Hz at 2 bytes and 2 channels needs
            // 176400 bytes per second and a block align of 4.
            if (oWaveHeader.nBytesPerSample != 1 &&
                oWaveHeader.nBytesPerSample != 2 &&
                oWaveHeader.nBytesPerSample != 3)

                return false;

            //muss stimmen, sonst nicht unterstützte Form
            if (oWaveHeader.uScanRate * oWaveHeader.nBytesPerSample * oWaveHeader.nChannels != oWaveHeader.uBytesPerSecond)
                return false;

            //muss stimmen, sonst nicht unterstützte Form
            if (oWaveHeader.uBlockAlign != oWaveHeader.nBytesPerSample * oWaveHeader.nChannels)
                //Bytes die in einem Samplingsintervall benötigt werden stimmen nicht ( Muss funktionieren)
                return false;

            //nur 1 oder 2 kanalig ist erlaubt.
            if (oWaveHeader.nChannels != 1 && oWaveHeader.nChannels != 2)

                return false;

            // The reader now stands just after the data chunk's size, so this is the data offset;
            // for a header with no extra chunks it is 44.
            oWaveHeader.lHeaderLength = oBR.BaseStream.Position;
            oWaveHeader.dScanRate = Convert.ToDouble(oWaveHeader.uScanRate);

            // A 176444-byte file with a 44-byte header gives 176400 data bytes, which at 2 bytes
            // and 2 channels is 44100 frames, one second at 44100 Hz.
            oWaveHeader.lDataLength = lFileLength - oWaveHeader.lHeaderLength;
            oWaveHeader.lNumerOfSamples = oWaveHeader.lDataLength / (long)oWaveHeader.nBytesPerSample / (long)oWaveHeader.nChannels;
            // The member header is replaced only here, after all checks have passed.
            m_oWaveHeader = oWaveHeader;

            return true;
        }
        #endregion

        #region DateiSpeichern
        /// <summary>
        /// kopiert die Daten von this.DefaultFileInfo in die gewünschte Datei.
        /// </summary>
        /// <param name="sFullFileName">kompletter Dateipfad als string-Variable</param>
        public FileInfo DateiSpeichern(string sFullFileName)
        {


            // bw stays 0, so the copy below starts at the first frame after the header.
            uint bw = 0;

            FileInfo oFileInfoOut = null;
            // A copy of the loaded header, taken before createRIFF overwrites the member header;
            // all reads below use this copy.
            WaveHeader ow = this.WaveHeaderData;
            WaveMgr.WaveFormat wf = new WaveMgr.WaveFormat();

            //von BitsPerSample, Channels, SamplesPerSecond alles rausholen 
            wf.BitsPerSample = 16; //16 Bit für Demodulator
            // Output is 16-bit stereo at the source sample rate whatever the source width and
            // channel count; block align comes to 2 * 2 = 4 and the byte rate to 4 * rate, 176400
            // at 44100 Hz.
            wf.Channels = 2; ////2 Channel für Demodulator
            wf.FormatTag = 1;//Linear PCM
            wf.SamplesPerSecond = Convert.ToInt32(this.WaveHeaderData.dScanRate);

            wf.BlockAlign = Convert.ToInt16(wf.BitsPerSample / 8 * wf.Channels);
            wf.AverageBytesPerSecond = wf.BlockAlign * wf.SamplesPerSecond;

            // Bytes per source frame, used to turn byte positions into frame counts: 16-bit stereo
            // gives 4.
            uint uBytesPerFrame = this.WaveHeaderData.nBytesPerSample * this.WaveHeaderData.nChannels;

            try
            {//erzeuge riff Input
                // Opens Writer and WaveFile on the output path; if anything below throws, the
                // outer catch logs and null is returned.
                this.createRIFF(sFullFileName, wf);
                //öffnet die originale Datei

                FileStream oWaveFile = new FileStream(this.FileInfo.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);


                //nach vorne an den Anfang gehen
                long lFileSeek = this.WaveHeaderData.lHeaderLength + (long)(bw + 0.5) * uBytesPerFrame;
                oWaveFile.Seek(lFileSeek, SeekOrigin.Begin);

                BinaryReader oBR = new BinaryReader(oWaveFile);


                // Holds WRITE_BLOCK_LENGTH frames per block, one decoded value each, so that
                // constant counts frames here.
                int[] aiInputBuffer = new int[WRITE_BLOCK_LENGTH];
                long lBlocksRead = 0;
                // The whole source file.
                double seconds = (double)ow.lNumerOfSamples / ow.uScanRate;



                //ursprüngliche, unparitate Dateilänge in Bytes
                long lOrigFileEnd = ow.lHeaderLength + (long)(seconds * ow.uScanRate + 0.5) * uBytesPerFrame;



                // falls man am Ende was auschneidet

                if (lOrigFileEnd > this.FileInfo.Length)
                    lOrigFileEnd = this.FileInfo.Length;


                // Counts 16-bit values written, two per frame, so the data size in bytes is twice
                // this number.
                int newWaveFileLength = 0;
                // Each pass reads up to 16384 frames; when fewer remain before lOrigFileEnd the
                // count drops to the remainder, and the pass that finds none left reads 0 and ends
                // the loop. For 40000 frames the passes read 16384, 16384, 7232 and 0.
                long iMaxReadLength = WRITE_BLOCK_LENGTH;
                do
                { //wird am Schluss geändert

                    if (lOrigFileEnd < oBR.BaseStream.Position + (WRITE_BLOCK_LENGTH) * uBytesPerFrame)
                    {//letzter Fetch

                        iMaxReadLength = (lOrigFileEnd - oBR.BaseStream.Position) / uBytesPerFrame;
                        // Trace output of the positions, written on the final fetches only.
                        Trace.WriteLine("Last fetch: ");
                        Trace.WriteLine("oBR.BaseStream.Position + BLOCK_LENGTH * oWaveHeader.nBytesPerSample * oWaveHeader.nChannels: " +
                                        (oBR.BaseStream.Position + WRITE_BLOCK_LENGTH * this.WaveHeaderData.nBytesPerSample * this.WaveHeaderData.nChannels).ToString());
                        Trace.WriteLine("oBR.BaseStream.Position: " + oBR.BaseStream.Position);
                        Trace.WriteLine("lBlocksRead: " + lBlocksRead);
                        Trace.WriteLine("nReadableBlockLength: " + iMaxReadLength);
                    }


                    // The ReadFileSection result is not checked; an exception inside one block is
                    // logged and the loop goes on with the next.
                    try
                    {
                        // The source header, since createRIFF has replaced the member header.
                        ReadFileSection(oBR, ow, iMaxReadLength, ref aiInputBuffer, WaveLoadMode.eMonoFromFirstChannel);
                        // Values are cast to short; 8-bit and 24-bit sources already arrive from
                        // GetNextSample on a 16-bit scale.
                        for (int i = 0; i < iMaxReadLength; i++)
                        {
                            // The same value goes to both output channels.
                            this.Writer.Write((short)aiInputBuffer[i]);
                            this.Writer.Write((short)aiInputBuffer[i]);
                            newWaveFileLength += 2;
                        }
                        lBlocksRead++;
                    }
                    catch (Exception e)
                    {

                        m_oEltaRio.ErrorLogger.LogError(e, "", null, 9, ErrorType.Message, MessageBoxButtons.OK, null);
                    }
                } while (iMaxReadLength > 0);






                //länge wird geschrieben
                Writer.Seek(4, SeekOrigin.Begin);
                // Offset 4 gets the RIFF size, the 36 header bytes after it plus the data: 1000
                // frames give newWaveFileLength 2000, 4000 data bytes and 4036 here.
                Writer.Write((int)(newWaveFileLength * 2 + 36));

                //  aktuellen Header erbtieren
                Writer.Seek(40, SeekOrigin.Begin);

                //Länge der Sounddatei

                Writer.Write((int)(newWaveFileLength * 2));
                // Offset 40 is the data size in createRIFF's layout. From here the member header
                // describes the output file: createRIFF set its format, this sets its data length,
                // and fields createRIFF does not touch, such as lHeaderLength, keep the source's
                // values.
                m_oWaveHeader.lDataLength = newWaveFileLength * 2;

                // Closing and nulling Writer and WaveFile here leaves nothing for Dispose to
                // close.
                Writer.Close();
                this.Writer = null;
                oWaveFile.Close();
                this.WaveFile.Close();
                this.WaveFile = null;

                // Reached only when the whole copy ran without an exception; otherwise the result
                // stays null.
                oFileInfoOut = new FileInfo(sFullFileName);




            }
            catch (Exception e)
            {
                m_oEltaRio.ErrorLogger.LogError(e, "", null, 9, ErrorType.Message, MessageBoxButtons.OK, null);
            }

            return oFileInfoOut;
        }
        #endregion

        #region createRIFF
        /// <summary>
        /// erstellt einen Wave-Audio-Header
        /// </summary>
        /// <param name="sFileName">filename</param>
        /// <param name="oInputFormat">the wave format struct</param>
        private void createRIFF(string sFileName, WaveFormat oInputFormat)
        {
            // FileMode.Create truncates an existing file. The header goes out with zero RIFF and
            // data sizes; callers seek back to offsets 4 and 40 to fill them once the data length
            // is known.
            this.WaveFile = new FileStream(sFileName, System.IO.FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            this.Writer = new BinaryWriter(WaveFile);
            // Helper variables
            char[] cRiff = new char[] { 'R', 'I', 'F', 'F' };
            char[] cWave = new char[] { 'W', 'A', 'V', 'E' };
            char[] cFormat = new char[] { 'f', 'm', 't', ' ' };
            char[] cData = new char[] { 'd', 'a', 't', 'a' };

            short nFormatTag = 1;
            int nFormatChunkLength = 0x10;

            int nLength = 0; // File length
            short nSampleSize = 0; // Size of sample
            // Bytes per frame, written as the block align: 16-bit stereo gives 16 * 2 / 8 = 4.
            nSampleSize = (short)((oInputFormat.BitsPerSample * oInputFormat.Channels) / 8);


            Writer.Write(cRiff);
            Writer.Write(nLength);
            Writer.Write(cWave);

            Writer.Write(cFormat);

            // From the fmt length on, 4 + 2 + 2 + 4 + 4 + 2 + 2 bytes follow, so the data tag ends
            // at offset 40 and the zero data size written next fills bytes 40 to 43.
            Writer.Write(nFormatChunkLength);
            Writer.Write(nFormatTag);
            Writer.Write(oInputFormat.Channels);
            Writer.Write(oInputFormat.SamplesPerSecond);
            Writer.Write(oInputFormat.AverageBytesPerSecond);
            Writer.Write(nSampleSize);
            Writer.Write(oInputFormat.BitsPerSample);
            Writer.Write(cData);

            Writer.Write(0);
            // The member header now describes the file being written; the tags get the values
            // ReadWaveHeader checks for.
            m_oWaveHeader.sRiff4 = 0x46464952u;
            m_oWaveHeader.uFileLength = Convert.ToUInt32(nLength);
            m_oWaveHeader.sWave4 = 0x45564157u;
            m_oWaveHeader.sFMT4 = 0x20746d66u;
            m_oWaveHeader.uFMTLen = Convert.ToUInt32(nFormatChunkLength);
            m_oWaveHeader.uFormatTag = Convert.ToUInt16(nFormatTag);
            m_oWaveHeader.nChannels = Convert.ToUInt16(oInputFormat.Channels);
            m_oWaveHeader.uScanRate = Convert.ToUInt32(oInputFormat.SamplesPerSecond);
            m_oWaveHeader.uBytesPerSecond = Convert.ToUInt32(oInputFormat.AverageBytesPerSecond);
            m_oWaveHeader.uBlockAlign = Convert.ToUInt16(nSampleSize);
            m_oWaveHeader.nBitsPerSample = Convert.ToUInt16(oInputFormat.BitsPerSample);
            m_oWaveHeader.sData4 = 0x61746164u;
            m_oWaveHeader.nBytesPerSample = m_oWaveHeader.nBitsPerSample / 8u;
            m_oWaveHeader.dScanRate = Convert.ToDouble(m_oWaveHeader.uScanRate);
            // lDataLength is not set here, so this count comes from whatever data length the
            // member header held before the call.
            m_oWaveHeader.lNumerOfSamples = m_oWaveHeader.lDataLength / m_oWaveHeader.nBytesPerSample / m_oWaveHeader.nChannels;
        }
        #endregion

        #region Dispose
        public void Dispose()
        {
            // Closes only what a failed save left open; the successful paths close and null these
            // themselves, so Dispose after them does nothing.
            if (m_oWriter != null)
            {
                m_oWriter.Close();
                m_oWriter = null;
            }
            if (m_oWaveFile != null)
            {
                m_oWaveFile.Close();
                m_oWaveFile = null;
            }
        }
        #endregion

        #region AusschnittSpeichern
        /// <summary>
        /// Writes an selected part of a wavefile into a new wavefile 
        /// </summary>
        /// <param name="dFrom">start of selection in seconds</param>
        /// <param name="dTo">end of selection in seconds</param>
        /// <param name="sFullFileName">Filename to save in</param>
        /// <returns>FileInfo of the created wave</returns>
        public FileInfo AusschnittSpeichern(double dFrom, double dTo, string sFullFileName)
        {
            FileInfo fi = null;
            // createRIFF makes the member header describe the new file; the loaded file keeps its own.
            WaveHeader ow = this.WaveHeaderData;
            WaveMgr.WaveFormat wf = new WaveMgr.WaveFormat();
            // The output keeps the source's channels, bit depth and rates, so the bytes can be
            // copied without decoding.
            wf.Channels = (short)ow.nChannels;
            wf.BitsPerSample = (short)ow.nBitsPerSample;
            wf.SamplesPerSecond = (int)ow.uScanRate;
            wf.AverageBytesPerSecond = (int)ow.uBytesPerSecond;

            uint uBytesPerFrame = ow.nBytesPerSample * ow.nChannels;
            // Rounded to the nearest frame as GetAusschnittValues does, and cut at the file's end.
            long lFirst = ow.lHeaderLength + (long)(dFrom * ow.uScanRate + 0.5) * uBytesPerFrame;
            // At 8000 Hz, 16-bit mono and a 44-byte header, dFrom 1.0 and dTo 2.5 give bytes 16044
            // to 40044: 24000 bytes or 12000 frames.
            long lEnd = Math.Min(ow.lHeaderLength + (long)(dTo * ow.uScanRate + 0.5) * uBytesPerFrame, this.FileInfo.Length);
            try
            {
                this.createRIFF(sFullFileName, wf);
                // A dTo at or before dFrom gives an empty array and a file holding only a header.
                byte[] abData = new byte[Math.Max(lEnd - lFirst, 0)];
                using (FileStream oWaveFile = new FileStream(this.FileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    oWaveFile.Seek(lFirst, SeekOrigin.Begin);
                    oWaveFile.Read(abData, 0, abData.Length);
                }
                Writer.Write(abData);

                // RIFF and data lengths, as DateiSpeichern patches them
                Writer.Seek(4, SeekOrigin.Begin);
                // Same offsets as in DateiSpeichern: the RIFF size is the data length plus 36, and
                // the data size sits at offset 40.
                Writer.Write(abData.Length + 36);
                Writer.Seek(40, SeekOrigin.Begin);
                Writer.Write(abData.Length);

                Writer.Close();
                this.Writer = null;
                this.WaveFile.Close();
                this.WaveFile = null;
                fi = new FileInfo(sFullFileName);
            }
            catch (Exception e)
            {
                m_oEltaRio.ErrorLogger.LogError(e, "", null, 9, ErrorType.Message, MessageBoxButtons.OK, null);
            }
            // Runs after success and after a logged failure alike, so the loaded file's header is
            // back in place either way.
            m_oWaveHeader = ow;
            return fi;
        }
        #endregion

        public int[] GetAusschnittValues(double dFrom, double dTo, string sFullFileName, WaveLoadMode eWaveLoadMode)
        {
            // Bytes per source frame, to move between byte positions and frame counts.
            uint uBytesPerFrame = this.WaveHeaderData.nBytesPerSample * this.WaveHeaderData.nChannels;

            // The output length is the number of frames between the rounded bounds: 0.5 s at
            // 8000 Hz gives 4000 entries. A dTo below dFrom gives a negative size, which throws
            // before the try block.
            int[] aIOut = new int[(long)(dTo * this.WaveHeaderData.uScanRate + 0.5) - (long)(dFrom * this.WaveHeaderData.uScanRate + 0.5)];
            try
            {
                FileStream oFS = new FileStream(this.FileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);

                //nach vorne an den Anfang gehen

                long lFileSeek = this.WaveHeaderData.lHeaderLength + (long)(dFrom * this.WaveHeaderData.uScanRate + 0.5) * uBytesPerFrame;
                // Reading starts at the frame nearest dFrom, rounded the same way as the array
                // size above.
                oFS.Seek(lFileSeek, SeekOrigin.Begin);
                BinaryReader oBR = new BinaryReader(oFS);


                // Block buffer of ReadBlockLength entries, so that property must not be 0 or
                // larger than memory allows.
                int[] aiInputBuffer = new int[m_uReadBlockLength];




                long lBlocksRead = 0;

                // End byte of the section, cut to the file length; when it is cut, the entries for
                // frames past the end stay 0 in the output.
                long lOrigFileEnd = this.WaveHeaderData.lHeaderLength + (long)(dTo * this.WaveHeaderData.uScanRate + 0.5) * uBytesPerFrame;
                if (lOrigFileEnd > this.FileInfo.Length)
                    lOrigFileEnd = this.FileInfo.Length;


                int ixFProfileArray = 0;
                long iMaxReadLength = m_uReadBlockLength;

                // Same block loop as in DateiSpeichern with m_uReadBlockLength frames per block,
                // ending on the pass that has 0 frames left.
                do
                { //wird am Schluss geändert
                    if (lOrigFileEnd < oBR.BaseStream.Position + m_uReadBlockLength * uBytesPerFrame)
                    {//letzter Fetch

                        iMaxReadLength = (lOrigFileEnd - oBR.BaseStream.Position) / uBytesPerFrame;
                    }


                    try
                    {
                        // Only a fully read block is copied into the output; the copy index runs
                        // on from where the previous copied block ended.
                        if (ReadFileSection(oBR, WaveHeaderData, iMaxReadLength, ref aiInputBuffer, eWaveLoadMode))
                        {
                            for (int i = 0; i < iMaxReadLength; i++)
                            {
                                aIOut[ixFProfileArray++] = aiInputBuffer[i];
                            }
                            lBlocksRead++;

                        }
                    }
                    catch (Exception eO)
                    {
                        m_oEltaRio.ErrorLogger.LogError(eO, null, null, 13, ErrorType.Error, MessageBoxButtons.OK, null);
                    }
                } while (iMaxReadLength > 0);

                oFS.Close();

            }
            catch (Exception e)
            {
                m_oEltaRio.ErrorLogger.LogError(e, null, null, 13, ErrorType.Error, MessageBoxButtons.OK, null);
            }
            // On an exception the partly filled array is returned, with 0 in the entries not
            // reached.
            return aIOut;
        }
        #region createRIFF
        /// <summary>
        /// erstellt einen Wave-Audio-Header
        /// </summary>
        /// <param name="sFileName">filename</param>
        /// <param name="oInputFormat">the wave format struct</param>
        private void createRIFF(string sFileName, InputFormat oInputFormat)
        {
            // Writes the same header as the WaveFormat overload, but InputFormat's Channels and
            // BitsPerSample are int, so BinaryWriter writes four bytes for each and the header
            // comes to 48 bytes instead of 44.
            this.WaveFile = new FileStream(sFileName, System.IO.FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            this.Writer = new BinaryWriter(WaveFile);
            // Helper variables
            char[] cRiff = new char[] { 'R', 'I', 'F', 'F' };
            char[] cWave = new char[] { 'W', 'A', 'V', 'E' };
            char[] cFormat = new char[] { 'f', 'm', 't', ' ' };
            char[] cData = new char[] { 'd', 'a', 't', 'a' };

            short nFormatTag = 1;
            int nFormatChunkLength = 0x10;

            int nLength = 0; // File length
            short nSampleSize = 0; // Size of sample
            nSampleSize = (short)((oInputFormat.BitsPerSample * oInputFormat.Channels) / 8);

            Writer.Write(cRiff);
            Writer.Write(nLength);
            Writer.Write(cWave);


            Writer.Write(cFormat);

            Writer.Write(nFormatChunkLength);
            Writer.Write(nFormatTag);
            Writer.Write(oInputFormat.Channels);
            Writer.Write(oInputFormat.SamplesPerSecond);
            Writer.Write(oInputFormat.AverageBytesPerSecond);
            Writer.Write(nSampleSize);
            Writer.Write(oInputFormat.BitsPerSample);
            Writer.Write(cData);

            Writer.Write(0);
            m_oWaveHeader.sRiff4 = 0x46464952u;
            m_oWaveHeader.uFileLength = Convert.ToUInt32(nLength);
            m_oWaveHeader.sWave4 = 0x45564157u;
            m_oWaveHeader.sFMT4 = 0x20746d66u;
            m_oWaveHeader.uFMTLen = Convert.ToUInt32(nFormatChunkLength);
            m_oWaveHeader.uFormatTag = Convert.ToUInt16(nFormatTag);
            m_oWaveHeader.nChannels = Convert.ToUInt16(oInputFormat.Channels);
            m_oWaveHeader.uScanRate = Convert.ToUInt32(oInputFormat.SamplesPerSecond);
            m_oWaveHeader.uBytesPerSecond = Convert.ToUInt32(oInputFormat.AverageBytesPerSecond);
            m_oWaveHeader.uBlockAlign = Convert.ToUInt16(nSampleSize);
            m_oWaveHeader.nBitsPerSample = Convert.ToUInt16(oInputFormat.BitsPerSample);
            m_oWaveHeader.sData4 = 0x61746164u;
            m_oWaveHeader.nBytesPerSample = m_oWaveHeader.nBitsPerSample / 8u;
            m_oWaveHeader.dScanRate = Convert.ToDouble(m_oWaveHeader.uScanRate);
            m_oWaveHeader.lNumerOfSamples = m_oWaveHeader.lDataLength / m_oWaveHeader.nBytesPerSample / m_oWaveHeader.nChannels;

        }
        #endregion

        #region SetBlockLength
        public bool SetBlockLength()
        {
            return true;
        }
        #endregion

        #region CopyFileTo
        /// <summary>
        /// kontrolliertes Filecopy
        /// </summary>
        /// <param name="sFullFileName"></param>
        public bool CopyFileTo(string sFullFileName)
        {

            // Copies with overwrite and then points the manager at the copy, rereading its header;
            // FileInfoSet's result is ignored and exceptions from CopyTo go to the caller. With no
            // file set nothing happens and true is still returned.
            if (this.FileInfo != null)
            {
                this.FileInfoSet(this.FileInfo.CopyTo(sFullFileName, true));
            }
            //wirft eine Exception falls nicht funktioniert
            return true;
        }
        #endregion

        #region GetRMS
        /// <summary>
        /// Signalpegel d.h. Effektivwert RMS bestimmen 
        /// </summary>
        /// <param name="eWaveLoadMode">Stereo, Mono von rechts oder links oder vermischt</param>
        /// <returns>entweder der Effektivwert, oder -1000 falls ein Fehler im Wav Format gefunden wurde.</returns>
        public double GetRMS(WaveLoadMode eWaveLoadMode)
        {

            // Returns the level in dB relative to one sample unit, after removing the mean of the
            // detected section. -1000 means the file could not be opened or read, or its header
            // was rejected.
            double dAmplitudeEffectiveValue = 0;
            long iCount = 0;
            double dAmount = 0;

            FileStream oWaveFile = null;
            BinaryReader oBR = null;
            try
            {
                oWaveFile = new FileStream(FileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception)
            {
                string s = System.Text.Encoding.ASCII.GetString(new Byte[] { 13 });
                MessageBox.Show("Der File konnte nicht geöffnet werden" + s +
                                "Möglicherweise ist dieser File von einem anderen Programm geöffnet", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return -1000;
            }
            oBR = new BinaryReader(oWaveFile);


            // The member header is replaced by an empty one and then filled from this file, so
            // after a rejected header it stays empty.
            m_oWaveHeader = new WaveMgr.WaveHeader();
            bool bHeaderRead = false;
            // A file that ends inside its header is rejected as well.
            try { bHeaderRead = this.ReadWaveHeader(ref oBR, this.FileInfo.Length, this.FileInfo.Name); }
            catch (IOException) { }
            if (!bHeaderRead)
            {
                oBR.Close();
                oWaveFile.Close();
                return -1000;
            }

            // One block of ReadBlockLength decoded values, reused by all four passes.
            int[] aiInputBuffer = new int[(int)m_uReadBlockLength];
            m_nSoundLengthInSecondes = (double)m_oWaveHeader.lNumerOfSamples / (double)m_oWaveHeader.uScanRate;
            long lBlocksRead = 0;
            //bestimme den bei der Berechnung verwendeten Read-Block-Faktor
            uint uiBytesPerSample = m_oWaveHeader.nBitsPerSample / 8u;

            // State carried across passes: min and max from pass 1, the midpoint set before pass
            // 2, the section bounds found in pass 2, and iProfileValue as a sum in pass 3 and a
            // mean in pass 4.
            bool bAboveOffset = false;
            int iMaxValue = int.MinValue;
            int iMinValue = int.MaxValue;
            int iOffset = 0;

            long iFirstSampleIndex = 0;
            long iLastsampleIndex = 0;
            long iProfileValue = 0;


            // Four passes over all the data, each starting again at the first sample. Pass 1 finds
            // min and max. Pass 2 finds where the signal first and last rises above the midpoint.
            // Pass 3 sums the samples between those two. Pass 4 sums the squared deviations from
            // their mean.
            for (int passes = 1; passes < 5; passes++)
            {
                lBlocksRead = 0;
                oBR.BaseStream.Seek(m_oWaveHeader.lHeaderLength, SeekOrigin.Begin);

                if (passes == 2)
                {
                    // Midpoint between the extremes: a minimum of -3000 and a maximum of 5000 give
                    // 1000.
                    iOffset = (iMinValue + iMaxValue) / 2;
                }
                if (passes == 3)
                {
                    // Index 0 can never be a crossing, so 0 means none was found; with none, or
                    // just one, the section becomes the whole file.
                    if (iFirstSampleIndex == 0 || iFirstSampleIndex == iLastsampleIndex)
                    {
                        iFirstSampleIndex = 0;
                        iLastsampleIndex = m_oWaveHeader.lNumerOfSamples;
                    }
                }
                if (passes == 4)
                {
                    // Integer mean of the section; long division truncates, so a sum of 7 over 2
                    // samples gives 3.
                    iProfileValue /= (iLastsampleIndex - iFirstSampleIndex);
                }
                // Position and data length are both in bytes; each pass reads blocks until the end
                // of the data.
                while (oBR.BaseStream.Position < m_oWaveHeader.lHeaderLength + m_oWaveHeader.lDataLength)
                {
                    long nReadableBlockLength = m_uReadBlockLength;
                    if (m_oWaveHeader.lHeaderLength + m_oWaveHeader.lDataLength < oBR.BaseStream.Position + m_uReadBlockLength * m_oWaveHeader.nBytesPerSample * m_oWaveHeader.nChannels)
                    {//letzter Fetch
                        // On the last block the count becomes the frames not yet read: 10000
                        // frames in blocks of 4096 give 4096, 4096 and 1808.
                        nReadableBlockLength = m_oWaveHeader.lNumerOfSamples - lBlocksRead * m_uReadBlockLength;
                    }
                    try
                    {
                        // Percent of the data done, measured from the file start, so the header
                        // bytes count as well.
                        m_nPosition = (int)(oBR.BaseStream.Position * 100 / m_oWaveHeader.lDataLength);
                        if (ReadFileSection(oBR, m_oWaveHeader, nReadableBlockLength, ref aiInputBuffer, eWaveLoadMode))
                        {
                            switch (passes)
                            {
                                case 1:
                                    // Extremes over every decoded value of the file; their
                                    // midpoint becomes the threshold of pass 2.
                                    for (int i = 0; i < nReadableBlockLength; i++)
                                    {
                                        //Begrenzungen rausfinden
                                        iMinValue = Math.Min(aiInputBuffer[i], iMinValue);
                                        iMaxValue = Math.Max(aiInputBuffer[i], iMaxValue);
                                    }
                                    break;
                                case 2:
                                    //Anfang und Ende der Aufnahme rausfinden
                                    if (lBlocksRead == 0)
                                        bAboveOffset = aiInputBuffer[0] > iOffset;

                                    // A rise above the midpoint from below marks a crossing: the
                                    // first one sets the section start and each one moves the end.
                                    // The state resets only once a value drops more than 100 below
                                    // the midpoint, so noise near the midpoint does not count as
                                    // new crossings.
                                    for (int i = 0; i < nReadableBlockLength; i++)
                                    {
                                        if (!bAboveOffset && aiInputBuffer[i] > iOffset)
                                        {
                                            bAboveOffset = true;
                                            if (iFirstSampleIndex == 0)
                                            {
                                                // Indices are absolute: sample i of the third block
                                                // with 4096-frame blocks is 8192 + i.
                                                iFirstSampleIndex = i + lBlocksRead * m_uReadBlockLength;
                                            }
                                            iLastsampleIndex = i + lBlocksRead * m_uReadBlockLength;
                                        }
                                        if (aiInputBuffer[i] < iOffset - 100) bAboveOffset = false;
                                    }


                                    break;
                                case 3:
                                    for (int i = 0; i < nReadableBlockLength; i++)
                                    {
                                        // Only the samples of the section are added, as many as
                                        // the mean is divided by.
                                        if (i + lBlocksRead * m_uReadBlockLength >= iFirstSampleIndex && i + lBlocksRead * m_uReadBlockLength < iLastsampleIndex)
                                        {
                                            iProfileValue += aiInputBuffer[i];
                                        }
                                    }

                                    break;
                                case 4:
                                    // Unlike pass 3 this takes every sample of the file, each as
                                    // its deviation from the section mean.
                                    for (int i = 0; i < nReadableBlockLength; i++)
                                    {

                                        //stellt die Offsets wieder her
                                        long l = aiInputBuffer[i] - iProfileValue;
                                        iCount += aiInputBuffer[i];
                                        dAmplitudeEffectiveValue += l * l;
                                        dAmount++;
                                    }

                                    break;
                                default:
                                    break;
                            }
                        }
                        else
                        {
                            // A failed read ends only the current pass; the next one starts again
                            // right after the header.
                            break;
                        }

                        // Advanced after each block so the block-relative indices of passes 2 and
                        // 3 can be made absolute; any exception inside a block closes both streams
                        // and returns -1000.
                        lBlocksRead++;
                    }
                    catch (Exception) { oBR.Close(); oWaveFile.Close(); return -1000; }
                }
            }

            oBR.Close();
            oBR = null;
            oWaveFile.Close();
            oWaveFile = null;

            //man verwendet nicht die RMS einer Kraftspannung sondern einer Amplitude, wegen der Norm.

            double dValue = 10 * Math.Log10(dAmplitudeEffectiveValue / dAmount);

            // Mean squared deviation in dB: samples alternating +1000 and -1000 give a mean of 0,
            // a mean square of 1000000 and 60 dB.
            return dValue;
        }
        #endregion

        #region FileInfo
        /// <summary>
        /// The file the reading and saving methods work on, as last passed to FileInfoSet, directly
        /// or through CopyFileTo.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int")]
        public FileInfo FileInfo
        {
            get
            {
                return m_oFileInfo;
            }
        }
        #endregion

        #region FileInfoSet
        /// <summary>
        /// FileInfo für den Zugriff
        /// </summary>
        /// <param name="oFI">FileInfo</param>
        public bool FileInfoSet(FileInfo oFI)
        {
            bool bWorked = false;
            // Stored before any check, so a missing or unreadable file still becomes the current
            // one.
            m_oFileInfo = oFI;
            if (oFI != null && oFI.Exists)
            {
                FileStream oWaveFile = null;
                try
                {
                    oWaveFile = new FileStream(oFI.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    BinaryReader oBR = new BinaryReader(oWaveFile);
                    // The member header is replaced only when the header is accepted.
                    bWorked = this.ReadWaveHeader(ref oBR, oFI.Length, oFI.Name);
                    oBR.Close();
                    oWaveFile.Close();
                    // Set even when the header was rejected, and then taken from the previous
                    // member header.
                    m_iAusschnittIndexMax = m_oWaveHeader.lNumerOfSamples;
                }
                catch (IOException)
                {
                    if (oWaveFile != null)
                        oWaveFile.Close();
                    // A file that ends inside its header lands here, since EndOfStreamException is
                    // an IOException.
                    MessageBox.Show(null, "Diese Wave-Datei ist beschädigt und kann daher nicht eingelesen werden.", "Info", MessageBoxButtons.OK);
                }
            }
            if (bWorked)
            {
                return true;
            }

            // True only for an existing file whose header was accepted.
            return false;
        }
        #endregion

        #region Recording
        public bool Recording
        {
            get
            {
                return m_bRecording;
            }
            set
            {
                m_bRecording = value;
            }
        }
        #endregion

        #region WaveFile
        private FileStream WaveFile
        {
            get
            {
                return m_oWaveFile;
            }
            set
            {
                m_oWaveFile = value;
            }
        }
        #endregion

        #region Writer
        private BinaryWriter Writer
        {
            get
            {
                return m_oWriter;
            }
            set
            {
                m_oWriter = value;
            }
        }
        #endregion

        #region WaveHeaderData
        /// <summary>
        /// WaveHeader is a struct, so the getter returns a copy: changing a field of it leaves the
        /// stored header as it was; assign a whole header through the setter or SetHeaderData.
        /// </summary>
        public WaveHeader WaveHeaderData
        {
            get
            {
                return m_oWaveHeader;
            }
            set
            {
                m_oWaveHeader = value;
            }
        }
        #endregion

        #region ReadBlockLength
        /// <summary>
        /// A new value applies to the next GetAusschnittValues or GetRMS call, which allocate their
        /// block buffers from it.
        /// </summary>
        public uint ReadBlockLength
        {
            get
            {
                return m_uReadBlockLength;
            }
            set
            {
                m_uReadBlockLength = value;
            }
        }
        #endregion

        #region SoundLengthInSecondes
        public double SoundLengthInSecondes
        {
            get
            {
                // Frames over sample rate: 44100 frames at 44100 Hz give 1.0; a rate of 0 gives
                // NaN or infinity rather than an exception.
                return (double)m_oWaveHeader.lNumerOfSamples / (double)m_oWaveHeader.uScanRate;
            }
        }
        #endregion

        #region WaveData
        public int[] WaveData
        {
            get
            {
                return m_aiWaveData;
            }
            // Replacing the array changes what the section getters index into; AusschnittIndexMax
            // is not adjusted to it.
            set
            {
                m_aiWaveData = value;
            }
        }
        #endregion

        #region AusschnittGeaendert
        public bool AusschnittGeaendert
        {
            get
            {
                return m_bAusschnittGeaendert;
            }
            set
            {
                m_bAusschnittGeaendert = value;
            }
        }
        #endregion

        #region DefaultFileInfo
        public FileInfo DefaultFileInfo
        {
            get
            {

                string sHomeDir = null;
                string sWaveFileName = null;
                FileInfo oFileInfo = null;
                if (m_oFileInfo == null || m_oFileInfo.FullName != sHomeDir + @"\" + sWaveFileName)
                {
                    oFileInfo = new FileInfo(sHomeDir + @"\" + sWaveFileName);
                }
                else
                {
                    oFileInfo = m_oFileInfo;
                }
                return oFileInfo;
            }
        }
        #endregion

        /// <summary>
        /// Section bounds are sample indices into WaveData, min inclusive and max exclusive; either
        /// order is accepted, as the getters swap them in place.
        /// </summary>
        public long AusschnittIndexMin
        {
            get
            {
                return m_iAusschnittIndexMin;
            }
            set
            {
                m_iAusschnittIndexMin = value;
            }
        }
        public long AusschnittIndexMax
        {
            get
            {
                return m_iAusschnittIndexMax;
            }
            set
            {
                m_iAusschnittIndexMax = value;
            }
        }

        public int[] GetInt32RawDataForAusschnitt()
        {

            // Swaps the stored bounds themselves, so after this call AusschnittIndexMin holds the
            // smaller one.
            if (m_iAusschnittIndexMin > m_iAusschnittIndexMax)
            {
                long i = m_iAusschnittIndexMax;
                m_iAusschnittIndexMax = m_iAusschnittIndexMin;
                m_iAusschnittIndexMin = i;
            }


            // The length is max minus min; a bound beyond WaveData throws IndexOutOfRangeException
            // in the loop.
            int[] iRetArr = new int[m_iAusschnittIndexMax - m_iAusschnittIndexMin];
            long iDataIndex = m_iAusschnittIndexMin;
            for (int iArrIndex = 0; iArrIndex < iRetArr.Length; iArrIndex++, iDataIndex++)
            {
                iRetArr[iArrIndex] = Convert.ToInt32(m_aiWaveData[iDataIndex]);
            }
            return iRetArr;
        }

        public double[] GetAmplitudePercentDataForAusschnitt()
        {

            if (m_iAusschnittIndexMin > m_iAusschnittIndexMax)
            {
                long i = m_iAusschnittIndexMax;
                m_iAusschnittIndexMax = m_iAusschnittIndexMin;
                m_iAusschnittIndexMin = i;
            }


            double[] dRetArr = new double[m_iAusschnittIndexMax - m_iAusschnittIndexMin];
            long iDataIndex = m_iAusschnittIndexMin;
            for (int iArrIndex = 0; iArrIndex < dRetArr.Length; iArrIndex++, iDataIndex++)
            {
                // Percent of the 16-bit full scale: 16384 gives about 50.0, and -32768 gives a
                // little below -100.
                dRetArr[iArrIndex] = (double)m_aiWaveData[iDataIndex] * 100 / 32767;
            }
            return dRetArr;
        }

        public Int16[] GetInt16RawDataForAusschnitt()
        {

            if (m_iAusschnittIndexMin > m_iAusschnittIndexMax)
            {
                long i = m_iAusschnittIndexMax;
                m_iAusschnittIndexMax = m_iAusschnittIndexMin;
                m_iAusschnittIndexMin = i;
            }


            Int16[] iRetArr = new Int16[m_iAusschnittIndexMax - m_iAusschnittIndexMin];
            long iDataIndex = m_iAusschnittIndexMin;
            for (int iArrIndex = 0; iArrIndex < iRetArr.Length; iArrIndex++, iDataIndex++)
            {
                // Convert.ToInt16 throws OverflowException for a value outside -32768 to 32767.
                iRetArr[iArrIndex] = Convert.ToInt16(m_aiWaveData[iDataIndex]);
            }
            return iRetArr;
        }

        public double[] GetTimeValuesForAusschnitt()
        {

            if (m_iAusschnittIndexMin > m_iAusschnittIndexMax)
            {
                long i = m_iAusschnittIndexMax;
                m_iAusschnittIndexMax = m_iAusschnittIndexMin;
                m_iAusschnittIndexMin = i;
            }


            double[] dRetArr = new double[m_iAusschnittIndexMax - m_iAusschnittIndexMin];
            long iDataIndex = m_iAusschnittIndexMin;
            // Times start at the section's first sample: with min 8000 at 8000 Hz they run 1.0,
            // 1.000125, 1.00025 and so on.
            double dOffset = Convert.ToDouble(m_iAusschnittIndexMin) / this.WaveHeaderData.uScanRate;
            double dTimeValuePerPoint = 1.0 / this.WaveHeaderData.uScanRate;
            for (int i = 0; i < dRetArr.Length; i++)
            {
                dRetArr[i] = dOffset + i * dTimeValuePerPoint;
            }
            return dRetArr;
        }

        public void SetHeaderData(WaveHeader oWaveHeader)
        {
            //URSPRUNGSHEADER
            m_oWaveHeader.dScanRate = oWaveHeader.dScanRate;
            // Every field of WaveHeader is copied one by one, so the result equals assigning the
            // struct; a field added to WaveHeader must be added here as well.
            m_oWaveHeader.uScanRate = oWaveHeader.uScanRate;
            m_oWaveHeader.lDataLength = oWaveHeader.lDataLength;
            m_oWaveHeader.lHeaderLength = oWaveHeader.lHeaderLength;
            m_oWaveHeader.lNumerOfSamples = oWaveHeader.lNumerOfSamples;
            m_oWaveHeader.nBitsPerSample = oWaveHeader.nBitsPerSample;
            m_oWaveHeader.nBytesPerSample = oWaveHeader.nBytesPerSample;
            m_oWaveHeader.nChannels = oWaveHeader.nChannels;
            m_oWaveHeader.sData4 = oWaveHeader.sData4;
            m_oWaveHeader.sFMT4 = oWaveHeader.sFMT4;
            m_oWaveHeader.sRiff4 = oWaveHeader.sRiff4;
            m_oWaveHeader.sWave4 = oWaveHeader.sWave4;
            m_oWaveHeader.uBlockAlign = oWaveHeader.uBlockAlign;
            m_oWaveHeader.uBytesPerSecond = oWaveHeader.uBytesPerSecond;
            m_oWaveHeader.uDataLength = oWaveHeader.uDataLength;
            m_oWaveHeader.uFileLength = oWaveHeader.uFileLength;
            m_oWaveHeader.uFMTLen = oWaveHeader.uFMTLen;
            m_oWaveHeader.uFormatTag = oWaveHeader.uFormatTag;

        }
    }
}
