using System;
using AlgoApi;

namespace DorvaTix.StdOperations
{
    /// <summary>
    /// Hands the part's clock, data width and data mode to the socket driver, then powers Vcc and
    /// Vio at the nominal level of the part's I/O voltage.
    /// </summary>
    [Serializable]
    public class PowerUpOperation : StdOperation<StdSpiAlgorithmSettings>
    {
        public PowerUpOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters) : base(api, parameters)
        {
        }

        public override string Name => "Power Up";

        public override bool RunSerial => true;

        public override void Run()
        {
            _api.ClockSpeed = _parms.ClockSpeed;
            _api.DataWidth = _parms.DataWidth;
            _api.DataMode = _parms.DataMode;
            new SetSupplyNominal(_api, _parms).Run();
        }
    }

    /// <summary>
    /// Takes Vio and then Vcc down.
    /// </summary>
    [Serializable]
    public class PowerDownOperation : StdOperation<StdSpiAlgorithmSettings>
    {
        public PowerDownOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters) : base(api, parameters)
        {
        }

        public override string Name => "Power Down";

        public override bool RunSerial => true;

        public override void Run()
        {
            _api.VioPowerDown();
            _api.VccPowerDown();
        }
    }
}
