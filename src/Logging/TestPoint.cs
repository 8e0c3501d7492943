/*
 * Describes one hardware test point: its name, number, sampling and RMS traits, which the
 * constructor looks up in fixed lists. It also holds inversion flags that callers set through
 * chainable setters. NeedsInversion and NeedsRmsInversion combine those flags with the move
 * direction to tell whether inversion applies to that move.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Support.TeMotion.Logging
{
    public class TestPoint
    {
        /// <summary>
        /// Enum values at or above this are rejected by the constructor.
        /// </summary>
        private static readonly short _firstAutomappedHwTestpointId = 100;

        
        private static readonly List<HwTestPoints> IntDataTypes = new List<HwTestPoints>
        {
            HwTestPoints.ePos,
            HwTestPoints.ePosError,
            HwTestPoints.eRefPos,
            HwTestPoints.eInitSegNum,
            HwTestPoints.eTemperature,
            HwTestPoints.eVoltage12,
            HwTestPoints.eVoltage24
        };

        private static readonly List<HwTestPoints> SlowSamplingTestPoints = new List<HwTestPoints>
        {
            HwTestPoints.ePos,
            HwTestPoints.ePosError,
            HwTestPoints.eFOCSpeed,
            HwTestPoints.eRefPos,
            HwTestPoints.eRefSpd,
            HwTestPoints.eRefAcc,
            HwTestPoints.eEncRefOffsBLDC,
            HwTestPoints.ePosCntrErr,
            HwTestPoints.ePosCntrUp,
            HwTestPoints.ePosCntrUi,
            HwTestPoints.ePosCntrUd,
            HwTestPoints.ePosCntrOut,
            HwTestPoints.ePosffCntrOut,
            HwTestPoints.eInitErr,
            HwTestPoints.eInitErrIIR,
            HwTestPoints.eInitSegErr,
            HwTestPoints.eInitSegNum,
            HwTestPoints.eTemperature,
            HwTestPoints.eVoltage12,
            HwTestPoints.eVoltage24
        };

        private static readonly List<HwTestPoints> NoRmsTestPoints = new List<HwTestPoints>
        {
            HwTestPoints.eTemperature,
            HwTestPoints.eVoltage12,
            HwTestPoints.eVoltage24
        };

        public string Name { get; private set; }
        public int Number { get; private set; }
        public bool IsIntDataType { get; private set; }

        public bool SlowSampling { get; private set; }
        public bool SupportsRms { get; private set; }
        public bool InvertRms { get; private set; } = false;

        /// <summary>
        /// Unlike the other flags, these have public setters as well as the chainable Set methods,
        /// and they default to not inverted and direction dependent.
        /// </summary>
        public bool Inverted { get; set; } = false;
        public bool DirectionDependent { get; set; } = true;

        public TestPoint(HwTestPoints tp)
        {
            if (!((int)tp < _firstAutomappedHwTestpointId))
                throw new ArgumentException($"unsupported hardware test point with id {(int)tp}", nameof(tp));
            Name = tp.ToString();
            Number = (int)tp;
            IsIntDataType = IntDataTypes.Contains(tp);
            SlowSampling = SlowSamplingTestPoints.Contains(tp);
            // Temperature and the two supply voltages are the only test points without RMS
            // support.
            SupportsRms = !NoRmsTestPoints.Contains(tp);
        }

        public TestPoint SetInvertRms(bool invertRms)
        {
            InvertRms = invertRms;
            return this;
        }

        public TestPoint SetInverted(bool inverted)
        {
            Inverted = inverted;
            return this;
        }

        public TestPoint SetDirectionDependent(bool directionDependent)
        {
            DirectionDependent = directionDependent;
            return this;
        }

        /// <summary>
        /// True when Inverted differs from the direction term: with Inverted and DirectionDependent
        /// both true, a negative move gives false and a positive move gives true.
        /// </summary>
        public bool NeedsInversion(bool negativeMove) => !(Inverted == DirectionBasedInversion(negativeMove));

        /// <summary>
        /// RMS inversion applies only when InvertRms is set and the general inversion rule also
        /// applies.
        /// </summary>
        public bool NeedsRmsInversion(bool negativeMove) => InvertRms && NeedsInversion(negativeMove);

        /// <summary>
        /// A direction-independent point never depends on move direction, so only Inverted decides.
        /// </summary>
        private bool DirectionBasedInversion(bool negativeMove) => (DirectionDependent & negativeMove);

    };
}
