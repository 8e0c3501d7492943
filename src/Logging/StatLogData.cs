/*
 * Collects per-step statistics: three slot measurements plus board and axis status strings. These
 * are written after the base columns as one semicolon-separated line, whose header labels the
 * slots TP1 to TP3.
 */
using System;
using System.Linq;

namespace Support.TeMotion.Logging
{
    public class StatLogData
       : MoveDataBase
    {
        #region Properties
        public StatLogMeasurement SlotOne { get; set; }
        public StatLogMeasurement SlotTwo { get; set; }
        public StatLogMeasurement SlotThree { get; set; }
        public string HardStop { get; set; }
        public string BoardTemp { get; set; }
        public string BoardVoltage12 { get; set; }
        public string BoardVoltage24 { get; set; }
        public string FilteredAdc { get; set; }
        public string Friction { get; set; }
        public string Errors { get; set; }

        #endregion

        #region Public Methods
        public StatLogData(DateTime timestamp, StepData step) : base(timestamp, step)
        {
        }

        public override string ToLine() { 
            string[] optionalStr = { HardStop, Friction, BoardTemp, BoardVoltage12, BoardVoltage24, FilteredAdc, Errors };
            // Each slot ends in a separator so the slots chain; all three must be set, and the
            // status strings follow in the same order as in CreateHeader.
            return base.ToLine() + SlotOne.ToLine() + SlotTwo.ToLine() + SlotThree.ToLine() + string.Join(";", optionalStr);
        }

        public override string CreateHeader()
        {
            string[] optionalStr = { "HardStop", "Friction", "BoardTemp", "BoardVoltage12", "BoardVoltage24", "FilteredAdc", "Errors" };
            // Slot headers use only the given TP label, yet the slot objects must exist for this
            // call to work.
            return base.CreateHeader() + SlotOne.CreateHeader("TP1") + SlotTwo.CreateHeader("TP2") + SlotThree.CreateHeader("TP3") + string.Join(";", optionalStr);
        }

        #endregion
    }
}
