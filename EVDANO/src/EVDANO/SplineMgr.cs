/*
 * Resamples sequences with natural cubic splines. Each public method first gets second derivatives
 * from getArrayComputingValues, which builds a tridiagonal system and hands it to solveTridiag. It
 * then evaluates the spline between neighbouring knots. GetSplineValues and MakeOversampledBuffer
 * insert a fixed number of points per interval. The TrasformScanRate overloads instead map each
 * output index to an interval and an offset through tick counts derived from Utilities.GetSCM.
 * Rate checks report through a MessageBox, and exceptions during evaluation are written to the
 * console.
 */
namespace EVDANO
{
    using EVDANO.WaveHandling;
    using System;
    using System.Windows.Forms;

    public class SplineMgr
    {
        /// <summary>
        /// Converts the integer samples to doubles and delegates, so the rate check, buffer reuse
        /// and results are those of the double overload.
        /// </summary>
        public static void GetSplineValues(int iOversamplingRate, double dDeltaXIn, int[] aiYValuesIn, out double dDeltaXOut, ref double[] adYValuesOut)
        {
            double[] adYValuesIn = new double[aiYValuesIn.Length];
            for (int i = aiYValuesIn.Length - 1; i >= 0; i--)
            {
                adYValuesIn[i] = aiYValuesIn[i];
            }
            GetSplineValues(iOversamplingRate, dDeltaXIn, adYValuesIn, out dDeltaXOut, ref adYValuesOut);
        }

        /// <summary>
        /// Inserts iOversamplingRate-1 points between each pair of equally spaced knots, giving
        /// (n-1)*rate+1 values. For example, 5 inputs at rate 4 give 17 values, and a spacing of
        /// 0.01 becomes 0.0025. On a rate below 2, adYValuesOut is set to null and dDeltaXOut stays
        /// 0.
        /// </summary>
        public static void GetSplineValues(int iOversamplingRate, double dDeltaXIn, double[] adYValuesIn, out double dDeltaXOut, ref double[] adYValuesOut)
        {
            int iLengthIn;
            int length;
            double dFromLeft;
            int iOut;
            int iKnot;
            double[] adSecondDerivatives;
            double dH;
            // Assigned first so that the out parameter has a value on every return path.
            dDeltaXOut = 0.0;
            if (iOversamplingRate < 2)
            {
                MessageBox.Show("Es muss mindestens 1 Wert eingefügt werden (iOversamplingRate mindestens 2)");
                adYValuesOut = null;
            }
            else
            {
                iLengthIn = adYValuesIn.Length;
                length = ((iLengthIn - 1) * iOversamplingRate) + 1;
                // The caller's buffer is reused only at the exact length, because for two or more
                // inputs every slot from 0 to length-1 is written below.
                if ((adYValuesOut == null) || (adYValuesOut.Length != length))
                {
                    adYValuesOut = new double[length];
                }
                dDeltaXOut = dDeltaXIn / iOversamplingRate;
                // A single input returns here before any slot is written, so a reused buffer keeps
                // its old content and a new one holds 0.
                if (iLengthIn <= 1)
                {
                    return;
                }
                adYValuesOut[0] = adYValuesIn[0];
                // dH comes back equal to dDeltaXIn, and adSecondDerivatives has zeros at both
                // ends.
                getArrayComputingValues(dDeltaXIn, adYValuesIn, out adSecondDerivatives, out dH);
                dFromLeft = 0.0;
                iOut = 1;
                iKnot = 1;
                // Each pass covers the interval from knot iKnot-1 to iKnot and writes
                // iOversamplingRate values, so iOut finishes at (n-1)*rate+1, the array length.
                while (true)
                {
                    if (iKnot > (iLengthIn - 1))
                    {
                        return;
                    }
                    int iStep = 1;
                    while (iStep <= iOversamplingRate)
                    {
                        try
                        {
                            // dFromLeft is the distance from the left knot and dToRight the distance
                            // to the right one. When iStep equals the rate, dFromLeft equals h, so
                            // each interval's last value lands exactly on adYValuesIn[iKnot].
                            dFromLeft = (dH * iStep) / iOversamplingRate;
                            double dToRight = dH - dFromLeft;
                            // Factored spline form: with A = dToRight and B = dFromLeft, the
                            // result is (A*y0 + B*y1)/h minus M0*A*B*(A+h)/(6h) and
                            // M1*A*B*(B+h)/(6h). These terms equal M0*(A^3-h^2*A)/(6h) and
                            // M1*(B^3-h^2*B)/(6h).
                            adYValuesOut[iOut] = (((((-adSecondDerivatives[iKnot - 1] / 6.0) * (dToRight + dH)) * dFromLeft) + adYValuesIn[iKnot - 1]) * dToRight) + (((((-adSecondDerivatives[iKnot] / 6.0) * (dFromLeft + dH)) * dToRight) + adYValuesIn[iKnot]) * dFromLeft);
                            adYValuesOut[iOut] /= dH;
                        }
                        catch (Exception exception)
                        {
                            // A failure is only logged. iOut still advances, so that slot keeps
                            // whatever it held before.
                            Console.WriteLine(exception.Message + "y1={0}", adYValuesOut[iOut]);
                        }
                        iOut++;
                        iStep++;
                    }
                    iKnot++;
                }
            }
        }

