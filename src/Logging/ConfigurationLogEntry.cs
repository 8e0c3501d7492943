/*
 * Captures one axis's configuration as a row of the configuration CSV log. The constructor reads
 * limits, speeds, feed-forward values and six PID parameter sets from the Axis object and stores
 * each as text, so later changes to the axis don't alter the entry. ToLine and CreateHeader build
 * the row and its matching header in the same column order. Each PID set contributes seven columns
 * whose header names are prefixed by the controller label. LogFiles writes the header only when a
 * file is new, so the two methods must stay aligned.
 */
using System;
using Support.TeMotion.ErrorHandling;
using Support.ConfigurationManagement;
using System.Linq;
using System.Collections.Generic;
using Support.Icp;
using Support.TeMotion.Logging;


namespace Support.TeMotion.Logging
{
    public class ConfigurationLogEntry : LogDataBase
    {
        public string TestName { get; }
        public string ModulName { get; }
        public string AxisName { get; }
        public string Modul_FunID { get; }
        public string FWVersion { get; }
        public string CurrentScale { get; }
        public string MaxContCurrent { get; }
        public string MaxBoostCurrent { get; }
        public string ContError { get; }
        public string ContErrorHold { get; }
        public string ReleaseSpeed { get; }
        public string ExtremeSpeed { get; }
        public string ReleaseAccel { get; }
        public string ExtremeAccel { get; }
        public string AxisRange { get; }
        public string FeedForwardAccel { get; }
        public string FeedForwardDecel { get; }
        public string FeedForwardSpeed { get; }
        public string HoldDelay { get; }
        public string LogFileName { get; }
        List<PIDData> PIDDataList { get; }
        /// <summary>
        /// Pairs a controller label with its PID parameters so one object can render both its seven
        /// header names and its seven values.
        /// </summary>
        private sealed class PIDData
        {
            public string _controllerName;
            public PIDParameter _pidData;

            public PIDData(string ControllerName, PIDParameter pidData)
            {
                _pidData = pidData;
                _controllerName = ControllerName;
            }
            public string ToLine()
            {
                string[] tmp;
                // A missing parameter set still yields seven single-space fields, so the row keeps
                // as many columns as the header.
                if (_pidData is null)
                {
                    tmp = new string[] { " ", " ", " ", " ", " ", " ", " " };
                }
                else
                {
                    tmp = new string[] { _pidData.Kp.ToString(), _pidData.Ki.ToString(), _pidData.Kd.ToString(), _pidData.IntLimit.ToString(), _pidData.IntReset.ToString(), _pidData.OutMaximum.ToString(), _pidData.OutMinimum.ToString() };
                }
                return string.Join(";", tmp);
            }
            public string CreateHeader()
            {
                string[] tmp = { "Kp", "Ki", "Kd", "IntLimit", "IntReset", "OutMaximum", "OutMinimum" };
                // Header names are the label joined to each parameter name, e.g. PositionMove
                // gives PositionMoveKp through PositionMoveOutMinimum.
                return string.Join(";", tmp.Select(x => _controllerName + x));
            }
        }
        /// <summary>
        /// ax and its nested configuration sections are dereferenced here without null checks.
        /// </summary>
        public ConfigurationLogEntry(DateTime timestamp, string testName, string logFileName, Axis ax, string fwVer, string axRange) : base(timestamp)
        {
            TestName = testName;
            // Always empty; the column is kept so the row layout matches the header.
            ModulName = "";
            AxisName = ax.AxisConfig.Name;
            // Joined as module:function, e.g. ModuleID 3 and FunctionID 1 give 3:1.
            Modul_FunID = String.Format("{0}:{1}", ax.ModuleID, ax.FunctionID);
            FWVersion = fwVer;
            ReleaseSpeed = ax.AxisConfig.Application.Release.Speed.ToString();
            ReleaseAccel = ax.AxisConfig.Application.Release.Acceleration.ToString();
            ExtremeSpeed = ax.AxisConfig.Application.GetAccSpd("Extreme").Speed.ToString();
            ExtremeAccel = ax.AxisConfig.Application.GetAccSpd("Extreme").Acceleration.ToString();
            AxisRange = axRange;
            CurrentScale = ax.AxisConfig.MainModule.ADCA.Scale.ToString();
            MaxBoostCurrent = ax.AxisConfig.MotionController.CurrentLimits.Boost.ToString();
            MaxContCurrent = ax.AxisConfig.MotionController.CurrentLimits.Continuous.ToString();
            ContError = ax.AxisConfig.MotionController.ContouringErrorMove.ToString();
            ContErrorHold = ax.AxisConfig.MotionController.ContouringErrorHold.ToString();

            var motionController = ax.AxisConfig.MotionController;
            FeedForwardAccel = motionController.FeedForward.Acceleration.ToString();
            FeedForwardDecel = motionController.FeedForward.Deceleration.ToString();
            FeedForwardSpeed = motionController.FeedForward.Speed.ToString();
            HoldDelay = motionController.HoldSwitchDelay.ToString();
            LogFileName = logFileName;

            // The order of this list fixes the order of the PID column groups in both ToLine and
            // CreateHeader.
            PIDDataList = new List<PIDData>
            {
                new PIDData("PositionMove",ax.AxisConfig.MotionController.PositionMoveControl),
                new PIDData("PositionHold",ax.AxisConfig.MotionController.PositionHoldControl),
                new PIDData("SpeedMove",ax.AxisConfig.MotionController.SpeedMoveControl),
                new PIDData("SpeedHold",ax.AxisConfig.MotionController.SpeedHoldControl),
                new PIDData("CurrentMove",ax.AxisConfig.MotionController.CurrentTorqueMoveControl),
                new PIDData("CurrentHold",ax.AxisConfig.MotionController.CurrentTorqueHoldControl),
            };
        }

        public override string ToLine()
        {
            // Twenty-two base fields in the same order as the names in CreateHeader; reordering
            // one array without the other shifts every later column.
            var baseData = new[] { Date, Time, TestName, ModulName, AxisName, Modul_FunID, FWVersion, CurrentScale, MaxBoostCurrent, MaxContCurrent, ContError, ContErrorHold, ReleaseSpeed, ReleaseAccel, ExtremeSpeed, ExtremeAccel, AxisRange, FeedForwardAccel, FeedForwardDecel, FeedForwardSpeed, HoldDelay, LogFileName };
            var pidItem = PIDDataList.Select(x => x.ToLine());
            // Each PID group string already contains its own semicolons, so joining yields 22 + 6
            // × 7 = 64 fields; the appended empty string leaves the row ending in a semicolon.
            return string.Join(";", baseData.Concat(pidItem).Append(string.Empty));
        }
        public override string CreateHeader()
        {
            var baseData = new[] { "Date", "Time", "TestName", "ModulName", "AxisName", "Modul_FunID", "FWVersion", "CurrentScale", "MaxBoostCurrent", "MaxContCurrent", "ContError", "ContErrorHold", "ReleaseSpeed", "ReleaseAccel", "ExtremeSpeed", "ExtremeAccel", "AxisRange", "FeedForwardAccel", "FeedForwardDecel", "FeedForwardSpeed", "HoldDelay", "LogFileName" };
            var pidItem = PIDDataList.Select(x => x.CreateHeader());

            return string.Join(";", baseData.Concat(pidItem).Append(string.Empty));
        }
    }
}
