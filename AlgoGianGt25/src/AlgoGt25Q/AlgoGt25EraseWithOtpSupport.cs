/*
 * Erases the main flash through AlgoGt25QxxHEraseWithOtpSupport.EraseFlash, then reads status
 * register 2 once and uses its lock bits to decide which security registers to erase. Each
 * unlocked register is erased by its own socket call and awaited before the next. The first
 * register that reports a failure ends the run with an exception, so later registers are not
 * erased.
 */
namespace AlgoGianGt25.AlgoGt25Q
{
	using System;
	using AlgoApi;
	using AlgoGianGt25.AlgoGt25QxxH;
	using DorvaTix.StdOperations;
	using ErrorCodes = AlgoFoundation.ErrorCodes;

	/// <summary>
	/// Erases the flash, then each security register n (1..count) at 0x1000 * n, skipping a
	/// register whose lock bit (status register 2, bit 2 + n) is set.
	/// </summary>
	[Serializable]
	public class AlgoGt25EraseWithOtpSupport : StdOperation<AlgoGt25AlgorithmSettings>
	{
		private readonly uint _securityRegisterCount;

		public AlgoGt25EraseWithOtpSupport(IAlgoFpgaV04 api, AlgoGt25AlgorithmSettings parameters, uint securityRegisterCount)
			: base(api, parameters)
		{
			_securityRegisterCount = securityRegisterCount;
		}

		public override string Name => "Gt25 Flash Erase";

		public override bool ModifiesDevice => true;

		public override void Run()
		{
			AlgoGt25QxxHEraseWithOtpSupport.EraseFlash(_api, _parms);

			var erase = new SQspiCommandParameters("Erase Security Register", 0x44, 1, 1, 1, 3, 0, 0, 5, 6, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);
			// Index 1 selects status register 2, because Read addresses register index + 1. The
			// byte is read once, before any register is erased.
			byte statusRegister2 = Gt25StatusRegisters.Read(_api, 1);
			for (uint n = 1; n <= _securityRegisterCount; n++)
			{
				// The lock bit moves with n: register 1 tests bit 3 (0x08), and register 3 tests
				// bit 5 (0x20).
				if ((statusRegister2 & (1 << (int)(2 + n))) != 0)
				{
					Logger.Info(" *** Security register {0} is locked, not erased", n);
					continue;
				}
				// Register 1 is at 0x1000, register 2 at 0x2000, and so on.
				uint address = 0x1000 * n;
				_api.EraseDevice(erase, 1u, (uint)_parms.OtpPageSize, address, (uint)_parms.OtpPageSize);
				// Waits for this register's erase to end, passing 20000 as the wait argument,
				// before the next register is started.
				spiApiResponse response = _api.EndVerifyData(20000);
				if (response.Fail)
					throw new ViperExceptions.ViperException(ErrorCodes.EraseDeviceFail, $" {response.ResponseString} at address 0x{address:X} ");
			}
		}
	}
}
