/*
 * Refuses a program job when any security register it would write is already locked. Run takes the
 * job's register choice from OtpDataFlags on the owning AlgoGt25, reads one status byte through
 * Gt25StatusRegisters.Read, and throws on the first bit set in both; it writes nothing to the
 * device. The remaining IRun members are fixed stubs.
 */
using AlgoApi;
using DataIO.Viper.DriverInterface.Driver;
using ErrorCodes = AlgoFoundation.ErrorCodes;
using DataIO.Logger;
using System;
using System.Collections.ObjectModel;

namespace AlgoGianGt25
{
    /// <summary>
    ///  Flash Start / Read / FlashStop
    ///  This operation will read the target Security Register status to make sure all the target registers supposed to be accessible are accessible
    /// </summary>
    [Serializable]
    public class AlgoGt25CheckSecurityRegisterProtection : IRun
    {
        private AlgoApi.IAlgoFpgaV04 _apiV04;
        private AlgoGt25AlgorithmSettings _parms;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public bool Optional { get { return false; } }
        public string Name { get { return "Check Security Register Protection"; } }
        public bool ModifiesDevice { get { return false; } }
        public bool RunSerial { get { return false; } }

        public bool Enabled { get; set; }

        public AlgoGt25CheckSecurityRegisterProtection(AlgoApi.IAlgoFpgaV04 apiV04, AlgoGt25AlgorithmSettings parameter)
        {
            _apiV04 = apiV04;
            _parms = parameter;
            // Starts disabled, so a flow that honors Enabled skips this check until a caller sets
            // it.
            Enabled = false;
        }

        public void Run()
        {
            byte OtpDataFlags = _parms.Ref.OtpDataFlags;
            byte statusRegister2 = Gt25StatusRegisters.Read(_apiV04, 1);

            // Tests bits 3, 4 and 5 (0x08, 0x10, 0x20) in turn, and flag bits outside these are
            // ignored. Example: flags 0x18 with status 0x10 match on the second pass and throw,
            // while flags 0x08 with status 0x10 pass all three.
            byte CheckBit = 0x08;
            for (int iBit = 0; iBit < 3; iBit++)
            {
                if ((OtpDataFlags & CheckBit) != 0)
                {
                    if ((statusRegister2 & CheckBit) != 0)
                    {
                        throw new ViperExceptions.ViperException(ErrorCodes.OtpAlreadyProtectedError, $"One or more programming enabled Security Register is already protected - Programming enabled Security Register: 0x{OtpDataFlags:X2} - LB 3-1 (Bit13-11):0x{statusRegister2:X2} ");
                    }
                }
                CheckBit <<= 1;
            }
        }

        /// <summary>
        /// Reports no validation error, and the data accessors below return null; Run is the only
        /// member that does work.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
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
