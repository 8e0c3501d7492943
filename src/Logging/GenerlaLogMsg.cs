/*
 * Wraps a timestamped free-text message as a log record whose line is the base columns, a
 * separator and the message.
 */
using System;

namespace Support.TeMotion.Logging
{
    public class GenerlaLogMsg
       : LogDataBase
    {
        #region Properties
        public string Msg { get; set; }
        #endregion

        #region Public Methods
        public GenerlaLogMsg(DateTime timestamp, string msg) : base(timestamp)
        {
            Msg = msg;
        }

        /// <summary>
        /// Builds a step record with zero speed, acceleration and deceleration and one repeat,
        /// labeled as a general log message.
        /// </summary>
        private static StepData PrepStepdata()
        {
            var stepData = new StepData(0, 0, 0, 1)
            {
                StepName = "general",
                UseCase = "log message",
            };
            return stepData;
        }
        public override string ToLine()
        {
            return base.ToLine() + ";" + Msg;
        }
        #endregion
    }
}
