using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.Generic;

namespace DorvaTix.StdOperations
{
    /// <summary>
    /// Powers the part at the high verify level for the configured I/O voltage: 1.9 V for 1.8 V
    /// parts, 2.7 V for 2.5 V parts, and 3.6 V for 3.3 V parts.
    /// </summary>
    [Serializable()]
    public class SetSupplyHigh : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public float VccVoltage { get; set; }
        public float VioVoltage { get; set; }

        public bool Optional
        {
            get { return false; }
        }

        private bool _enabled = true;

        /// <summary>
        /// Once this flag is set to 'False', running the operation will exit without any processing or device comms
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Power Up - High Verify"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// If the Operation accesses Hardware, ensure that the it is not affected by concurrency. the Hardware interfaces will automatically corrupt data if 'RunSerial' is false
        /// </summary>
        public bool RunSerial
        {
            get { return true; }
        }

        private AlgoApi.IAlgoApi _api;
        private StdSpiAlgorithmSettings _parms;

        public SetSupplyHigh(IAlgoApi api, StdSpiAlgorithmSettings parameters)
        {
            _api = api;
            _parms = parameters;

            // An I/O voltage level with no matching case leaves both voltages at 0.
            switch (_parms.IoVoltage)
            {
                case VoltageLevel.V1_8:
                    VccVoltage = 1.9f;
                    VioVoltage = 1.9f;
                    break;
                case VoltageLevel.V2_5:
                    VccVoltage = 2.7f;
                    VioVoltage = 2.7f;
                    break;
                case VoltageLevel.V3_3:
                    VccVoltage = 3.6f;
                    VioVoltage = 3.6f;
                    break;
            }

        }


        public void Run()
        {
            // Vcc is raised before Vio, and both rails get the same voltage.
            _api.VccPowerUp(VccVoltage);
            _api.VioPowerUp(VioVoltage);

            Logger.Info(" ---> Set High VCC = {0}V <--- ", VccVoltage.ToString("F"));

            // Waits 5 ms for the supplies to settle before the next operation talks to the device.
            System.Threading.Thread.Sleep(5);
        }

        /// <summary>
        /// Validate that the Operation can successfully execute in its current state.
        /// </summary>
        /// <param name="errors">List of errors populated if unsuccessful</param>
        /// <returns>boolean: True if successful, False if not.</returns>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;

        }

        /// <summary>
        /// Test to determine if Operation is succeptible to an issue that requires restarting the test
        /// </summary>
        /// <param name="errors">List of errors populated if unsuccessful</param>
        /// <returns>boolean: True if successful, False if not.</returns>
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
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
