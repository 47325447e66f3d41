/*
 * Base for analysing classes. It holds the error logger passed in and two optional callbacks that
 * subclasses can invoke: one for progress text with a value during a calculation, and one after an
 * analysis finishes.
 */
using System;

using EVDANO.FrameworkBase;

namespace EVDANO.FrequencyAnalysis
{
    /// <summary>
    /// Base class to all analysing classes.
    /// </summary>
    public class AnalyseBase
    {
        protected ErrorLogger m_oErrorLogger;

        public AnalyseBase(ErrorLogger oErrorLogger)
        {
            m_oErrorLogger = oErrorLogger;
        }

        /// <summary>
        /// Signature for progress callbacks, carrying a text and an integer value.
        /// </summary>
        public delegate void WhileCalculatingDelegate(String sText, int iValue);

        private WhileCalculatingDelegate m_oWhileCalculatingDelegate;

        public WhileCalculatingDelegate WhileCalculatingDelegateProp
        {
            get { return m_oWhileCalculatingDelegate; }
            set { m_oWhileCalculatingDelegate = value; }
        }

        /// <summary>
        /// Signature for the callback run once an analysis has finished.
        /// </summary>
        public delegate void AfterFinishAnalyseDelegate();

        private AfterFinishAnalyseDelegate m_oAfterFinishAnalyseDelegate;

        public AfterFinishAnalyseDelegate AfterFinishAnalyseDelegateProp
        {
            get { return m_oAfterFinishAnalyseDelegate; }
            set { m_oAfterFinishAnalyseDelegate = value; }
        }

        /// <summary>
        /// Lets the calculation stop after the current step
        /// </summary>
        public virtual void StopAnalyse()
        {
        }
    }
}
