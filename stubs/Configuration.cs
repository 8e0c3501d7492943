// Replacement for the configuration library (Support.ConfigurationManagement) that src/ imports.
// Plain classes with public get/set properties, only the members src/ reads; the caller builds or
// deserializes the configuration, there is no loader.
using System.Collections.Generic;
using System.Linq;

namespace Support.ConfigurationManagement
{
    /// <summary>
    /// BLDC, Tubular and DC are the names ConfigureMotion uses for the types TestPointBuilder knows
    /// as TRM_3Phase, TRM_2Phase and PWM_1D_plusSign, so one axis passes both.
    /// </summary>
    public enum motorType
    {
        TRM_2Phase,
        TRM_3Phase,
        PWM_1D_plusSign,
        PWM_2D,
        BLDC = TRM_3Phase,
        Tubular = TRM_2Phase,
        DC = PWM_1D_plusSign
    }

    public enum EncoderType { QEP1, QEP2 }
    public enum PowerStage { eInternal, eExternal }
    public enum DigitalIOPortType { eIn, eOut }
    public enum DigitalIOPortSpeed { eNORMAL, eFAST }
    public enum InitParameterBaseCommand { SIA, SEO, SIB, SID }

    public class AxisParamterConfig
    {
        public string Name { get; set; }
        public AxisParamterConfigMainModule MainModule { get; set; }
        public AxisParamterConfigMotionController MotionController { get; set; }
        public AxisParamterConfigApplication Application { get; set; }
        public AxisParamterConfigIOModule IOModule { get; set; }
        public AxisParamterConfigI2CModule I2CModule { get; set; }
    }

    #region Main module
    public class AxisParamterConfigMainModule
    {
        public double TemperatureBoardMax { get; set; }
        public VoltageLimits VoltageLimits { get; set; }
        public double FastStopTime { get; set; }
        public AdcChannel ADCA { get; set; }
        public AdcChannel ADCB { get; set; }
        public ModulatedSpeed ModulatedSpeed { get; set; }
    }

    public class VoltageLimits
    {
        public double Min12V { get; set; }
        public double Max12V { get; set; }
        public double Min24V { get; set; }
        public double Max24V { get; set; }
    }

    public class AdcChannel
    {
        public int Channel { get; set; }
        public double Scale { get; set; }
    }

    public class ModulatedSpeed
    {
        public double ScalingFactor { get; set; }
        public double ScalingDuration { get; set; }
    }
    #endregion

    #region Motion controller
    public class AxisParamterConfigMotionController
    {
        public Motor Motor { get; set; }
        public PowerStage PowerStage { get; set; }
        public double PhaseShiftFactor { get; set; }
        public double ContouringErrorMove { get; set; }
        public double ContouringErrorHold { get; set; }
        public CurrentLimits CurrentLimits { get; set; }
        public Encoder CurrentEncoder { get; set; }
        public Encoder PositionEncoder { get; set; }
        public bool MonitorEncoderError { get; set; }
        public double PositionGain { get; set; }
        public PIDParameter PositionMoveControl { get; set; }
        public PIDParameter PositionHoldControl { get; set; }
        public PIDParameter SpeedMoveControl { get; set; }
        public PIDParameter SpeedHoldControl { get; set; }
        public PIDParameter CurrentTorqueMoveControl { get; set; }
        public PIDParameter CurrentTorqueHoldControl { get; set; }
        public PIDParameter CurrentFluxMoveControl { get; set; }
        public PIDParameter CurrentFluxHoldControl { get; set; }
        public FeedForward FeedForward { get; set; }
        public double HoldSwitchDelay { get; set; }
        public BrakeEvents BrakeEvents { get; set; }
        public InitParameter Init { get; set; }

        public string MonitorEncoderErrorString() => MonitorEncoderError ? "ON" : "OFF";
    }

    public class Motor
    {
        public motorType Type { get; set; }
        public int PolePairs { get; set; }
    }

    public class CurrentLimits
    {
        public double Continuous { get; set; }
        public double ThermalTimeConstant { get; set; }
        public double Boost { get; set; }
    }

    public class Encoder
    {
        public EncoderType Type { get; set; }
        public int Lines { get; set; }
        public bool Inverted { get; set; }
        public bool MonitorIndex { get; set; }

        /// <summary>
        /// Increments per revolution: a quadrature encoder counts four edges per line.
        /// </summary>
        public int GetResolution() => Lines * 4;
        public int GetLines() => Lines;
        public string GetDirectionString() => Inverted ? "INV" : "NORM";
        public string MonitorIndexString() => MonitorIndex ? "ON" : "OFF";
    }

    public class PIDParameter
    {
        public double Kp { get; set; }
        public double Ki { get; set; }
        public double Kd { get; set; }
        public double IntLimit { get; set; }
        public bool IntReset { get; set; }
        public double OutMaximum { get; set; }
        public double OutMinimum { get; set; }
    }

    public class FeedForward
    {
        public double Acceleration { get; set; }
        public double Speed { get; set; }
        public double Deceleration { get; set; }
    }

    public class BrakeEvents
    {
        public byte EngageEvent { get; set; }
        public byte ReleaseEvent { get; set; }
    }

    /// <summary>
    /// Holds the one rotor init option of the axis.
    /// </summary>
    public class InitParameter
    {
        public InitParameterBase Item { get; set; }
    }