        /// <summary>
        /// Non-uniform version: spacing per interval comes from XValuesIn, and the X outputs are
        /// produced as well. Here a rate of 1 is accepted and only reproduces the knots, because
        /// each interval's single step lands on its right knot. YValuesIn must be at least as long
        /// as XValuesIn, since it is indexed up to the last knot.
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
                int iLengthOut = ((length - 1) * iOversamplingRate) + 1;
                XValuesOut = new double[iLengthOut];
                YValuesOut = new double[iLengthOut];
                // With one knot, both outputs are single zero-filled slots and nothing is copied.
                if (length <= 1)
                {
                    return;
                }
                double[] adSecondDerivatives;
                double[] adH;
                XValuesOut[0] = XValuesIn[0];
                YValuesOut[0] = YValuesIn[0];
                // adH[0] is unused; adH[i] is XValuesIn[i]-XValuesIn[i-1]. Equal X values give a
                // zero spacing, and double division then yields Infinity or NaN rather than an
                // exception.
                getArrayComputingValues(XValuesIn, YValuesIn, out adSecondDerivatives, out adH);
                double dFromLeft = 0.0;
                double dToRight = 0.0;
                int iOut = 1;
                int iKnot = 1;
                while (true)
                {
                    if (iKnot > (length - 1))
                    {
                        return;
                    }
                    int iStep = 1;
                    while (iStep <= iOversamplingRate)
                    {
                        try
                        {
                            dFromLeft = (adH[iKnot] * iStep) / iOversamplingRate;
                            dToRight = adH[iKnot] - dFromLeft;
                            YValuesOut[iOut] = (((((-adSecondDerivatives[iKnot - 1] / 6.0) * ((dToRight + adH[iKnot]) * dFromLeft)) + YValuesIn[iKnot - 1]) * dToRight) + (((((-adSecondDerivatives[iKnot] / 6.0) * (dFromLeft + adH[iKnot])) * dToRight) + YValuesIn[iKnot]) * dFromLeft)) / adH[iKnot];
                            // X is rebuilt as the left knot plus the offset rather than copied
                            // from the knot on the right.
                            XValuesOut[iOut] = XValuesIn[iKnot - 1] + dFromLeft;
                        }
                        catch (Exception exception)
                        {
                            Console.WriteLine(exception.Message + " x1={0} y1={1}", XValuesOut[iOut], YValuesOut[iOut]);
                        }
                        iOut++;
                        iStep++;
                    }
                    iKnot++;
                }
            }
        }

        /// <summary>
        /// Resamples a WaveMgr's samples from its scan rate to iScanRateOut and returns a new
        /// WaveMgr whose header matches the new count. The input rate is truncated to int before
        /// use. Inputs are placed at i/rate seconds. Each output index lies at tick
        /// index*dTicksOut, which is split into an interval (quotient by iTicksIn, plus one) and an
        /// offset (remainder).
        /// </summary>
        public static WaveMgr TrasformScanRate(WaveMgr oWaveMgr, int iScanRateOut)
        {
            double dFromLeft;
            int iScanRateIn = (int) oWaveMgr.WaveHeaderData.dScanRate;
            int length = oWaveMgr.WaveData.Length;
            long sCM = Utilities.GetSCM(iScanRateIn, iScanRateOut);
            double[] xCoords = new double[length];
            double[] yCoords = new double[length];
            double dDeltaXIn = 1.0 / oWaveMgr.WaveHeaderData.dScanRate;
            for (int i = 0; i < length; i++)
            {
                xCoords[i] = i * dDeltaXIn;
                yCoords[i] = oWaveMgr.WaveData[i];
            }
            // If sCM is not a multiple of a rate, this integer division drops the remainder, and
            // the output positions drift from the ideal grid.
            int iTicksIn = (int) (sCM / iScanRateIn);
            // The output count keeps the duration, so 101 samples at 100 Hz become 201 at 200 Hz.
            // The division truncates, so a duration that does not fit the new grid loses its fraction.
            int iLengthOut = ((int) (((oWaveMgr.WaveHeaderData.lNumerOfSamples - 1) * iScanRateOut) / iScanRateIn)) + 1;
            double[] adXValuesOut = new double[iLengthOut];
            double[] adYValuesOut = new double[iLengthOut];
            // Cast to int before being widened to double, so this is also a whole tick count.
            double dTicksOut = (int) (sCM / iScanRateOut);
            int index = 1;
            if (length > 1)
            {
                double[] adSecondDerivatives;
                double[] adH;
                adXValuesOut[0] = xCoords[0];
                adYValuesOut[0] = yCoords[0];
                // Pinned here because, when the last output falls exactly on the last input, the
                // loop computes iKnot equal to length. That lookup throws, and the catch leaves
                // this value in place. Otherwise the loop overwrites it with the spline value.
                adXValuesOut[adXValuesOut.Length - 1] = xCoords[xCoords.Length - 1];
                adYValuesOut[adYValuesOut.Length - 1] = yCoords[yCoords.Length - 1];
                getArrayComputingValues(xCoords, yCoords, out adSecondDerivatives, out adH);
                int iKnot = 0;
                int iTickOffset = 0;
                // Example with sCM 300 and rates 100 to 150: iTicksIn is 3 and dTicksOut is 2.
                // Index 2 is at tick 4, so iKnot = 4/3+1 = 2, and offset 1 gives dFromLeft = h/3.
                // Index 3 is at tick 6, giving iKnot 3 with offset 0, which is exactly input 2.
                while (index < iLengthOut)
                {
                    iKnot = ((int) ((dTicksOut * index) / iTicksIn)) + 1;
                    iTickOffset = (int) ((dTicksOut * index) % iTicksIn);
                    try
                    {
                        dFromLeft = (adH[iKnot] * iTickOffset) / iTicksIn;
                        double dToRight = adH[iKnot] - dFromLeft;
                        adYValuesOut[index] = (((((-adSecondDerivatives[iKnot - 1] / 6.0) * ((dToRight + adH[iKnot]) * dFromLeft)) + yCoords[iKnot - 1]) * dToRight) + (((((-adSecondDerivatives[iKnot] / 6.0) * (dFromLeft + adH[iKnot])) * dToRight) + yCoords[iKnot]) * dFromLeft)) / adH[iKnot];
                        adXValuesOut[index] = xCoords[iKnot - 1] + dFromLeft;
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(exception.Message + " x1={0} y1={1}", adXValuesOut[index], adYValuesOut[index]);
                    }
                    index++;
                }
            }
            // Format fields are copied from the input; the fields that depend on rate and sample
            // count are recomputed. For example, 201 samples with 1 channel and 2 bytes per sample
            // give uDataLength 402, and at 200 Hz uBytesPerSecond is 400.
            WaveMgr oWaveMgrOut = new WaveMgr();
            WaveMgr.WaveHeader oHeaderIn = oWaveMgr.WaveHeaderData;
            WaveMgr.WaveHeader oHeaderOut = oWaveMgrOut.WaveHeaderData;
            oHeaderOut.sRiff4 = oHeaderIn.sRiff4;
            oHeaderOut.sWave4 = oHeaderIn.sWave4;
            oHeaderOut.sFMT4 = oHeaderIn.sFMT4;
            oHeaderOut.uFMTLen = oHeaderIn.uFMTLen;
            oHeaderOut.uFormatTag = oHeaderIn.uFormatTag;
            oHeaderOut.nChannels = oHeaderIn.nChannels;
            oHeaderOut.uScanRate = (uint) iScanRateOut;
            oHeaderOut.nBitsPerSample = oHeaderIn.nBitsPerSample;
            oHeaderOut.nBytesPerSample = oHeaderIn.nBytesPerSample;
            oHeaderOut.uBlockAlign = oHeaderIn.uBlockAlign;
            oHeaderOut.sData4 = oHeaderIn.sData4;
            oHeaderOut.lNumerOfSamples = adYValuesOut.Length;
            oHeaderOut.uDataLength = ((uint) oHeaderOut.lNumerOfSamples) * oHeaderOut.nChannels * oHeaderOut.nBytesPerSample;
            oHeaderOut.dScanRate = iScanRateOut;
            oHeaderOut.uBytesPerSecond = (oHeaderOut.nChannels * oHeaderOut.uScanRate) * oHeaderOut.nBytesPerSample;
            oHeaderOut.uFileLength = (uint) (oHeaderOut.uDataLength + oHeaderIn.lHeaderLength);
            oHeaderOut.lHeaderLength = oHeaderIn.lHeaderLength;
            oHeaderOut.lDataLength = oHeaderOut.uDataLength;
            oWaveMgrOut.WaveData = new int[adYValuesOut.Length];
            // Assigned back so the edits reach oWaveMgrOut even if WaveHeader is a value type.
            oWaveMgrOut.WaveHeaderData = oHeaderOut;
            index = 0;
            while (index < adYValuesOut.Length)
            {
                // Convert.ToInt32 rounds to the nearest integer, with ties to even, and throws
                // OverflowException outside the int range. No clipping to the bit depth is done
                // here.
                oWaveMgrOut.WaveData[index] = Convert.ToInt32(adYValuesOut[index]);
                index++;
            }
            return oWaveMgrOut;
        }

        /// <summary>
        /// Array version of the tick mapping: knots come from the caller, and each interval uses
        /// its own adH. The length product is taken in long, so (n-1)*iScanRateOut cannot overflow
        /// int before the division. The last output is set before the length check, so a single
        /// input still yields its value in the only slot.
        /// </summary>
        public static void TrasformScanRate(int iScanRateIn, int iScanRateOut, double[] adXValuesIn, double[] adYValuesIn, out double[] adXValuesOut, out double[] adYValuesOut)
        {
            double dToRight;
            long sCM = Utilities.GetSCM(iScanRateIn, iScanRateOut);
            long lTicksOut = sCM / iScanRateOut;
            int iTicksIn = (int) (sCM / iScanRateIn);
            int iLengthIn = adXValuesIn.Length;
            int length = ((int) ((((long) (adXValuesIn.Length - 1)) * iScanRateOut) / iScanRateIn)) + 1;
            adXValuesOut = new double[length];
            adYValuesOut = new double[length];
            adXValuesOut[length - 1] = adXValuesIn[adYValuesIn.Length - 1];
            adYValuesOut[length - 1] = adYValuesIn[adYValuesIn.Length - 1];
            double[] adH;
            double[] adSecondDerivatives;
            double dFromLeft = 0.0;
            int index = 1;
            if (iLengthIn <= 1)
            {
                return;
            }
            adXValuesOut[0] = adXValuesIn[0];
            adYValuesOut[0] = adYValuesIn[0];
            getArrayComputingValues(adXValuesIn, adYValuesIn, out adSecondDerivatives, out adH);
            dFromLeft = 0.0;
            int iKnot = 0;
            int iTickOffset = 0;
            while (index < length)
            {
                // lTicksOut is long, so the tick position lTicksOut*index is also computed in
                // long.
                iKnot = ((int) ((lTicksOut * index) / iTicksIn)) + 1;
                iTickOffset = (int) ((lTicksOut * index) % iTicksIn);
                try
                {
                    dFromLeft = (adH[iKnot] * iTickOffset) / iTicksIn;
                    dToRight = adH[iKnot] - dFromLeft;
                    adYValuesOut[index] = (((((-adSecondDerivatives[iKnot - 1] / 6.0) * ((dToRight + adH[iKnot]) * dFromLeft)) + adYValuesIn[iKnot - 1]) * dToRight) + (((((-adSecondDerivatives[iKnot] / 6.0) * (dFromLeft + adH[iKnot])) * dToRight) + adYValuesIn[iKnot]) * dFromLeft)) / adH[iKnot];
                    adXValuesOut[index] = adXValuesIn[iKnot - 1] + dFromLeft;
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.Message + " x1={0} y1={1}", adXValuesOut[index], adYValuesOut[index]);
                }
                index++;
            }
        }

        /// <summary>
        /// Uniform version: inputs are dDeltaXIn apart starting at dXValueStart, and output X
        /// values are generated directly as start + index*dDeltaXOut instead of being taken from
        /// the knots. For example, 0.01 at rates 100 to 150 gives dDeltaXOut = 0.01*100/150, about
        /// 0.00667.
        /// </summary>
        public static void TrasformScanRate(int iScanRateIn, int iScanRateOut, double[] adYValuesIn, double dXValueStart, double dDeltaXIn, out double[] adXValuesOut, out double[] adYValuesOut)
        {
            double dToRight;
            long sCM = Utilities.GetSCM(iScanRateIn, iScanRateOut);
            long lTicksOut = sCM / iScanRateOut;
            int iTicksIn = (int) (sCM / iScanRateIn);
            int iLengthIn = adYValuesIn.Length;
            int length = ((int) ((((long) (adYValuesIn.Length - 1)) * iScanRateOut) / iScanRateIn)) + 1;
            adXValuesOut = new double[length];
            adYValuesOut = new double[length];
            double dDeltaXOut = (dDeltaXIn * iScanRateIn) / iScanRateOut;
            adXValuesOut[length - 1] = ((length - 1) * dDeltaXOut) + dXValueStart;
            adYValuesOut[length - 1] = adYValuesIn[adYValuesIn.Length - 1];
            double[] adSecondDerivatives;
            double dH;
            double dFromLeft = 0.0;
            int index = 1;
            if (iLengthIn <= 1)
            {
                return;
            }
            adXValuesOut[0] = dXValueStart;
            adYValuesOut[0] = adYValuesIn[0];
            getArrayComputingValues(dDeltaXIn, adYValuesIn, out adSecondDerivatives, out dH);
            dFromLeft = 0.0;
            int iKnot = 0;
            int iTickOffset = 0;
            // Unlike the other overloads, a single try encloses the whole loop. The first
            // exception therefore ends the resampling, and the remaining slots stay 0 except the
            // last one, which was set above.
            try
            {
                while (true)
                {
                    if (index >= length)
                    {
                        return;
                    }
                    iKnot = ((int) ((lTicksOut * index) / iTicksIn)) + 1;
                    iTickOffset = (int) ((lTicksOut * index) % iTicksIn);
                    dFromLeft = (dH * iTickOffset) / iTicksIn;
                    dToRight = dH - dFromLeft;
                    adYValuesOut[index] = (((((-adSecondDerivatives[iKnot - 1] / 6.0) * ((dToRight + dH) * dFromLeft)) + adYValuesIn[iKnot - 1]) * dToRight) + (((((-adSecondDerivatives[iKnot] / 6.0) * (dFromLeft + dH)) * dToRight) + adYValuesIn[iKnot]) * dFromLeft)) / dH;
                    adXValuesOut[index] = (index * dDeltaXOut) + dXValueStart;
                    index++;
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message + " x1={0} y1={1}", adXValuesOut[index], adYValuesOut[index]);
            }
        }

        /// <summary>
        /// Uniform setup: a[i] starts as the change of slope at knot i, (y[i+1]-2y[i]+y[i-1])/h,
        /// and is replaced by the second derivative after solving. The matrix has 2h/3 on the
        /// diagonal and h/6 beside it. a[0] and a[length-1] stay 0, which gives natural end
        /// conditions. With two or fewer values, nothing is solved and every second derivative is
        /// 0, which reduces the evaluation to straight lines.
        /// </summary>
        private static void getArrayComputingValues(double dDeltaX, double[] yCoords, out double[] a, out double h)
        {
            int length = yCoords.Length;
            a = new double[length];
            h = dDeltaX;
            double dDiag = (2.0 * h) / 3.0;
            double dOffDiag = h / 6.0;
            if (length > 2)
            {
                for (int i = 1; i <= (length - 2); i++)
                {
                    a[i] = ((yCoords[i + 1] - yCoords[i]) / h) - ((yCoords[i] - yCoords[i - 1]) / h);
                }
                solveTridiag(dOffDiag, dDiag, ref a, length - 2);
            }
        }

        /// <summary>
        /// Non-uniform setup: row j has h[j]/6, (h[j]+h[j+1])/3 and h[j+1]/6, and a[j] is the slope
        /// change at knot j. The band arrays use indices 1 to length-2, with slot 0 unused, as
        /// solveTridiag expects.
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
        /// Expands constant bands into arrays for the general solver. The same value fills both
        /// off-diagonals because the uniform matrix is symmetric.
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
        /// Thomas algorithm on rows 1 to n, overwriting sub, diag and b in place. Forward
        /// elimination turns sub[i] into the multiplier and updates diag and b; back substitution
        /// then leaves the solution in b[1..n]. Both callers solve only with more than two values,
        /// so n is at least 1. For example, with n = 1 the loop is skipped and b[1] becomes
        /// b[1]/diag[1].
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
        /// Oversamples a buffer as if it continued into its own first
        /// nAnzahlWerteBufferUeberschneidung values. Those values are appended before the spline is
        /// built, so the curve near the end is shaped by them. The result has exactly length*rate
        /// values. For example, 4 inputs at rate 3 give 12 values: indices 1 to 9 from intervals 1
        /// to 3, and indices 10 and 11 from the last interval.
        /// </summary>
        public static double[] MakeOversampledBuffer(double[] adYValuesIN, double dDeltaXIn, int nAnzahlWerteBufferUeberschneidung, int nRateOversampling, ref double dDeltaXOut)
        {
            int iLengthIn;
            int length;
            int iKnots;
            double dFromLeft;
            int iStep;
            double[] adSecondDerivatives;
            double dH;
            double[] destinationArray = null;
            dDeltaXOut = 0.0;
            if (nRateOversampling <= 1)
            {
                MessageBox.Show("Es muss mindestens 1 Wert eingefügt werden");
                return destinationArray;
            }
            iLengthIn = adYValuesIN.Length;
            length = iLengthIn * nRateOversampling;
            destinationArray = new double[length];
            dDeltaXOut = dDeltaXIn / nRateOversampling;
            iKnots = iLengthIn + 1;
            // The appended values wrap to the start of adYValuesIN, so their count may not exceed
            // its length. At least one is needed for the last interval; with none, index iKnots-1
            // is out of range, the catch only logs, and those slots stay 0.
            double[] sourceArray = new double[adYValuesIN.Length + nAnzahlWerteBufferUeberschneidung];
            adYValuesIN.CopyTo(sourceArray, 0);
            for (int i = adYValuesIN.Length; i < sourceArray.Length; i++)
            {
                sourceArray[i] = adYValuesIN[i - adYValuesIN.Length];
            }
            if (iKnots > 1)
            {
                destinationArray[0] = adYValuesIN[0];
                getArrayComputingValues(dDeltaXIn, sourceArray, out adSecondDerivatives, out dH);
                int index = 1;
                int iSteps = nRateOversampling;
                int iKnot = 1;
                // Covers knots 1 to iLengthIn-1, writing nRateOversampling values per interval.
                while (iKnot < (iKnots - 1))
                {
                    iStep = 1;
                    while (true)
                    {
                        if (iStep > iSteps)
                        {
                            iKnot++;
                            break;
                        }
                        try
                        {
                            dFromLeft = (dH * iStep) / nRateOversampling;
                            double dToRight = dH - dFromLeft;
                            destinationArray[index] = (((((-adSecondDerivatives[iKnot - 1] / 6.0) * (dToRight + dH)) * dFromLeft) + sourceArray[iKnot - 1]) * dToRight) + (((((-adSecondDerivatives[iKnot] / 6.0) * (dFromLeft + dH)) * dToRight) + sourceArray[iKnot]) * dFromLeft);
                            destinationArray[index] /= dH;
                        }
                        catch (Exception exception)
                        {
                            Console.WriteLine(exception.Message + "y1={0}", destinationArray[index]);
                        }
                        index++;
                        iStep++;
                    }
                }
                // The last interval runs one step short, because its final point would be
                // sourceArray[iLengthIn], the wrapped first input.
                iSteps--;
                iKnot = iKnots - 1;
                iStep = 1;
                while (iStep <= iSteps)
                {
                    try
                    {
                        dFromLeft = (dH * iStep) / nRateOversampling;
                        double dToRight = dH - dFromLeft;
                        destinationArray[index] = (((((-adSecondDerivatives[iKnot - 1] / 6.0) * (dToRight + dH)) * dFromLeft) + sourceArray[iKnot - 1]) * dToRight) + (((((-adSecondDerivatives[iKnot] / 6.0) * (dFromLeft + dH)) * dToRight) + sourceArray[iKnot]) * dFromLeft);
                        destinationArray[index] /= dH;
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(exception.Message + "y1={0}", destinationArray[index]);
                    }
                    index++;
                    iStep++;
                }
            }
            return destinationArray;
        }
    }
}
