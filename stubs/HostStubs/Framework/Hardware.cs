// Stand-in for the host framework's hardware interfaces (namespace DataIO.Viper.DriverInterface.Driver):
// what the socket driver sees of the programmer's DUT position. Not the host's code.
using System.Collections.Generic;

namespace DataIO.Viper.DriverInterface.Driver
{
    public enum DutState
    {
        Idle,
        Busy,
        Passed,
        Failed,
    }

    public interface IRegister
    {
        uint Read();
        void Write(uint value);
        void WriteBitMask(uint value, int startBit, int bitCount);
    }

    public interface IHardware
    {
        IRegister GetRegister(int index);
    }

    public interface IDut
    {
        int Id { get; }
    }

    public interface IPinResource
    {
        string PinName { get; }
        void SetPin(IDut dut, IHardwareControl control, bool value);
        bool ReadPin(IDut dut, IHardwareControl control);
    }

    public interface IHardwareControl
    {
        List<IPinResource> PinResources { get; }
        /// <summary>Returns the pins of the list that failed the check.</summary>
        List<IPinResource> DutContinuityCheck(IDut dut, List<IPinResource> pins);
        void SetDutDisplay(IDut dut, DutState state);
        bool IsDutEmpty(IDut dut);
        void VccPowerUp(IDut dut, float volts);
        void VioPowerUp(IDut dut, float volts);
        void VccPowerDown(IDut dut);
        void VioPowerDown(IDut dut);
        void SetOCLimits(int mAVccLimit, int mAVioLimit);
    }

    public interface IDutData
    {
        /// <summary>Hands out the bytes of the last read the socket ran.</summary>
        void ReadFromDut(int dutId, byte[] data);
        /// <summary>Loads the target data that program and verify operations work from.</summary>
        void WriteToDuts(int[] dutIds, byte[] data, int length);
    }
}

namespace DataIO.Viper.Fpga
{
    using System.IO;
    using DataIO.Viper.DriverInterface.Driver;

    public interface IDutFpga
    {
        Stream FpgaBitStream { get; }
        void InitDut(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData dutData);
    }

    public interface IDutDeviceInSocketTests
    {
        /// <summary>True when a pin failed.</summary>
        bool DoContinuityTest();
        /// <summary>True when the socket is empty.</summary>
        bool DoEmptySocketTest();
    }
}
