/*
 * Creates TestPoint objects whose inversion and direction settings depend on the motor type and on
 * which side, A or B, the function id selects. From sends two- and three-phase motors to the FOC
 * rules and the two PWM types to the DC rules, and throws for any other motor type. Both rule sets
 * first resolve auto-mapped values, whose enum name contains autoMapped, into concrete test
 * points.
 */
using Support.ConfigurationManagement;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Support.TeMotion.Logging
{
    public class TestPointBuilder
    {
        private motorType MotorType { get; }
        private short FunctionId { get; }
        /// <summary>
        /// A function id equal to 1 is treated as side A; any other id is side B.
        /// </summary>
        private static readonly short _sideAFunctionId = 1;

        private static readonly string _autoMapKeyword = "autoMapped";

        private static readonly List<HwTestPoints> NonInvertedTPs = new List<HwTestPoints> {
            HwTestPoints.eTemperature,
            HwTestPoints.eVoltage12,
            HwTestPoints.eVoltage24
        };
        private static readonly List<HwTestPoints> FocNonInvertedTPs = new List<HwTestPoints> {
            HwTestPoints.eFilteredAdc,
            HwTestPoints.eFilteredAdcA,
            HwTestPoints.eFilteredAdcB
        };
        /// <summary>
        /// In FOC mode these stay inverted but ignore move direction.
        /// </summary>
        private static readonly List<HwTestPoints> FocNonDirectionDependent = new List<HwTestPoints> {
            HwTestPoints.eICntrOut,
            HwTestPoints.eICntrErr,
            HwTestPoints.eICntrUp,
            HwTestPoints.eICntrUi,
            HwTestPoints.eICntrUd,
            HwTestPoints.ePosCntrUi,
            HwTestPoints.ePosffCntrOut,
            HwTestPoints.ePosCntrOut,
            HwTestPoints.eQValue,
            HwTestPoints.eAdcB,
            HwTestPoints.ePWMB
        };

        public TestPointBuilder(motorType motorType, short functionId)
        {
            MotorType = motorType;
            FunctionId = functionId;
        }

        public TestPoint From(HwTestPoints tp)
        {
            switch (MotorType)
            {
                case motorType.TRM_2Phase:
                    return BuildFocTestPoint(tp);
                case motorType.TRM_3Phase:
                    return BuildFocTestPoint(tp);
                case motorType.PWM_1D_plusSign:
                    return BuildDcTestPoint(tp);
                case motorType.PWM_2D:
                    return BuildDcTestPoint(tp);
                default:
                    throw new NotImplementedException($"unsupported motor-type: {MotorType}");
            }
        }
        private TestPoint BuildFocTestPoint(HwTestPoints tp)
        {
            // Only the filtered ADC has an auto-mapped form here; other auto-mapped values throw
            // an ArgumentException.
            if (tp.ToString().Contains(_autoMapKeyword))
            {
                switch (tp)
                {
                    case HwTestPoints.autoMappedFilteredAdc:
                        tp = HwTestPoints.eFilteredAdc;
                        break;
                    default:
                        throw new ArgumentException("unknown auto-mapped test point " + tp.ToString(), nameof(tp));
                }
            }
            TestPoint tpFoc = new TestPoint(tp);
            // There are three outcomes. The non-inverted lists give neither inversion nor
            // direction dependence. The FOC direction-independent list gives fixed inversion.
            // Every other point is inverted and direction dependent, so NeedsInversion is true
            // only for positive moves.
            if (NonInvertedTPs.Contains(tp) || FocNonInvertedTPs.Contains(tp))
                return tpFoc.SetInverted(false).SetDirectionDependent(false);
            else if (FocNonDirectionDependent.Contains(tp))
                return tpFoc.SetInverted(true).SetDirectionDependent(false);

            return tpFoc.SetInverted(true).SetDirectionDependent(true);
        }
        private TestPoint BuildDcTestPoint(HwTestPoints tp)
        {

            if (tp.ToString().Contains(_autoMapKeyword))
            {
                // Auto-mapped points return straight from the side helpers, skipping the list
                // checks below.
                switch (tp)
                {
                    case HwTestPoints.autoMappedPWM:
                        return PWM(FunctionId);
                    case HwTestPoints.autoMappedAdc:
                        return Adc(FunctionId);
                    case HwTestPoints.autoMappedFilteredAdc:
                        return FilteredAdc(FunctionId);
                    default:
                        throw new ArgumentException("unknown auto-mapped test point " + tp.ToString(), nameof(tp));
                }
            }

            TestPoint tpDc = new TestPoint(tp);
            if (NonInvertedTPs.Contains(tp))
                return tpDc.SetInverted(false).SetDirectionDependent(false);

            // DirectionDependent keeps its default of true. With function id 2 the point is
            // inverted, so NeedsInversion is true only for positive moves. On side A it is not
            // inverted, so NeedsInversion is true only for negative moves.
            return tpDc.SetInverted(!IsASide(FunctionId));
        }

        /// <summary>
        /// Side A maps to the A channel without inversion and side B to the B channel with
        /// inversion; DirectionDependent stays at its default.
        /// </summary>
        private static TestPoint PWM(short functionId)
            => IsASide(functionId) ? new TestPoint(HwTestPoints.ePWMA).SetInverted(false) : new TestPoint(HwTestPoints.ePWMB).SetInverted(true);
        private static TestPoint Adc(short functionId)
            => IsASide(functionId) ? new TestPoint(HwTestPoints.eAdcA).SetInverted(false) : new TestPoint(HwTestPoints.eAdcB).SetInverted(true);
        /// <summary>
        /// Unlike PWM and Adc, both sides here are neither inverted nor direction dependent.
        /// </summary>
        private static TestPoint FilteredAdc(short functionId)
            => IsASide(functionId) ? new TestPoint(HwTestPoints.eFilteredAdcA).SetInverted(false).SetDirectionDependent(false) : new TestPoint(HwTestPoints.eFilteredAdcB).SetInverted(false).SetDirectionDependent(false);

        private static bool IsASide(short functionId) => functionId.Equals(_sideAFunctionId);
    }
}
