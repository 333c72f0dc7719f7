/*
 * Device choices are numbered from 1, with NoDevice set apart at 0x100.
 */
namespace DorvaTix.SuperAlgo
{
    public enum SelectedDevice
    {
        Macronix = 0x0001,
        Winbond = 0x0002,
        Issi = 0x0003,

        NoDevice = 0x100,
    }
}
