namespace EVDANO
{
    using EVDANO.WaveHandling;
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// Natural cubic-spline helpers. Second derivatives are solved at every knot, with the first
    /// and last left at zero, and each interval is then evaluated in closed form.
    /// </summary>
    public class SplineMgr
    {
        /// <summary>
        /// Copies the integer samples to doubles and delegates to the double overload.
        /// </summary>
        public static void GetSplineValues(int iOversamplingRate, double dDeltaXIn, int[] aiYValuesIn, out double dDeltaXOut, ref double[] adYValuesOut)
        {
            double[] adYValuesIn = new double[aiYValuesIn.Length];
            for (int i = aiYValuesIn.Length - 1; i >= 0; i--)
            {
                adYValuesIn[i] = (double) aiYValuesIn[i];
            }
            GetSplineValues(iOversamplingRate, dDeltaXIn, adYValuesIn, out dDeltaXOut, ref adYValuesOut);
        }

        /// <summary>
        /// Inserts iOversamplingRate-1 points into every interval of an evenly spaced series.
        /// Output length is (n-1)*rate+1, so 5 samples at rate 4 give 17 values spaced dDeltaXIn/4
        /// apart.
        /// </summary>
        public static void GetSplineValues(int iOversamplingRate, double dDeltaXIn, double[] adYValuesIn, out double dDeltaXOut, ref double[] adYValuesOut)
        {
            int num2;
            int length;
            int num7;
            double num9;
            int num10;
            int num11;
            double[] numArray;
            double num12;
            dDeltaXOut = 0.0;
            // A rate below 2 would insert nothing, so the user gets a message and adYValuesOut
            // becomes null.
            if (iOversamplingRate < 2)
            {
                MessageBox.Show("Es muss mindestens 1 Wert eingefügt werden (iOversamplingRate mindestens 2)");
                adYValuesOut = null;
            }
            else
            {
                num2 = adYValuesIn.Length;
                length = ((num2 - 1) * iOversamplingRate) + 1;
                // The caller's array is reused when its length already fits, so repeated calls
                // with equal sizes do not reallocate.
                if ((adYValuesOut == null) || (adYValuesOut.Length != length))
                {
                    adYValuesOut = new double[length];
                }
                dDeltaXOut = dDeltaXIn / ((double) iOversamplingRate);
                num7 = num2;
                double[] yCoords = adYValuesIn;
                // A single sample has no interval to interpolate, so the output is allocated but
                // not filled.
                if (num7 <= 1)
                {
                    return;
                }
                adYValuesOut[0] = adYValuesIn[0];
                getArrayComputingValues(dDeltaXIn, yCoords, out numArray, out num12);
                num9 = 0.0;
                num10 = 1;
                num11 = 1;
                while (true)
                {
                    if (num11 > (num7 - 1))
                    {
                        return;
                    }
                    int num13 = 1;
                    while (num13 <= iOversamplingRate)
                    {
                        try
                        {
                            // num9 is the distance from the left knot and num8 the distance to the
                            // right one. When num13 equals the rate, num9 equals h, so each
                            // interval's last value lands exactly on yCoords[num11].
                            num9 = (num12 * num13) / ((double) iOversamplingRate);
                            double num8 = num12 - num9;
                            // Spline form built from the second derivatives at both ends of the
                            // interval; the division by h follows on the next line.
                            adYValuesOut[num10] = (((((-numArray[num11 - 1] / 6.0) * (num8 + num12)) * num9) + yCoords[num11 - 1]) * num8) + (((((-numArray[num11] / 6.0) * (num9 + num12)) * num8) + yCoords[num11]) * num9);
                            adYValuesOut[num10] /= num12;
                        }
                        catch (Exception exception)
                        {
                            // A failure is only logged. num10 still advances, so that slot keeps
                            // whatever it held before.
                            Console.WriteLine(exception.Message + "y1={0}", adYValuesOut[num10]);
                        }
                        num10++;
                        num13++;
                    }
                    num11++;
                }
            }
        }

