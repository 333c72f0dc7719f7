/*
 * The flash array as a region, and the operations that program, read, verify and blank-check it.
 * The region builds one FlashRange and gives it to all four operations, so they split the array
 * the same way. Each range operation walks the sub-ranges in order. Program and verify load the
 * matching slice of the data handed in as target data, start the socket operation, then wait in
 * Finish. Read gathers the sub-ranges into one buffer, and verify runs the socket CRC across all
 * sub-ranges and logs the result.
 */
using System;
using System.Collections.Generic;
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverBase.Driver;
using ViperExceptions;

namespace DorvaTix.StdOperations
{
    /// <summary>
    /// The flash array as a memory region of NumUserPages pages. Operations: [0] program, [1] read,
    /// [2] verify (with the socket CRC engine), and blank check. The region feature MaxSubRangeSize
    /// bounds the bytes of one socket operation, so the region is worked in sub-ranges.
    /// </summary>
    public class FlashOperationCrc32 : MemoryRegionV4
    {
        /// <summary>
        /// With one read command, the same command is used for both read and verify.
        /// </summary>
        public FlashOperationCrc32(string name, long numUserPages, IDictionary<string, string> regionFeature, IAlgoFpgaV04 api,
            StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand)
            : this(name, numUserPages, regionFeature, api, parameters, readCommand, readCommand, writeCommand)
        {
        }

        public FlashOperationCrc32(string name, long numUserPages, IDictionary<string, string> regionFeature, IAlgoFpgaV04 api,
            StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand, SQspiCommandParameters verifyCommand,
            SQspiCommandParameters writeCommand)
            : base(name, numUserPages, parameters.PageSize, 0, parameters.BlankState, parameters.PageSize, false, 0, regionFeature)
        {
            // MaxSubRangeSize is in bytes. Without it, the whole array is one sub-range. A value
            // that is not a number makes long.Parse throw.
            long subRange = regionFeature.TryGetValue("MaxSubRangeSize", out var size) ? long.Parse(size) : numUserPages * parameters.PageSize;
            var range = new FlashRange(numUserPages, parameters.PageSize, subRange);
            // The order of these calls sets the indexes: program [0], read [1], verify [2].
            Operations.Add(new FlashProgramOperation(api, parameters, writeCommand, range));
            Operations.Add(new FlashReadOperation(api, parameters, readCommand, range));
            Operations.Add(new FlashVerifyOperation(api, parameters, verifyCommand, range));
            BlankCheckOperation.Add(new FlashBlankCheckOperation(api, parameters, readCommand, range));
        }
    }

    /// <summary>The pages of a region and the sub-ranges one socket operation covers.</summary>
    [Serializable]
    public class FlashRange
    {
        public FlashRange(long pages, int pageSize, long maxSubRangeBytes)
        {
            Pages = pages;
            PageSize = pageSize;
            // Bytes become whole pages, rounded down, with at least one. 4096 bytes at 256 per
            // page gives 16, 1000 gives 3, and 100 gives 1.
            SubRangePages = Math.Max(1, maxSubRangeBytes / pageSize);
        }

        public long Pages { get; }
        public int PageSize { get; }
        public long SubRangePages { get; }
        public long Bytes => Pages * PageSize;

        /// <summary>(first page, page count) of each sub-range.</summary>
        public IEnumerable<(long First, long Count)> SubRanges()
        {
            // The last sub-range takes whatever remains. With 40 pages in 16-page sub-ranges this
            // yields (0, 16), (16, 16) and (32, 8).
            for (long first = 0; first < Pages; first += SubRangePages)
                yield return (first, Math.Min(SubRangePages, Pages - first));
        }

        /// <summary>The pages' bytes of the data handed in, filled with the blank value past its end.</summary>
        public byte[] Slice(byte[] data, long first, long count, byte blank) => Fill(data, first * PageSize, count * PageSize, blank);

        /// <summary>length bytes of data from start, filled with the blank value past its end.</summary>
        public static byte[] Fill(byte[] data, long start, long length, byte blank)
        {
            // The slice is filled with the blank value first, then only the bytes the data has are
            // copied. With a 300-byte array, start 256 and length 256, 44 bytes are copied and 212
            // stay blank. A null array or a start past its end leaves the whole slice blank.
            var slice = new byte[length];
            Array.Fill(slice, blank);
            if (data != null && start < data.Length)
                Array.Copy(data, start, slice, 0, Math.Min(slice.Length, data.Length - start));
            return slice;
        }
    }

    /// <summary>A region operation that works its region one sub-range at a time.</summary>
    [Serializable]
    public abstract class FlashRangeOperation : StdOperation<StdSpiAlgorithmSettings>
    {
        /// <summary>
        /// The command for this operation's kind, used for every sub-range.
        /// </summary>
        protected readonly SQspiCommandParameters _command;
        protected readonly FlashRange _range;
        /// <summary>
        /// The data handed in through PutData, or the region image that FlashReadOperation builds.
        /// </summary>
        protected byte[] _data;

        protected FlashRangeOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters command, FlashRange range)
            : base(api, parameters)
        {
            _command = command;
            _range = range;
        }

