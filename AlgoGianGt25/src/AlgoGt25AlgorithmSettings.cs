using AlgoApi;
using DorvaTix;

namespace AlgoGianGt25
{
    /// <summary>
    /// Per-device settings passed to every operation; Ref gives the operations access back to the
    /// driver, for example OtpDataFlags.
    /// </summary>
    public class AlgoGt25AlgorithmSettings : StdSpiAlgorithmSettings
    {
        public AlgoGt25 Ref;

        // Status Register Default Value. By default, all bits will set to fixed 0.
        public byte[] Gt25StatusRegisterDefault;

        // Status Register Mask
        public byte[] Gt25StatusRegisterMask;

        public AlgoGt25AlgorithmSettings(AlgoGt25 classRef)
        {
            Ref = classRef;
            // Both arrays hold a byte for each of status registers 1-3 and start at zero; Init does
            // not fill them in.
            Gt25StatusRegisterDefault = new byte[3];
            Gt25StatusRegisterMask = new byte[3];
        }
    }
}
