/*
 * Names hardware test point signals by explicit hex codes. The codes are sparse, so code that
 * casts or loops over integers must not assume every value in the range has a name.
 */
namespace Support.TeMotion.Logging
{
    public enum HwTestPoints
    {
        /// <summary>
        /// As the zero value, ePos is what default(HwTestPoints) and any unset field of this type
        /// holds.
        /// </summary>
        ePos = 0x0000,
        ePosError = 0x0001,
        eDValue = 0x0002,
        eQValue = 0x0003,
        ePWMA = 0x0004,
        ePWMB = 0x0005,
        eAdcA = 0x0006,
        eAdcB = 0x0007,
        eTheta = 0x0008,
        /// <summary>
        /// No member has 0x0009, so (HwTestPoints)9 still casts, but Enum.IsDefined returns false
        /// and ToString gives "9".
        /// </summary>
        eFOCSpeed = 0x000A,
        eRefPos = 0x000B,
        eRefSpd = 0x000C,
        eRefAcc = 0x000D,
        ePWMC = 0x000E,
        eMechTheta = 0x000F,
        eElTheta = 0x0010,
        eEncRefOffsBLDC = 0x0011,
        eThetaActBLDC = 0x0012,
        ePosCntrErr = 0x0015,
        ePosCntrUp = 0x0016,
        ePosCntrUi = 0x0017,
        ePosCntrUd = 0x0018,
        ePosCntrOut = 0x0019,
        ePosffCntrOut = 0x001A,
        eRCTorqueFF = 0x001D,
        eICntrErr = 0x001F,
        eICntrUp = 0x0020,
        eICntrUi = 0x0021,
        eICntrUd = 0x0022,
        eICntrOut = 0x0023,
        eQCntrErr = 0x0029,
        eQCntrUp = 0x002A,
        eQCntrUi = 0x002B,
        eQCntrUd = 0x002C,
        eQCntrOut = 0x002D,
        eDCntrErr = 0x0033,
        eDCntrUp = 0x0034,
        eDCntrUi = 0x0035,
        eDCntrUd = 0x0036,
        eDCntrOut = 0x0037,
        eInitErr = 0x0047,
        eInitErrIIR = 0x0048,
        eInitSegErr = 0x0049,
        eInitSegNum = 0x004A,
        eFilteredAdc = 0x0050,
        eFilteredAdcA = 0x0051,
        eFilteredAdcB = 0x0052,
        eTemperature = 0x005B,
        eVoltage12 = 0x005C,
        eVoltage24 = 0x005D,
        /// <summary>
        /// The last three codes continue after a gap from 0x005D to 0x0065.
        /// </summary>
        autoMappedPWM = 0x0065,
        autoMappedAdc = 0x0066,
        autoMappedFilteredAdc = 0x0067
    }
}