        public override void Run()
        {
            // Sub-ranges run in ascending order, and an exception in one stops the rest.
            foreach (var (first, count) in _range.SubRanges())
                RunSubRange(first, count);
        }

        protected abstract void RunSubRange(long first, long count);

        /// <summary>Loads the sub-range's part of the data handed in as the socket's target data.</summary>
        protected byte[] LoadTarget(long first, long count)
        {
            // The missing tail of the data is padded with BlankState.
            var slice = _range.Slice(_data, first, count, _parms.BlankState);
            _api.SetTargetData(slice.Length, slice);
            return slice;
        }

        /// <summary>Waits for the operation begun; a failure goes to Failures and fails the job.</summary>
        protected void Finish(spiApiResponse begin, ErrorCodes code, string what)
        {
            // When the begin call already failed, EndVerifyData is not called and the begin
            // response is reported.
            spiApiResponse resp = begin.Fail ? begin : _api.EndVerifyData();
            if (resp.Fail)
            {
                // Failures keeps the socket's text before the job fails.
                _parms.Failures = resp.ResponseString;
                throw new ViperException(code, $" {what} failed - {resp.ResponseString} ");
            }
        }

        public override byte[] PutData(byte[] dat)
        {
            // Keeps a reference to the caller's array rather than a copy, and returns null.
            _data = dat;
            return null;
        }
    }

    [Serializable]
    public class FlashProgramOperation : FlashRangeOperation
    {
        public FlashProgramOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters command, FlashRange range)
            : base(api, parameters, command, range)
        {
        }

        public override string Name => "Flash Program";

        public override bool ModifiesDevice => true;

        protected override void RunSubRange(long first, long count)
        {
            var slice = LoadTarget(first, count);
            // The response of the begin call goes straight to Finish, which waits for the program
            // to end or reports the failure.
            Finish(_api.BeginWriteData(_command, count, _range.PageSize, first, _range.PageSize), ErrorCodes.ProgrammingError, "Program");
            // Counts the whole slice, including blank padding past the end of the data.
            _parms.ProgrammedBytes += slice.Length;
        }
    }

    [Serializable]
    public class FlashReadOperation : FlashRangeOperation
    {
        public FlashReadOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters command, FlashRange range)
            : base(api, parameters, command, range)
        {
        }

        public override string Name => "Flash Read";

        public override void Run()
        {
            // Allocates the full region image before the sub-ranges run, so each one copies into
            // its own offset. Any earlier data is replaced.
            _data = new byte[_range.Bytes];
            base.Run();
        }

        protected override void RunSubRange(long first, long count)
        {
            var slice = new byte[count * _range.PageSize];
            // The page numbers and sizes are cast to uint for the socket call. BusyTimeoutMs
            // bounds the wait.
            spiApiResponse resp = _api.ReadData(_command, (uint)first, (uint)count, (uint)_range.PageSize, (uint)_range.PageSize, slice, _parms.BusyTimeoutMs);
            if (resp.Fail)
                throw new ViperException(ErrorCodes.ReadError, $" Read failed - {resp.ResponseString} ");
            // Copies to the sub-range's byte offset: first page 16 at 256 bytes per page lands at
            // 4096.
            Array.Copy(slice, 0, _data, first * _range.PageSize, slice.Length);
        }

        public override byte[] GetData(byte[] dat)
        {
            return _data;
        }
    }

    [Serializable]
    public class FlashVerifyOperation : FlashRangeOperation
    {
        public FlashVerifyOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters command, FlashRange range)
            : base(api, parameters, command, range)
        {
        }

        public override string Name => "Flash Verify";

        public override void Run()
        {
            // The CRC engine is seeded with all ones once, before the first sub-range, so the CRC
            // runs across the whole region.
            _api.SetCrcLoadValue(0xFFFFFFFF, DutCrcMode.CrcOnRead);
            base.Run();
            // The CRC register is complemented for the log, matching the all-ones seed.
            Logger.Info("   DUT{0} - Flash CRC-32: 0x{1:X8}", _parms.DutId, ~(uint)_api.GetCrcResultRegisterValue());
        }

        protected override void RunSubRange(long first, long count)
        {
            LoadTarget(first, count);
            // The socket compares the part with the target data loaded for this sub-range. A
            // mismatch fails with a compare error through Finish.
            Finish(_api.BeginVerifyData(_command, count, _range.PageSize, _range.PageSize, first, _range.PageSize), ErrorCodes.CompareError, "Verify");
        }
    }

    [Serializable]
    public class FlashBlankCheckOperation : FlashRangeOperation
    {
        public FlashBlankCheckOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters command, FlashRange range)
            : base(api, parameters, command, range)
        {
        }

        public override string Name => "Flash Blank Check";

        protected override void RunSubRange(long first, long count)
        {
            // The start is passed as a byte address, first * PageSize: sub-range 16 with 256-byte
            // pages starts at 4096.
            spiApiResponse resp = _api.BlankCheckDevice(_command, count, _range.PageSize, first * _range.PageSize);
            if (resp.Fail)
                throw new ViperException(ErrorCodes.CompareError, $" Blank check failed - {resp.ResponseString} ");
        }
    }
}
