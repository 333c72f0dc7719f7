/*
 * Abstract base for job steps. It keeps the FPGA API and the typed settings it is given, and it
 * starts every step enabled. It supplies defaults, so a subclass must write only Name and Run.
 * Validate and Test return false without adding anything to the error collection. The byte and
 * string exchange members all return null.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace DorvaTix.StdOperations
{
    /// <summary>
    /// The members every job step has; a step sets its name and behaviour, and keeps the socket
    /// driver and the part's settings it is built with.
    /// </summary>
    [Serializable]
    public abstract class StdOperation<TSettings> : IRun, IOperation where TSettings : StdSpiAlgorithmSettings
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        protected readonly IAlgoFpgaV04 _api;
        protected readonly TSettings _parms;

        protected StdOperation(IAlgoFpgaV04 api, TSettings parameters)
        {
            _api = api;
            _parms = parameters;
            Enabled = true;
        }

        public virtual bool Optional => false;

        public abstract string Name { get; }

        public virtual bool ModifiesDevice => false;

        public virtual bool RunSerial => false;

        public bool Enabled { get; set; }

        public abstract void Run();

        public virtual bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual byte[] GetData(byte[] dat)
        {
            return null;
        }

        public virtual byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Get and Put are not virtual, unlike GetData and PutData. A subclass therefore cannot
        /// override their null result; it can only hide these members.
        /// </summary>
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
