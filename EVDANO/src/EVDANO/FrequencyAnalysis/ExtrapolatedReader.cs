namespace EVDANO.FrequencyAnalysis
{
    /// <summary>
    /// Interpoliert Daten wenn nur wenige Datenpunkte vorhanden sind.
    /// Baut auch eine vorhandene Rampe am Anfang ein.
    /// </summary>
    public class ExtrapolatedReader
    {
        protected int[] m_aiData;
        protected double[] m_adData;
        protected uint m_nRampDuration = 0;
        protected uint m_nInterpolationFactor = 1;
        protected uint m_nInterpolationCount = 0;
        protected uint m_nPos = 0;
        protected double m_dLastVal = 0;
        protected double m_dActualVal = 0;
        protected int m_iLeseIndex = 0;

        public ExtrapolatedReader(int[] aiData, uint nInterpolationFactor, uint nRampDuration, int iLastValue)
        {
            this.m_nInterpolationFactor = nInterpolationFactor;
            this.m_nRampDuration = nRampDuration;
            this.m_aiData = aiData;
            this.m_adData = null;
            this.m_iLeseIndex = 0;
            m_dActualVal = iLastValue;
        }

        public ExtrapolatedReader(double[] adData, uint nInterpolationFactor, uint nRampDuration, double dLastValue)
        {
            this.m_nInterpolationFactor = nInterpolationFactor;
            this.m_nRampDuration = nRampDuration;
            this.m_aiData = null;
            this.m_adData = adData;
            this.m_iLeseIndex = 0;
            m_dActualVal = dLastValue;
        }

        /// <summary>
        /// liefert den aktuellen datenpunkt zurück als double wert.
        /// </summary>
        public double GetDoubleVal()
        {
            if (m_nInterpolationCount == m_nInterpolationFactor) m_nInterpolationCount = 0;
            if (m_nInterpolationCount == 0)
            {
                m_dLastVal = m_dActualVal;
                if ( m_aiData != null)
                m_dActualVal = m_aiData[m_iLeseIndex++];
                else
                m_dActualVal = m_adData[m_iLeseIndex++];
                if (m_nPos < m_nRampDuration)
                    m_dActualVal *= (double)m_nPos / (double)m_nRampDuration;
            }
            m_nPos++;
            if (m_nInterpolationFactor == 1)
                return m_dActualVal;
            else
                return m_dLastVal + (m_dActualVal - m_dLastVal) * m_nInterpolationCount++ / m_nInterpolationFactor;
        }
    }
}