        /// <summary>
        /// Same interpolation for unevenly spaced x. Each interval uses its own width, and inserted
        /// x values are spread evenly inside it. At rate 1 the output reproduces the input points.
        /// </summary>
        public static void GetSplineValues(int iOversamplingRate, double[] XValuesIn, double[] YValuesIn, out double[] XValuesOut, out double[] YValuesOut)
        {
            if (iOversamplingRate < 1)
            {
                MessageBox.Show("Es muss mindestens 1 Wert eingefügt werden");
                XValuesOut = null;
                YValuesOut = null;
            }
            else
            {
                int length = XValuesIn.Length;
                int num2 = ((length - 1) * iOversamplingRate) + 1;
                // Both output arrays are always newly allocated; nothing from the caller is
                // reused.
                XValuesOut = new double[num2];
                YValuesOut = new double[num2];
                int num7 = length;
                double[] yCoords = YValuesIn;
                double[] xCoords = XValuesIn;
                if (num7 <= 1)
                {
                    return;
                }
                double[] numArray;
                double[] numArray2;
                XValuesOut[0] = XValuesIn[0];
                YValuesOut[0] = YValuesIn[0];
                getArrayComputingValues(xCoords, yCoords, out numArray, out numArray2);
                double num9 = 0.0;
                double num10 = 0.0;
                int num11 = 1;
                int num12 = 1;
                while (true)
                {
                    if (num12 > (num7 - 1))
                    {
                        return;
                    }
                    double num13 = 1.0;
                    num13 *= iOversamplingRate;
                    int num14 = 1;
                    while (true)
                    {
                        bool flag;
                        if (((double) num14) <= num13)
                        {
                            try
                            {
                                num9 = (numArray2[num12] * num14) / ((double) iOversamplingRate);
                                num10 = numArray2[num12] - num9;
                                YValuesOut[num11] = (((((-numArray[num12 - 1] / 6.0) * ((num10 + numArray2[num12]) * num9)) + yCoords[num12 - 1]) * num10) + (((((-numArray[num12] / 6.0) * (num9 + numArray2[num12])) * num10) + yCoords[num12]) * num9)) / numArray2[num12];
                                // X is rebuilt as the left knot plus the offset rather than read
                                // from XValuesIn.
                                XValuesOut[num11] = xCoords[num12 - 1] + num9;
                            }
                            catch (Exception exception)
                            {
                                Console.WriteLine(exception.Message + " x1={0} y1={1}", XValuesOut[num11], YValuesOut[num11]);
                            }
                            num11++;
                            num14++;
                            flag = true;
                        }
                        else
                        {
                            num12++;
                            flag = false;
                        }
                        if (!flag)
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resamples a wave recording to iScanRateOut by spline interpolation and returns a new
        /// WaveMgr. Header fields that depend on rate or length are recomputed; the rest are
        /// copied.
        /// </summary>
        public static WaveMgr TrasformScanRate(WaveMgr oWaveMgr, int iScanRateOut)
        {
            double num11;
            int iScanRateIn = (int) oWaveMgr.WaveHeaderData.dScanRate;
            int length = oWaveMgr.WaveData.Length;
            long sCM = Utilities.GetSCM(iScanRateIn, iScanRateOut);
            double[] xCoords = new double[length];
            double[] yCoords = new double[length];
            double num2 = 1.0 / oWaveMgr.WaveHeaderData.dScanRate;
            for (int i = 0; i < length; i++)
            {
                xCoords[i] = i * num2;
                yCoords[i] = oWaveMgr.WaveData[i];
            }
            int num5 = (int) (sCM / ((long) iScanRateIn));
            int num6 = oWaveMgr.WaveData.Length;
            // The output count keeps the duration, so 101 samples at 100 Hz become 201 at 200 Hz.
            // The division truncates, so a duration that does not fit the new grid loses its fraction.
            int num7 = ((int) (((oWaveMgr.WaveHeaderData.lNumerOfSamples - 1) * iScanRateOut) / iScanRateIn)) + 1;
            double[] numArray3 = new double[num7];
            double[] numArray4 = new double[num7];
            double num8 = (int) (sCM / ((long) iScanRateOut));
            int num9 = num6;
            double[] numArray = yCoords;
            double[] numArray2 = xCoords;
            int index = 1;
            if (num9 > 1)
            {
                double[] numArray5;
                double[] numArray6;
                numArray3[0] = xCoords[0];
                numArray4[0] = yCoords[0];
                // Both ends are preset from the input. When the last output falls exactly on the
                // last input sample, the loop's segment index points one past the arrays. That
                // exception is caught, and these preset values remain.
                numArray3[numArray3.Length - 1] = xCoords[xCoords.Length - 1];
                numArray4[numArray4.Length - 1] = yCoords[yCoords.Length - 1];
                getArrayComputingValues(numArray2, numArray, out numArray5, out numArray6);
                int num13 = 0;
                int num14 = 0;
                int num15 = (int) (sCM / ((long) iScanRateIn));
                while (index < num7)
                {
                    // Positions are counted in ticks, with sCM/iScanRateIn ticks per input step
                    // and sCM/iScanRateOut per output step. If GetSCM gives 12 for rates 4 and 6,
                    // output 4 sits at tick 8, which is segment 3 (8/3+1) at offset 2, so t is 2/3
                    // of h.
                    num13 = ((int) ((num8 * index) / ((long) num15))) + 1;
                    num14 = (int) ((num8 * index) % ((long) num15));
                    try
                    {
                        num11 = (numArray6[num13] * num14) / ((double) num5);
                        double num12 = numArray6[num13] - num11;
                        numArray4[index] = (((((-numArray5[num13 - 1] / 6.0) * ((num12 + numArray6[num13]) * num11)) + numArray[num13 - 1]) * num12) + (((((-numArray5[num13] / 6.0) * (num11 + numArray6[num13])) * num12) + numArray[num13]) * num11)) / numArray6[num13];
                        numArray3[index] = numArray2[num13 - 1] + num11;
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(exception.Message + " x1={0} y1={1}", numArray3[index], numArray4[index]);
                    }
                    index++;
                }
            }
            WaveMgr mgr = new WaveMgr();
            WaveMgr.WaveHeader waveHeaderData = oWaveMgr.WaveHeaderData;
            WaveMgr.WaveHeader header2 = mgr.WaveHeaderData;
            header2.sRiff4 = waveHeaderData.sRiff4;
            header2.sWave4 = waveHeaderData.sWave4;
            header2.sFMT4 = waveHeaderData.sFMT4;
            header2.uFMTLen = waveHeaderData.uFMTLen;
            header2.uFormatTag = waveHeaderData.uFormatTag;
            header2.nChannels = waveHeaderData.nChannels;
            // Both uScanRate and dScanRate carry the new rate; the input rate was read from
            // dScanRate.
            header2.uScanRate = (uint) iScanRateOut;
            header2.nBitsPerSample = waveHeaderData.nBitsPerSample;
            header2.nBytesPerSample = waveHeaderData.nBytesPerSample;
            header2.uBlockAlign = waveHeaderData.uBlockAlign;
            header2.sData4 = waveHeaderData.sData4;
            header2.lNumerOfSamples = numArray4.Length;
            header2.uDataLength = ((uint) header2.lNumerOfSamples) * header2.nChannels * header2.nBytesPerSample;
            header2.dScanRate = iScanRateOut;
            header2.uBytesPerSecond = (header2.nChannels * header2.uScanRate) * header2.nBytesPerSample;
            header2.uFileLength = (uint) (header2.uDataLength + waveHeaderData.lHeaderLength);
            header2.lHeaderLength = waveHeaderData.lHeaderLength;
            header2.lDataLength = header2.uDataLength;
            mgr.WaveData = new int[numArray4.Length];
            mgr.WaveHeaderData = header2;
            index = 0;
            while (index < numArray4.Length)
            {
                // Convert.ToInt32 rounds to the nearest integer, with ties to even, and throws
                // OverflowException outside the Int32 range.
                mgr.WaveData[index] = Convert.ToInt32(numArray4[index]);
                index++;
            }
            return mgr;
        }

        /// <summary>
        /// Resamples an x/y series from iScanRateIn to iScanRateOut. Segment widths come from
        /// adXValuesIn, and the tick offset is scaled as a fraction of that width.
        /// </summary>
        public static void TrasformScanRate(int iScanRateIn, int iScanRateOut, double[] adXValuesIn, double[] adYValuesIn, out double[] adXValuesOut, out double[] adYValuesOut)
        {
            double num8;
            long sCM = Utilities.GetSCM(iScanRateIn, iScanRateOut);
            long num2 = sCM / ((long) iScanRateOut);
            int num3 = (int) (sCM / ((long) iScanRateIn));
            int num4 = adXValuesIn.Length;
            int length = ((int) ((((long) (adXValuesIn.Length - 1)) * iScanRateOut) / iScanRateIn)) + 1;
            adXValuesOut = new double[length];
            adYValuesOut = new double[length];
            // The last point is preset before the single-sample check, so an empty input throws
            // instead of returning.
            adXValuesOut[length - 1] = adXValuesIn[adYValuesIn.Length - 1];
            adYValuesOut[length - 1] = adYValuesIn[adYValuesIn.Length - 1];
            int num5 = num4;
            double[] numArray = adYValuesIn;
            double[] numArray2 = adXValuesIn;
            double[] numArray3;
            double[] numArray5;
            double num7 = 0.0;
            int index = 1;
            if (num5 <= 1)
            {
                return;
            }
            adXValuesOut[0] = adXValuesIn[0];
            adYValuesOut[0] = adYValuesIn[0];
            getArrayComputingValues(numArray2, numArray, out numArray5, out numArray3);
            num7 = 0.0;
            int num9 = 0;
            int num10 = 0;
            int num11 = (int) (sCM / ((long) iScanRateIn));
            while (index < length)
            {
                // Segment and offset come from integer tick arithmetic, so output positions do not
                // accumulate rounding error.
                num9 = ((int) ((num2 * index) / ((long) num11))) + 1;
                num10 = (int) ((num2 * index) % ((long) num11));
                try
                {
                    num7 = (numArray3[num9] * num10) / ((double) num3);
                    num8 = numArray3[num9] - num7;
                    adYValuesOut[index] = (((((-numArray5[num9 - 1] / 6.0) * ((num8 + numArray3[num9]) * num7)) + numArray[num9 - 1]) * num8) + (((((-numArray5[num9] / 6.0) * (num7 + numArray3[num9])) * num8) + numArray[num9]) * num7)) / numArray3[num9];
                    adXValuesOut[index] = adXValuesIn[num9 - 1] + num7;
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.Message + " x1={0} y1={1}", adXValuesOut[index], adYValuesOut[index]);
                }
                index++;
            }
        }

        /// <summary>
        /// Variant for even spacing. Only y values, the start x and the spacing are passed in;
        /// output x is computed from the index.
        /// </summary>
        public static void TrasformScanRate(int iScanRateIn, int iScanRateOut, double[] adYValuesIn, double dXValueStart, double dDeltaXIn, out double[] adXValuesOut, out double[] adYValuesOut)
        {
            double num9;
            long sCM = Utilities.GetSCM(iScanRateIn, iScanRateOut);
            long num2 = sCM / ((long) iScanRateOut);
            int num3 = (int) (sCM / ((long) iScanRateIn));
            int num4 = adYValuesIn.Length;
            int length = ((int) ((((long) (adYValuesIn.Length - 1)) * iScanRateOut) / iScanRateIn)) + 1;
            adXValuesOut = new double[length];
            adYValuesOut = new double[length];
            // Output spacing in x units. For example, 0.01 resampled from 100 to 250 gives 0.004.
            double num5 = (dDeltaXIn * iScanRateIn) / ((double) iScanRateOut);
            adXValuesOut[length - 1] = ((length - 1) * num5) + dXValueStart;
            adYValuesOut[length - 1] = adYValuesIn[adYValuesIn.Length - 1];
            int num6 = num4;
            double[] numArray = adYValuesIn;
            double[] numArray3;
            double num7;
            double num8 = 0.0;
            int index = 1;
            if (num6 <= 1)
            {
                return;
            }
            adXValuesOut[0] = dXValueStart;
            adYValuesOut[0] = adYValuesIn[0];
            getArrayComputingValues(dDeltaXIn, numArray, out numArray3, out num7);
            num8 = 0.0;
            int num10 = 0;
            int num11 = 0;
            int num12 = (int) (sCM / ((long) iScanRateIn));
            // One try covers the whole loop, so the first failure ends it. The remaining outputs
            // stay zero, apart from the preset last point.
            try
            {
                while (true)
                {
                    if (index >= length)
                    {
                        return;
                    }
                    num10 = ((int) ((num2 * index) / ((long) num12))) + 1;
                    num11 = (int) ((num2 * index) % ((long) num12));
                    num8 = (num7 * num11) / ((double) num3);
                    num9 = num7 - num8;
                    adYValuesOut[index] = (((((-numArray3[num10 - 1] / 6.0) * ((num9 + num7) * num8)) + numArray[num10 - 1]) * num9) + (((((-numArray3[num10] / 6.0) * (num8 + num7)) * num9) + numArray[num10]) * num8)) / num7;
                    adXValuesOut[index] = (index * num5) + dXValueStart;
                    index++;
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message + " x1={0} y1={1}", adXValuesOut[index], adYValuesOut[index]);
            }
        }

        /// <summary>
        /// Second derivatives for evenly spaced knots. a[0] and a[length-1] stay zero as the
        /// natural end condition. With two points every entry is zero, and the result is a straight
        /// line.
        /// </summary>
        private static void getArrayComputingValues(double dDeltaX, double[] yCoords, out double[] a, out double h)
        {
            int length = yCoords.Length;
            a = new double[length];
            h = dDeltaX;
            double num3 = (2.0 * h) / 3.0;
            double num2 = h / 6.0;
            if (length > 2)
            {
                for (int i = 1; i <= (length - 2); i++)
                {
                    // Right-hand side of the spline equations: the change of slope at knot i.
                    a[i] = ((yCoords[i + 1] - yCoords[i]) / h) - ((yCoords[i] - yCoords[i - 1]) / h);
                }
                // The system has h/6 off the diagonal and 2h/3 on it; the unknowns are a[1] to
                // a[length-2].
                solveTridiag(num2, num3, ref a, length - 2);
            }
        }

        /// <summary>
        /// Same as the even version for arbitrary spacing. h[0] is unused, and h[i] is the width of
        /// the interval ending at knot i.
        /// </summary>
        private static void getArrayComputingValues(double[] xCoords, double[] yCoords, out double[] a, out double[] h)
        {
            int length = xCoords.Length;
            a = new double[length];
            h = new double[length];
            for (int i = 1; i <= (length - 1); i++)
            {
                h[i] = xCoords[i] - xCoords[i - 1];
            }
            if (length > 2)
            {
                // Index 0 of sub, diag and sup is unused; the rows run from 1 to length-2.
                double[] sub = new double[length - 1];
                double[] diag = new double[length - 1];
                double[] sup = new double[length - 1];
                for (int j = 1; j <= (length - 2); j++)
                {
                    diag[j] = (h[j] + h[j + 1]) / 3.0;
                    sup[j] = h[j + 1] / 6.0;
                    sub[j] = h[j] / 6.0;
                    a[j] = ((yCoords[j + 1] - yCoords[j]) / h[j + 1]) - ((yCoords[j] - yCoords[j - 1]) / h[j]);
                }
                solveTridiag(sub, diag, sup, ref a, length - 2);
            }
        }

        /// <summary>
        /// Works in place on b[1..n] with the same coefficients on every row; b[0] and b[n+1] are
        /// never touched.
        /// </summary>
        private static void solveTridiag(double sub, double diag, ref double[] b, int n)
        {
            double[] adSub = new double[n + 1];
            double[] adDiag = new double[n + 1];
            double[] adSup = new double[n + 1];
            for (int i = 1; i <= n; i++)
            {
                adSub[i] = sub;
                adDiag[i] = diag;
                adSup[i] = sub;
            }
            solveTridiag(adSub, adDiag, adSup, ref b, n);
        }

        /// <summary>
        /// Thomas elimination in place. sub and diag are overwritten during the elimination, so
        /// callers must pass scratch arrays. b[1..n] receives the solution.
        /// </summary>
        private static void solveTridiag(double[] sub, double[] diag, double[] sup, ref double[] b, int n)
        {
            for (int i = 2; i <= n; i++)
            {
                sub[i] /= diag[i - 1];
                diag[i] -= sub[i] * sup[i - 1];
                b[i] -= sub[i] * b[i - 1];
            }
            b[n] /= diag[n];
            for (int j = n - 1; j >= 1; j--)
            {
                b[j] = (b[j] - (sup[j] * b[j + 1])) / diag[j];
            }
        }

        /// <summary>
        /// Oversamples one buffer of a stream. The buffer's own first samples are appended after
        /// its end so the last interval has a right-hand knot. The result holds exactly length ×
        /// nRateOversampling values.
        /// </summary>
        public static double[] MakeOversampledBuffer(double[] adYValuesIN, double dDeltaXIn, int nAnzahlWerteBufferUeberschneidung, int nRateOversampling, ref double dDeltaXOut)
        {
            int num2;
            int length;
            int num6;
            double num9;
            int num10;
            double[] numArray;
            double num11;
            double[] destinationArray = null;
            dDeltaXOut = 0.0;
            int num = nRateOversampling;
            // A rate of 1 or less shows a message and returns null.
            if (num <= 1)
            {
                MessageBox.Show("Es muss mindestens 1 Wert eingefügt werden");
                return destinationArray;
            }
            num2 = adYValuesIN.Length;
            length = num2 * num;
            destinationArray = new double[length];
            dDeltaXOut = dDeltaXIn / ((double) num);
            num6 = num2 + 1;
            // The overlap must be between 1 and the buffer length. The copy reads adYValuesIN[i -
            // length], and the final interval needs sourceArray[length].
            double[] sourceArray = new double[adYValuesIN.Length + nAnzahlWerteBufferUeberschneidung];
            adYValuesIN.CopyTo(sourceArray, 0);
            for (int i = adYValuesIN.Length; i < sourceArray.Length; i++)
            {
                sourceArray[i] = adYValuesIN[i - adYValuesIN.Length];
            }
            double[] yCoords = sourceArray;
            if (num6 > 1)
            {
                destinationArray[0] = adYValuesIN[0];
                // Coefficients are solved over the extended series, so the zero-curvature end lies
                // after the overlap rather than at the last real sample.
                getArrayComputingValues(dDeltaXIn, yCoords, out numArray, out num11);
                int index = 1;
                int num12 = num;
                int num8 = 1;
                // Intervals 1 to length-1 each add nRateOversampling values; with 4 samples at
                // rate 3 that gives 1 + 3·3 = 10.
                while (num8 < (num6 - 1))
                {
                    num10 = 1;
                    while (true)
                    {
                        if (num10 > num12)
                        {
                            num8++;
                            break;
                        }
                        try
                        {
                            num9 = (num11 * num10) / num;
                            double num7 = num11 - num9;
                            destinationArray[index] = (((((-numArray[num8 - 1] / 6.0) * (num7 + num11)) * num9) + sourceArray[num8 - 1]) * num7) + (((((-numArray[num8] / 6.0) * (num9 + num11)) * num7) + sourceArray[num8]) * num9);
                            destinationArray[index] /= num11;
                        }
                        catch (Exception exception)
                        {
                            Console.WriteLine(exception.Message + "y1={0}", destinationArray[index]);
                        }
                        index++;
                        num10++;
                    }
                }
                // The final interval, toward the first appended sample, stops one step short so
                // the buffer's first value is not repeated. That gives 10 + 2 = 12 = 4·3.
                num12--;
                num8 = num6 - 1;
                num10 = 1;
                while (num10 <= num12)
                {
                    try
                    {
                        num9 = (num11 * num10) / ((double) num);
                        double num7 = num11 - num9;
                        destinationArray[index] = (((((-numArray[num8 - 1] / 6.0) * (num7 + num11)) * num9) + sourceArray[num8 - 1]) * num7) + (((((-numArray[num8] / 6.0) * (num9 + num11)) * num7) + sourceArray[num8]) * num9);
                        destinationArray[index] /= num11;
                    }
                    catch (Exception exception2)
                    {
                        Console.WriteLine(exception2.Message + "y1={0}", destinationArray[index]);
                    }
                    index++;
                    num10++;
                }
            }
            return destinationArray;
        }
    }
}
