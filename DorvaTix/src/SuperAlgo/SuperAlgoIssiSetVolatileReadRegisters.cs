/*
 * When the shared parameters select the Issi device, Run reads registers 0x61 and 0x81 with a
 * ten-unit timeout and stores their first bytes in the shared SuperAlgoParameter. It then writes
 * the clear values to 0x63 and 0x83, reads 0x61 and 0x81 back, and throws a ViperException if
 * either differs. Every other member returns a fixed value.
 */
using AlgoApi;
using DorvaTix.StdOperations;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using ViperExceptions;
using System.Collections.ObjectModel;
namespace DorvaTix.SuperAlgo { 
[Serializable]
public class SuperAlgoIssiSetVolatileReadRegisters : IRun
{
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    private IAlgoApi _api;
    private bool _enabled = true;
    private SuperAlgoParameter _parms;
    /// <summary>
    /// Byte written to 0x63 and expected back from 0x61; set only by the constructor.
    /// </summary>
    private byte _readClearValue;  // default clear value
    /// <summary>
    /// Byte written to 0x83 and expected back from 0x81.
    /// </summary>
    private byte _extReadClearValue; // default clear value

    public bool Optional => false;

    #region IOperation
    public bool Enabled { get => _enabled; set => _enabled = value; }
    public string Name => "Issi Set Volatile Read Registers";
    public bool ModifiesDevice => false;
    public bool RunSerial => true;
    #endregion

    /// <summary>
    /// Unless the caller passes other values, the clear values are 0x00 for the read register and
    /// 0xF0 for the extended one.
    /// </summary>
    public SuperAlgoIssiSetVolatileReadRegisters(IAlgoApi api, SuperAlgoParameter parameters, byte issiReadClearValue = 0b00000000, byte issiExtReadClearValue = 0b11110000)
    {
        _api = api;
        _parms = parameters;
        _readClearValue = issiReadClearValue;
        _extReadClearValue = issiExtReadClearValue;
    }

    public void Run()
    {
        // For any other selected device, Run returns without touching the device.
        if (_parms.SelectedDevice == SelectedDevice.Issi)
        {
            // Get values currently in registers
            apiResponseDetails response = _api.ReadSpecialData(0x61, 0x01, timeout: 0x0a);
            // Only the first response byte is kept, matching the one-byte length requested. The
            // value goes into the shared parameter object, so later operations holding the same
            // instance can see what the register held before it was cleared.
            _parms.CurrentReadRegisterValue = response.ResponseData[0];
            response = _api.ReadSpecialData(0x81, 0x01, timeout: 0x0a);
            _parms.CurrentExtReadRegisterValue = response.ResponseData[0];

            // read register value to clear any residual data
            var volatileReadRegister = new byte[] { 0x63 };
            var readClearData = new byte[] { _readClearValue };
            _api.WriteSpecialMemory(volatileReadRegister, readClearData, 0x0a, 0);

            // read register value to clear any residual data
            var volatileExtReadRegister = new byte[] { 0x83 };
            var extReadClearData = new byte[] { _extReadClearValue };
            _api.WriteSpecialMemory(volatileExtReadRegister, extReadClearData, 0x0a, 0);

            response = _api.ReadSpecialData(0x61, 0x01, timeout: 0x0a);

            // With the default 0x00, a read-back of 0x0F throws with "From device:0x0F - expected
            // 0x00".
            if (response.ResponseData[0] != _readClearValue)
                throw new ViperException(ErrorCodes.FailedVoltageTolerance, $" FAIL to set Read Volatile Register - From device:0x{response.ResponseData[0]:X2} - expected 0x{_readClearValue:X2}");

            response = _api.ReadSpecialData(0x81, 0x01, timeout: 0x0a);

            if (response.ResponseData[0] != _extReadClearValue)
                throw new ViperException(ErrorCodes.FailedVoltageTolerance, $" FAIL to set Ext Read Volatile Register - From device:0x{response.ResponseData[0]:X2} - expected 0x{_extReadClearValue:X2}");
        }
    }
    public bool Validate(Collection<DriverValidationError>? errors)
    {
        return false;
    }
    public virtual bool Test(Collection<DriverValidationError>? errors)
    {
        return false;
    }
    public byte[] GetData(byte[] dat)
    {
        return null;
    }
    public byte[] PutData(byte[] dat)
    {
        return null;
    }
    public string Get(string msg)
    {
        return null;
    }
    public string Put(string cmd)
    {
        return null;
    }

}
}
