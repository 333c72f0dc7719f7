/*
 * Holds settings shared by one driver's operations: the inherited SPI settings, the owning driver,
 * the register bytes captured before clearing, per-device register defaults and masks, and the
 * selected device.
 */
using DorvaTix.StdOperations;
using AlgoFoundation;

namespace DorvaTix.SuperAlgo { 

public class SuperAlgoParameter : StdSpiAlgorithmSettings
{
    public SuperAlgo Ref;

    public byte CurrentReadRegisterValue { get; set; }
    public byte CurrentExtReadRegisterValue { get; set;}
    
    public SuperAlgoParameter(SuperAlgo classRef)
    {
        Ref = classRef;
    }

    public byte[] Mcx25RegisterDefault;
    public byte[] Mcx25RegisterMask;
    public byte[] Win25RegisterDefault;
    public byte[] Win25RegisterMask;
    public byte[] Issi25RegisterDefault;
    public byte[] Issi25RegisterMask;

    /// <summary>
    /// Starts as NoDevice, so device-specific steps, such as the Issi register clear, stay inactive
    /// until it is set.
    /// </summary>
    public SelectedDevice SelectedDevice = SelectedDevice.NoDevice;
    public bool SecurityRegisterEnabled = false;
}
}