    public abstract class InitParameterBase
    {
        public abstract InitParameterBaseCommand Command { get; }
    }

    public class InitParameterSIA : InitParameterBase
    {
        public override InitParameterBaseCommand Command => InitParameterBaseCommand.SIA;
        public double Speed { get; set; }
        public int Direction { get; set; } = 1;
        public double Current { get; set; }
        public double ReducedCurrent { get; set; }
        public double EncoderOffset { get; set; }
        public double HoldInitTime { get; set; }
        public double SpikeDetectionThreshold { get; set; }
        public double SEI_Speed { get; set; }
        public int SEI_Direction { get; set; } = 1;
        public double SEI_Current { get; set; }
        public double SEI_ReducedCurrent { get; set; }
        public double SEI_holdInitTime { get; set; }
    }

    public class InitParameterSEO : InitParameterBase
    {
        public override InitParameterBaseCommand Command => InitParameterBaseCommand.SEO;
        public double Speed { get; set; }
        public double Current { get; set; }
        public double ReducedCurrent { get; set; }
        public double EncoderOffset { get; set; }
        public double HoldInitTime { get; set; }
    }

    public class InitParameterSIB : InitParameterBase
    {
        public override InitParameterBaseCommand Command => InitParameterBaseCommand.SIB;
        public double Speed { get; set; }
        public double Current { get; set; }
        public double EncoderOffset { get; set; }
        public bool extendedLimits { get; set; }
    }

    public class InitParameterSID : InitParameterBase
    {
        public override InitParameterBaseCommand Command => InitParameterBaseCommand.SID;
        public double Speed { get; set; }
        public double Current { get; set; }
    }
    #endregion

    #region Application
    public class AxisParamterConfigApplication
    {
        public AccSpeed Release { get; set; }
        public double MechTransmission { get; set; }
        public int Direction { get; set; } = 1;
        public double ResetDistance { get; set; }
        public List<AccSpeed> AccSpeeds { get; set; } = new List<AccSpeed>();
        public List<ConstTorqueUseCase> ConstTorqueUseCases { get; set; } = new List<ConstTorqueUseCase>();

        /// <summary>
        /// The named entry of AccSpeeds; an unknown name throws InvalidOperationException.
        /// </summary>
        public AccSpeed GetAccSpd(string name) => AccSpeeds.First(x => x.Name == name);

        /// <summary>
        /// The named entry of ConstTorqueUseCases; an unknown name throws InvalidOperationException.
        /// </summary>
        public ConstTorqueUseCase GetConstTorqueCase(string name) => ConstTorqueUseCases.First(x => x.Name == name);
    }

    public class AccSpeed
    {
        public string Name { get; set; }
        public double Speed { get; set; }
        public double Acceleration { get; set; }
        public double Deceleration { get; set; }
    }

    public class ConstTorqueUseCase
    {
        public string Name { get; set; }
        public AccSpeed SearchMove { get; set; }
        public AccSpeed ReleaseMove { get; set; }
        public ConstTorqueParameter ConstTorqueParameter { get; set; }
    }

    public class ConstTorqueParameter
    {
        public double SearchTorque { get; set; }
        public double ReleaseTorque { get; set; }
        public double TorqueOffset { get; set; }
        public double PosOffset { get; set; }
        public double HardStopTime { get; set; }
        public double TorqueReduced { get; set; }
        public bool TorqueReducedSpecified { get; set; }
        public double TorqueReductionRampDelay { get; set; }
        public bool TorqueReductionRampDelaySpecified { get; set; }
        public double TorqueReductionRampDuration { get; set; }
        public bool TorqueReductionRampDurationSpecified { get; set; }
        /// <summary>
        /// In increments.
        /// </summary>
        public double ReleaseDistance { get; set; }
    }
    #endregion

    #region IO and I2C modules
    public class AxisParamterConfigIOModule
    {
        public Brake Brake { get; set; }
        public List<DigitalIOPort> IOPorts { get; set; }
        public List<PWMOutput> PWMOutputs { get; set; }
    }

    public class Brake
    {
        public ushort IOPort { get; set; }
        public bool InitValue { get; set; }
        public bool ActiveHigh { get; set; }
        public byte EngageEvent { get; set; }
        public byte ReleaseEvent { get; set; }
    }

    public class DigitalIOPort
    {
        public string name { get; set; }
        public DigitalIOPortType Type { get; set; }
        public int IOPort { get; set; }
        public uint DebouncingTime { get; set; }
        public DigitalIOPortSpeed Speed { get; set; }
        public bool InitValue { get; set; }
    }

    public class PWMOutput
    {
        public string name { get; set; }
        public int IOPort { get; set; }
        public uint PWMPeriod { get; set; }
        public uint DutyCycleLimit { get; set; }
        public uint maxDutyCycleTimeLimit { get; set; }
        public PIDParameter PIDParamter { get; set; }
        public uint? AnalogPort { get; set; }
        public bool AnalogPortSpecified { get; set; }
    }

    public class AxisParamterConfigI2CModule
    {
        public int ClockLow { get; set; }
        public int ClockHigh { get; set; }
        public List<I2CNode> I2CNodeList { get; set; } = new List<I2CNode>();
    }

    public class I2CNode
    {
        public string Name { get; set; }
        public int Address { get; set; }
    }
    #endregion
}
