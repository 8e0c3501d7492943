/*
 * Runs tests on plain objects, with no Bench or board involved. They cover an Axis built straight
 * from TestConfig, the static GPIO map, the error-code lookup, TestPointBuilder for BLDC and DC
 * motors, and EventNumberGenerator. Each test builds its own objects, so no state passes between
 * tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Support.ConfigurationManagement;
using Support.TeMotion.Communication;
using Support.TeMotion.ErrorHandling;
using Support.TeMotion.Logging;
using Xunit;

namespace Support.TeMotion.Tests
{
    /// <summary>
    /// The jobs that need no board: axis description, GPIO map, error codes, test points and
    /// event numbers.
    /// </summary>
    public class OfflineTests
    {
        [Fact]
        public void Job3_AxisKeepsLoggersInSlotOrderAndConvertsUnits()
        {
            var axis = new Axis(3, 1, TestConfig.Axis());
            Assert.Empty(axis.PointLoggers);

            // Loggers are added in the order Third then First, yet PointLoggers lists them by slot
            // number as 1 then 3. The stat logger is kept in its own list.
            axis.ConfigurePointLogger(LogModuleId.Third, HwTestPoints.ePos)
                .ConfigurePointLogger(LogModuleId.First, HwTestPoints.ePosError)
                .ConfigureStatLogger(LogModuleId.Second, HwTestPoints.eTemperature, false);

            Assert.Equal(new short[] { 1, 3 }, axis.PointLoggers.Select(x => x.IdNumber));
            Assert.Equal("eTemperature", axis.StatLoggers.Single().TestPoint.Name);
            // 10 units at 100 increments per unit give 1000. The round trip through increments
            // returns 2.5 to nine decimal places.
            Assert.Equal(1000, axis.MechUnit2Inc(10));
            Assert.Equal(2.5, axis.Inc2MechUnit(axis.MechUnit2Inc(2.5)), 9);
            Assert.Equal(100, new StepData(axis).Speed);
            // Slot None is refused with an ArgumentException.
            Assert.Throws<ArgumentException>(() => axis.ConfigureStatLogger(LogModuleId.None, HwTestPoints.ePos));
        }

        [Fact]
        public void Job12_GpioMapGoesBothWaysOverTheGpioRegion()
        {
            // 17 maps to itself and 44 survives the round trip. 45 lies outside the map, so the
            // lookup throws.
            Assert.Equal(17, AxisCommunication.uCId_to_GPIO(17));
            Assert.Equal(44, AxisCommunication.GPIO_to_uCId(AxisCommunication.uCId_to_GPIO(44)));
            Assert.Throws<KeyNotFoundException>(() => AxisCommunication.uCId_to_GPIO(45));
        }

        [Fact]
        public void Job15_ErrorCodesResolveWithoutLeadingSpaces()
        {
            var error = ErrorCodes.Resolve(0x2A);
            Assert.Equal("STATE_CHANGE_REFUSED", error.Name);
            Assert.Equal("state change refused", error.Text);
            Assert.Throws<ArgumentException>(() => ErrorCodes.Resolve(99));
            Assert.Equal("unknown error code 99", ErrorCodes.ResolveToErrorText(99));
            // An exception built with a text and an error code puts the code's resolved text on a
            // second line after the given text.
            Assert.Equal("init failed\nindex search failed", new TeMotionException("init failed", 27).Message);
        }

        [Fact]
        public void Job17_FocPointsAreInvertedUnlessListedAsNonInvertedOrDirectionFree()
        {
            var foc = new TestPointBuilder(motorType.BLDC, 2);
            // With the flag false, ePos is inverted; with it true, ePos is not. With the flag
            // true, eQValue is still inverted and eTemperature is not.
            Assert.True(foc.From(HwTestPoints.ePos).NeedsInversion(false));
            Assert.False(foc.From(HwTestPoints.ePos).NeedsInversion(true));
            Assert.True(foc.From(HwTestPoints.eQValue).NeedsInversion(true));
            Assert.False(foc.From(HwTestPoints.eTemperature).NeedsInversion(true));
            // An auto-mapped point resolves to a concrete point number. The PWM one has no mapping
            // in this builder, so it throws.
            Assert.Equal((int)HwTestPoints.eFilteredAdc, foc.From(HwTestPoints.autoMappedFilteredAdc).Number);
            Assert.Throws<ArgumentException>(() => foc.From(HwTestPoints.autoMappedPWM));
        }

        [Fact]
        public void Job17_DcPointsDependOnTheSideOfTheFunction()
        {
            var sideA = new TestPointBuilder(motorType.DC, 1);
            var sideB = new TestPointBuilder(motorType.DC, 2);
            // On a DC axis the side passed to the builder flips the result. With the flag false,
            // ePos is left as it is on side 1 and inverted on side 2.
            Assert.False(sideA.From(HwTestPoints.ePos).NeedsInversion(false));
            Assert.True(sideA.From(HwTestPoints.ePos).NeedsInversion(true));
            Assert.True(sideB.From(HwTestPoints.ePos).NeedsInversion(false));
            // Auto-mapped points resolve to the side's own channel: ADC A on side 1 and PWM B on
            // side 2.
            Assert.Equal((int)HwTestPoints.eAdcA, sideA.From(HwTestPoints.autoMappedAdc).Number);
            Assert.Equal((int)HwTestPoints.ePWMB, sideB.From(HwTestPoints.autoMappedPWM).Number);
            Assert.False(sideB.From(HwTestPoints.autoMappedFilteredAdc).NeedsInversion(true));
        }

        [Fact]
        public void Job18_EventNumbersRunFromTwoTo254AndWrap()
        {
            var generator = new EventNumberGenerator();
            // The first 253 calls run from 2 to 254, so the 254th call wraps back to 2.
            var numbers = Enumerable.Range(0, 254).Select(_ => generator.Next()).ToList();
            Assert.Equal(2, numbers[0]);
            Assert.Equal(254, numbers[252]);
            Assert.Equal(2, numbers[253]);
            // Called from several threads at once, the numbers stay within the range as well.
            var shared = new EventNumberGenerator();
            var highest = new int[4];
            // Four threads each take a million numbers and keep the highest one they saw. The
            // largest of the four must still lie between 2 and 254.
            var callers = Enumerable.Range(0, 4).Select(i => new Thread(() => highest[i] = Enumerable.Range(0, 1000000).Max(_ => shared.Next()))).ToList();
            callers.ForEach(x => x.Start());
            callers.ForEach(x => x.Join());
            Assert.InRange(highest.Max(), 2, 254);
        }
    }
}
