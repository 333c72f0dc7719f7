/*
 * Sets up a memory region sized in OTP pages, whose write, read, verify and blank-check operations
 * all share one API handle, one set of settings, the region name and the page offset.
 */
using AlgoApi;
using DataIO.Viper.DriverBase.Driver;
using System.Collections.Generic;

namespace AlgoGianGt25
{
    public class AlgoGt25SecurityRegister : MemoryRegionV4
    {
        public AlgoGt25SecurityRegister(string name, long otpPages, IDictionary<string, string> regionFeature, IAlgoFpgaV04 apiV04, AlgoGt25AlgorithmSettings parameters, 
            SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand, uint memPageOffset)
            : base(name, otpPages, parameters.OtpPageSize, 0, byte.MaxValue, parameters.OtpPageSize, false, 0, regionFeature)
        {
            Operations.Add(new SecRegWriteOperation(apiV04, parameters, writeCommand, name, memPageOffset));
            Operations.Add(new SecRegReadOperation(apiV04, parameters, readCommand, name, memPageOffset));
            // Verify is built with readCommand, not writeCommand, as is the blank check below.
            Operations.Add(new SecRegVerifyOperation(apiV04, parameters, readCommand, name, memPageOffset));

            BlankCheckOperation.Add(new SecRegBlankCheckOperation(apiV04, parameters, readCommand, name, memPageOffset));
        }
    }
}
