/*
 * Drives an initialised axis through the communication object. Each test checks either what the
 * call returns or the command strings the board recorded, read with Commands and TakeLast. Names
 * such as door, valve, heater and eeprom are looked up in TestConfig, so a named call and a
 * numbered call reach the same port or node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Support.ConfigurationManagement;
using Xunit;
using static Support.TeMotion.Communication.AxisCommunication;

namespace Support.TeMotion.Tests
{
    /// <summary>
    /// Jobs 10, 11, 13 and 14: digital IO, PWM, I2C and pressure sensing, on an initialised axis.
    /// </summary>
    public class PeripheralTests
    {
        [Fact]
        public void Job10_DigitalIo()
        {
            var (_, com, board) = Bench.NewAxis();
            com.Initalize();
            // The door input is configured on port 3, so setting that level makes the read by name
            // return true.
            board.InputLevels[3] = true;

            Assert.True(com.ReadDigitalInput("door"));
            Assert.False(com.ReadDigitalInput(4));
            com.SetDigitalOutput("valve", true);
            // The valve is configured on port 6, and both the named and the numbered calls set
            // that same output.
            Assert.Equal(1, board.Functions[4].Outputs[6]);
            com.SetDigitalOutput(6, false);
            Assert.Equal(0, board.Functions[4].Outputs[6]);
            com.ConfigureDigitalInput(8, 5, DigitalIOPortSpeed.eFAST);
            // Configuring input 8 sends two commands, and the second one carries the port speed.
            Assert.Equal(new[] { "CDI 8,5", "SFD 8,eFAST" }, board.Commands(4).TakeLast(2));
            Assert.Equal(GPIOFunction.eDigIn, com.ReportGPIODefinition(8));
            Assert.Equal(GPIOFunction.eDigOut, com.ReportGPIODefinition(6));
            Assert.Equal(GPIOFunction.eFree, com.ReportGPIODefinition(20));
        }

        [Fact]
        public void Job11_Pwm()
        {
            var (_, com, board) = Bench.NewAxis();
            com.Initalize();

            var port = com.ConfigureUnregulatedPWM(7, 1000, 800);
            // A fraction of 0.25 of the period 1000 is sent as 250.
            com.SetPWM(port, 0.25);
            com.SetPWM(port, 300, 50);
            // The named PWM takes its port, period, analog port and PID values from the heater
            // entry in TestConfig. That is where the CAI, APWM and APWMPID commands in the
            // expected list come from.
            var heater = com.ConfigureNamedPWM("heater");
            // Each pair in the profile is sent as its own APWMPFG command.
            com.SetPFGPWM(heater, new[] { (100, 10), (0, 20) });
            com.ResetPFGPWM(heater);

            var expected = new[]
            {
                "CPW PWM, 7,1000", "SPW PWMLIMIT, 7,800,0", "SPW PWMSET_TO, 250", "SPW PWMSET_TO, 300,50",
                "CAI 2", "CPW APWM, 7,1000,2", "SPW APWMPID, 7,1,100,-100,0.1,0,1,10", "SPW APWMLIMIT, 7,1000,0",
                "SPW APWMPFG, 100, 10", "SPW APWMPFG, 0, 20", "SPW APWMPFG_RES",
            };
            Assert.Equal(expected, board.Commands(4).TakeLast(expected.Length));
            Assert.Equal(GPIOFunction.ePWMout, com.ReportGPIODefinition(7));
            // A fraction above 1 is refused, and so are a value of 1001 and a limit of 2000, both
            // above the period of 1000.
            Assert.Throws<ArgumentOutOfRangeException>(() => com.SetPWM(port, 1.5));
            Assert.Throws<ArgumentOutOfRangeException>(() => com.SetPWM(port, 1001));
            Assert.Throws<ArgumentOutOfRangeException>(() => com.ConfigureUnregulatedPWM(7, 1000, 2000));
        }

        [Fact]
        public void Job13_I2cByAddressAndByNodeName()
        {
            var (_, com, _) = Bench.NewAxis();
            com.Initalize();

            com.WriteDataToI2C("eeprom", new byte[] { 1, 2, 3 });

            Assert.Equal(new byte[] { 1, 2 }, com.ReadDataFromI2C("eeprom", 2));
            Assert.Equal(new byte[] { 9, 0 }, com.RWDataToI2C(0x50, new byte[] { 9 }, 2));
            // eeprom is node 0x50, so calls by name and by address reach the same data. After the
            // combined call writes 9, a one-byte read gives 9.
            Assert.Equal(new byte[] { 9 }, com.ReadDataFromI2C(0x50, 1));
            // A node name that is not in the configuration throws KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => com.ReadDataFromI2C("missing", 1));
        }

        [Fact]
        public void Job14_PressureSensing()
        {
            var (_, com, board) = Bench.NewAxis();
            com.Initalize();

            com.ConfigurePLLD(40);
            Assert.Equal("RPL100,16,50,5,8", com.SendCmdPSC("RPL").Message);
            com.ConfigurePressureSense(5, 3, 0.5, 10, 41);

            // The last four commands in the Commands(8) list carry the values passed in. The same
            // 41 also appears in a STOP command in the Commands(1) list.
            Assert.Equal(new[] { "SDW 5, 3", "SEA H,41,PN,0,0", "SCC PPDN,0,H,41", "SDP 0.5, 10" }, board.Commands(8).TakeLast(4));
            Assert.Contains("SEA H,41,STOP,1,0", board.Commands(1));
        }
    }
}
