namespace AlgoGianGt25.AlgoGt25Q
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;

	using AlgoApi;
	using DorvaTix;
	using DorvaTix.StdOperations;
	using AlgoFoundation;
	using DataIO.LumenX.Utilities;
	using DataIO.Viper.DriverInterface.Driver;
	using ViperExceptions;

	public class AlgoGt25Q : AlgoGt25
	{
		public AlgoGt25SecurityRegister SecurityRegister1;
		public AlgoGt25SecurityRegister SecurityRegister2;
		public AlgoGt25SecurityRegister SecurityRegister3;
		public bool StatusRegister3Enabled;
		public uint NumberOfOtpRegionPages;

		/// <summary>
		/// Algorithm Constructor.
		/// </summary>
		public AlgoGt25Q()
		{
			Name = "Giantec Gt25Q support";
			DriverFeature = "Standard Support";
			Keywords = "Serial Flash Memory";
			ReleaseStatus = DriverReleaseStatus.Released;
			AlgoTypeVersion = 1;
			Version = 0;
			AlgoFlavor = 0;
			DeviceId = 0x104EF;
			MemorySize = "16-Mbit";
			Manufacturer = ManufacturerList.Giantec;
			DeviceMenuName = "GT25Q16YB-LGLI-TR";
			PartNamesString = "GT25Q16YB-LGLI-TR,GT25Q16YB-LGLIE-TR,GT25Q16YB-LGLIH-TR";
			DevicePackage = "SO8";
			AdapterListString = "130102,330102";
			ChipId = new byte[] { 0xC4, 0x60, 0x15 };
			NumUserPages = 8192;
			NumberOfOtpRegionPages = 4;
			// The default and mask arrays hold one byte per status register, in the order register
			// 1, register 2, register 3. This matches StatusRegisterCount = 3 in Init.
			Gt25StatusRegisterDefault = new byte[] { 0x00, 0x00, 0x40 };
			Gt25StatusRegisterMask = new byte[] { 0xFC, 0x7B, 0xE3 };
			// The driver ID is derived from the device ID and the version fields, so it must be
			// computed after they are set.
			DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

			ClockSpeed = ClockFrequency.Mhz50;
			IoVoltage = VoltageLevel.V1_8;

			InitTimeoutMs = 3000;
			BusyTimeoutMs = 500;
			PageSize = 256;

			FootNotes = "Register definition: ";
			FootNotes += "\r\nStatus Register 1: S7 - S0\r\n  Bit\t\tName                                Settings\r\n   7\t\tStatus Register Protection 0        0: Disabled (Default), 1: Enabled\r\n  6-2\t\tBlock Protect Bits[4:0]             See Protected Area Table";
			// NumUserPages is set to 8192 above, so the register 2 and 3 footnotes are always
			// added for this part.
			if (NumUserPages == 8192 || NumUserPages == 16384)
			{
				FootNotes += "\r\n\r\nStatus Register 2: S15 - S8\r\n  Bit\t\tName                                Settings\r\n  14        Complement Protect bit              0: Disabled (Default), 1: Enabled \r\n  13\t\tSecurity Register Lock Bit 3        0: Unlocked, 1: Locked (OTP)\r\n  12\t\tSecurity Register Lock Bit 2        0: Unlocked, 1: Locked (OTP)\r\n  11\t\tSecurity Register Lock Bit 1        0: Unlocked, 1: Locked (OTP)\r\n   9\t\tQuad Enable                         1: Enabled Permanently";
				FootNotes += "\r\n\r\nStatus Register 3: S23 - S16\r\n  Bit\t\tName                                Settings\r\n  23        HOLD/RST                            0: HOLD(Default), 1: RESET\r\n 22-21\t\tOutput Driver Strength Bits         01: 75%, 00: 100%, 10: 50% (Default), 11: 25%\r\n 17-16\t\tDummy Configuration Bits            See dummy cycle tables";
			}

			PinResourceFilter = new[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12&SKIP", "EX18" };

			AlgoVersioning = new AlgoVersioning("spi_V04");
		}

		/// <summary>
		/// This method is part of the AlgoApi.IAlgorithm2 interface and is called
		/// by the system when an algorithm is loaded and bound to a device.
		/// </summary>
		public override void Init()
		{
			// get adapter ids from the string
			AdapterIds = (CreateAdapterListFromAdapterString(AdapterListString));

			// get part names from the string
			PartNames = (CreatePartNamesListFromPartNamesString(PartNamesString));

			// cast the IFpgaApiV01 object to the specific version being used
			FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

			// Create the commands for reading before writing these registers
			var readSecurityRegisterParams = new SQspiCommandParameters("Dual Output Fast Read", (byte)SpiCommandList.DualOutputFastRead,
																		(byte)BusWidths.SingleBit, (byte)BusWidths.SingleBit, (byte)BusWidths.DualBit,
																		(byte)AddressWidths.ThreeByte, 0, 0x8); //READ

			// The security register reads and writes in the flash region use the same write
			// parameters as the OTP registers below. The flash region reads with dual output fast
			// read.
			var programSecurityRegisterParams = new SQspiCommandParameters("Page Programming", (byte)SpiCommandList.PageProgramming, (byte)BusWidths.SingleBit,
																			(byte)BusWidths.SingleBit, (byte)BusWidths.SingleBit, (byte)AddressWidths.ThreeByte,
																			0, 0, 5, 6,
																			0xFC, 0, 0xFF); //WRITE

			// create an algorithm setting object
			Parameters = new AlgoGt25AlgorithmSettings(this)
			{
				// these are the commonly set members:
				DutId = DutId,
				PageSize = PageSize,
				OtpPageSize = PageSize,				// Override OtpPageSize to be the same as the PageSize
				NumUserPages = NumUserPages,

				ClockSpeed = ClockSpeed,
				DataWidth = DataWidth,
				DataMode = DataMode,
				IoVoltage = IoVoltage,
				InitTimeoutMs = InitTimeoutMs,
				BusyTimeoutMs = BusyTimeoutMs,
				EraseTimeoutMs = EraseTimeoutMs,

				ChipId = ChipId,
				BlankState = BlankState,
				StatusRegisterCount = 3,								// Number of status registers to read and 
				// write from this device
				Gt25StatusRegisterDefault = Gt25StatusRegisterDefault,
				Gt25StatusRegisterMask = Gt25StatusRegisterMask,
			};

			IDictionary<string, string> flashProperties = new Dictionary<string, string>();
			// 4194304 bytes is 4 MiB. With 8192 pages of 256 bytes, the 2 MiB flash fits in a
			// single subrange.
			flashProperties.Add("MaxSubRangeSize", "4194304");

			FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, flashProperties,
												 FpgaApiV04, Parameters,
												 readSecurityRegisterParams,
												 programSecurityRegisterParams);
			// Add this region to memory regions to report
			MemoryRegions.Add(FlashCrc32);

			// Create the commands for reading and writing OTP/Security Register 1
			var readOtpParams = new SQspiCommandParameters("Read/Verify Security Register", (byte)SpiCommandList.ReadSecurityRegister,
														   (byte)BusWidths.SingleBit, (byte)BusWidths.SingleBit, (byte)BusWidths.SingleBit,
														   (byte)AddressWidths.ThreeByte, 0, 0x8); //READ

			// Each security register below shares these read and write commands. The registers
			// differ only by the last argument, 0x10, 0x20 or 0x30.
			var writeOtpParams = new SQspiCommandParameters("Write Security Register", (byte)SpiCommandList.WriteSecurityRegister, (byte)BusWidths.SingleBit,
															(byte)BusWidths.SingleBit, (byte)BusWidths.SingleBit, (byte)AddressWidths.ThreeByte,
															0, 0, 5, 6, 0xFC, 0, 0xFF); //WRITE

			// All three security registers share one property dictionary, so a change made through
			// one of them is seen by all three.
			IDictionary<string, string> securityRegisterProperties = new Dictionary<string, string>();

			// OTP Security Register 1
			SecurityRegister1 = new AlgoGt25SecurityRegister("Security Register 1", NumberOfOtpRegionPages, securityRegisterProperties,
															FpgaApiV04, Parameters,
															readOtpParams, writeOtpParams, 0x10u);
			// Add this region to memory regions to report
			MemoryRegions.Add(SecurityRegister1);

			// OTP Security Register 2
			SecurityRegister2 = new AlgoGt25SecurityRegister("Security Register 2", NumberOfOtpRegionPages, securityRegisterProperties,
															FpgaApiV04, Parameters,
															readOtpParams, writeOtpParams, 0x20u);
			MemoryRegions.Add(SecurityRegister2);

			// OTP Security Register 3
			SecurityRegister3 = new AlgoGt25SecurityRegister("Security Register 3", NumberOfOtpRegionPages, securityRegisterProperties,
															FpgaApiV04, Parameters,
															readOtpParams, writeOtpParams, 0x30u);
			MemoryRegions.Add(SecurityRegister3);

			// Add operations
			PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
			PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

			PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
			PreRegionOperations.Add(new AlgoGt25CheckSecurityRegisterProtection(FpgaApiV04, Parameters));
			PreRegionOperations.Add(new AlgoGt25UniqueID(FpgaApiV04, Parameters));
			PreRegionOperations.Add(new AlgoGt25ReadStatusRegister(FpgaApiV04, Parameters));

			// Clear Status Registers 1 and 3 before programming since these are written by the algo scripts
			// Remember to set quad mode enabled after the clear
			PreRegionOperations.Add(new AlgoGt25ClearStatusRegister3Bytes(FpgaApiV04, Parameters,
																		  Gt25StatusRegisterDefault[0],
																		  // clear non volatile write bit
																		  (byte)(Parameters.Gt25StatusRegisterDefault[1] | 0x02),
																		  0, 0xC7));

			PostRegionOperations.Add(new AlgoGt25StatusRegister3Bytes(FpgaApiV04, Parameters));

			// Add Erase operation
			EraseOperation = new AlgoGt25EraseWithOtpSupport(FpgaApiV04, Parameters, 3u);
		}

		/// <summary>
		/// This method is part of the AlgoApi.IDevice interface and is called
		/// by the system when a device is unbound from an algorithm.
		/// </summary>
		public override string CollectDeviceInfo()
		{
			string tDutIdString = string.Format("{0:X2}", DutId);
			string tChipIdMFGString = string.Format("{0:X2}", Parameters.ChipId[0]);
			string tChipIdIDString = string.Format("{0:X2} {1:X2}", Parameters.ChipId[1], Parameters.ChipId[2]);
			string tUniqueIdState = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId);
			// Only the first byte of the before and after status register buffers is reported,
			// even though three status registers are read.
			string tSrBeforeString = FpgaApi.CreateStringFromBuffer("", new[] { Parameters.StatusRegisterBeforeProgramming[0] });
			string tSrAfterString = FpgaApi.CreateStringFromBuffer("", new[] { Parameters.StatusRegisterAfterProgramming[0] });
			// ProgrammedBytes is written as eight hexadecimal digits under the ProgTime key. For
			// example, 2097152 is written as 00200000.
			string tProgTimeString = string.Format("{0:X8}", Parameters.ProgrammedBytes);

			var deviceInfo = new
			{
				DutId = tDutIdString.TrimEnd(' '),
				ChipIdMFGServer = tChipIdMFGString.TrimEnd(' '),
				ChipIdIddServer = tChipIdIDString.TrimEnd(' '),
				UniqueIdStateServer = tUniqueIdState.Substring(0, 24).TrimEnd(' '),
				SrBeforeServer = tSrBeforeString.TrimEnd(' '),
				SrAfterServer = tSrAfterString.TrimEnd(' '),
				ProgTime = tProgTimeString.TrimEnd(' '),
				Failures = Parameters.Failures.TrimEnd(' ')
			};

			var deviceInfoEnvelope = new { DeviceInfo = deviceInfo, TimeStamps = new { } };
			var jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(deviceInfoEnvelope);

			BaseAlgo.Logger.Info("{0}", jsonString);

			// Clear variables
			Array.Clear(Parameters.UniqueId, 0, Parameters.UniqueId.Length);
			Array.Clear(Parameters.StatusRegisterBeforeProgramming, 0, Parameters.StatusRegisterBeforeProgramming.Length);
			Array.Clear(Parameters.StatusRegisterAfterProgramming, 0, Parameters.StatusRegisterAfterProgramming.Length);
			Parameters.ProgrammedBytes = 0;
			Parameters.Failures = "None";
			return jsonString;
		}

		/// <summary>
		/// Builds the ordered list of driver steps for a job. Flows other than StandardFlow and
		/// ReadDevice get only the post-region operations.
		/// </summary>
		public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
		{
			var queue = new Queue<DriverOperation>();
			int jobOperation = Convert.ToInt32(JobProcessEnum);

			if (type == ExecutionFlowType.StandardFlow)
			{
				// A job process value of 0 means program then verify, and every other value is
				// treated as verify only. The region switch below, however, only handles 0 and 1.
				if (jobOperation == (int)BaseAlgo.JobName.program)
				{
					// Program->Verify
					Parameters.JobOperation = JobOperation.Program;
				}
				else
				{
					// Verify Only
					Parameters.JobOperation = JobOperation.Verify;
				}

				// The security registers a program job writes (regions 1-3): register n locks with
				// status register 2 bit 2+n.
				OtpDataFlags = 0;
				if (Parameters.JobOperation == JobOperation.Program && enabledRegions != null)
				{
					foreach (int region in enabledRegions.Where(r => r >= 1 && r <= 3))
						OtpDataFlags |= (byte)(0x04 << region);
				}

				// The first four pre-region steps always run in this order before any erase or
				// region work: ID check, security register protection check, unique ID read, then
				// status register read.
				queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0], null));
				queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1], null));
				queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[2], null));
				queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[3], null));

				// Some programming devices have security registers that will prevent programming
				// if certain bits are not set, program them here for the those devices.
				if (Parameters.JobOperation == JobOperation.Program)
				{
					// PreRegionOperations[4] clears the status registers and is queued only for a
					// program job, so a verify-only job leaves them as found.
					queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[4], null));
				}

				// The job BCE value selects the steps that follow: 4 queues smart blank check, erase
				// and blank check; 3 queues erase and blank check; 2 queues only blank check; 1
				// queues only erase. Any other value queues none of them.
				var jobBceProcessEnum = Convert.ToInt32(JobBceProcessEnum);
				// handle smart blank check
				if (jobBceProcessEnum == (int)BceOperation.BceNormalSmartBC) queue.Enqueue(new DriverOperation(DriverOperationType.SmartBlankCheck, null, enabledRegions));

				// 	handle erase
				if (jobBceProcessEnum == (int)BceOperation.BceNormalSmartBC || jobBceProcessEnum == (int)BceOperation.BceNormal || jobBceProcessEnum == (int)BceOperation.Erase) queue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));

				// handle blank check
				if (jobBceProcessEnum == (int)BceOperation.BceNormalSmartBC || jobBceProcessEnum == (int)BceOperation.BceNormal || jobBceProcessEnum == (int)BceOperation.BlankCheck) queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));

				//	handle the region execution and read/write backs


				if (enabledRegions != null && enabledRegions.Length > 0)
				{
					// any region operations will get executed in region start and region stop operations
					// so all we need to do is execute the regions
					switch (jobOperation)
					{
						// Program->Verify
						case (int)BaseAlgo.JobName.program:
							{
								queue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
								queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
								break;
							}
						// Verify Only
						case (int)BaseAlgo.JobName.verify:
							{
								queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
								break;
							}
					}
				}
			}
			else if (type == ExecutionFlowType.ReadDevice)
			{
				// A ReadDevice flow is always a read job. It runs only the ID check and the protection
				// check, and it needs at least one enabled region or it throws.
				Parameters.JobOperation = JobOperation.Read;
				queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0], null));
				queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1], null));

				if (enabledRegions != null && enabledRegions.Length > 0)
				{
					queue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
				}
				else
				{
					throw new ViperException(ErrorCodes.InitializationFailure, "ConstructOperationQueue has been called without a region enabled.");
				}
			}

			foreach (var operation in PostRegionOperations)
			{
				// Post-region operations always run in a ReadDevice flow, even when disabled, so the
				// status register is still reported after a read. In other flows they run only
				// when enabled.
				if (operation.Enabled || type == ExecutionFlowType.ReadDevice)
				{
					queue.Enqueue(new DriverOperation(DriverOperationType.Run, operation, null));
				}
			}

			return queue;
		}

		/// <summary>
		/// This method is part of the AlgoApi.IDevice interface and is called
		/// by the system to validate the algorithm's state before execution.
		/// </summary>
		/// <param name="errors">A ref Collection object that holds objects of type
		/// DriverValidationError.</param>
		/// <returns>The type Boolean returned indicates whether validation was successful or not. If the
		/// output value of the errors object passed into Validate() is null. </returns>
		public override Boolean Validate(ref Collection<DriverValidationError> errors)
		{
			// Validation covers both sets of pre-region and post-region operations.
			return ValidateOperations(ref errors,
										PreRegionOperations, PreRegionOperationsSet2,
										PostRegionOperations, PostRegionOperationsSet2);
		}
	}
}
