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
            // Both arrays hold one byte and start at zero; Init does not fill them in.
            Gt25StatusRegisterDefault = new byte[1];
            // Operations index this mask at [1] and [2], which throws IndexOutOfRangeException
            // with a one-byte array.
            Gt25StatusRegisterMask = new byte[1];
        }
    }
}
