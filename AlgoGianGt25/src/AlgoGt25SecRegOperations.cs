/*
 * Program, read, verify and blank check operations over one security register region. They share a
 * base that turns a page number into a byte address and takes the page count from the driver's
 * memory region list by name. Program, verify and blank check use data handed in through PutData
 * before Run, padded per page with 0xFF. Read builds _data itself, and GetData hands it back.
 * Blank check compares against the same padded pages, so with no data handed in it expects every
 * byte to be 0xFF, because Fill treats null as empty.
 */
using System;
using System.Linq;
using AlgoApi;
using DorvaTix.StdOperations;
using ErrorCodes = AlgoFoundation.ErrorCodes;

namespace AlgoGianGt25
{
    /// <summary>
    /// An operation on one security register region: page p of the region is at byte address
    /// (memPageOffset + p) * OtpPageSize, and the region's page count is that of the driver's
    /// memory region of the same name.
    /// </summary>
    [Serializable]
    public abstract class SecRegOperation : StdOperation<AlgoGt25AlgorithmSettings>
    {
        /// <summary>
        /// The one command used for every page of the region, whether to read or to program.
        /// </summary>
        protected readonly SQspiCommandParameters _command;
        protected readonly string _regionName;
        /// <summary>
        /// The region's first page number in units of OtpPageSize, added to every page index.
        /// </summary>
        protected readonly uint _memPageOffset;
        /// <summary>
        /// Holds the data handed in for program and verify, or the bytes read by
        /// SecRegReadOperation.
        /// </summary>
        protected byte[] _data;

        protected SecRegOperation(IAlgoFpgaV04 api, AlgoGt25AlgorithmSettings parameters, SQspiCommandParameters command, string name, uint memPageOffset)
            : base(api, parameters)
        {
            _command = command;
            _regionName = name;
            _memPageOffset = memPageOffset;
        }

        /// <summary>
        /// Looked up on every access, so each loop test searches the region list again. First
        /// throws when no region has this name.
        /// </summary>
        protected long Pages => _parms.Ref.MemoryRegions.First(r => r.Name == _regionName).NumberOfPages;

        /// <summary>
        /// Example with memPageOffset 4, page 1 and OtpPageSize 256: (4 + 1) * 256 = 1280, which is
        /// address 0x500. The product is cast to uint.
        /// </summary>
        protected uint Address(long page) => (uint)((_memPageOffset + page) * _parms.OtpPageSize);

        /// <summary>Page p of the data handed in, filled with 0xFF past its end.</summary>
        protected byte[] DataPage(long page) => FlashRange.Fill(_data, page * _parms.OtpPageSize, _parms.OtpPageSize, 0xFF);

        /// <summary>
        /// Reads one page of OtpPageSize bytes at the page's address and throws a read error naming
        /// the region when the socket fails.
        /// </summary>
        protected byte[] ReadPage(long page)
        {
            spiApiResponse response = _api.ReadDataFifo(_command, Address(page), 1, (uint)_parms.OtpPageSize, out byte[] bytes);
            if (response.Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.ReadError, $"{_regionName}: read failed at 0x{Address(page):X} - {response.ResponseString}");
            return bytes;
        }

        /// <summary>Compares each page read with the expected page; a difference fails at its address.</summary>
        protected void Compare(Func<long, byte[]> expected, string what)
        {
            for (long page = 0; page < Pages; page++)
            {
                // Each page is read and checked before the next is read, so a mismatch stops the
                // reads at that page.
                var actual = ReadPage(page);
                var wanted = expected(page);
                for (int i = 0; i < actual.Length; i++)
                {
                    if (actual[i] != wanted[i])
                    {
                        // The address reported is the page address plus the byte offset: page
                        // address 0x500 and i = 3 give 0x503. Failures is set before the throw so
                        // the job keeps the text.
                        _parms.Failures = $"{_regionName}: {what} failed at 0x{Address(page) + i:X} - Expected:0x{wanted[i]:X2} - Actual:0x{actual[i]:X2}";
                        throw new ViperExceptions.ViperException(ErrorCodes.CompareError, _parms.Failures);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps a reference to the caller's array rather than a copy, and returns null.
        /// </summary>
        public override byte[] PutData(byte[] dat)
        {
            _data = dat;
            return null;
        }
    }

    /// <summary>
    /// Programs every page of the region in order, stopping at the first failure.
    /// </summary>
    [Serializable]
    public class SecRegWriteOperation : SecRegOperation
    {
        public SecRegWriteOperation(IAlgoFpgaV04 api, AlgoGt25AlgorithmSettings parameters, SQspiCommandParameters command, string name, uint memPageOffset)
            : base(api, parameters, command, name, memPageOffset)
        {
        }

        public override string Name => "Security Register Program";

        public override bool ModifiesDevice => true;

        public override void Run()
        {
            for (long page = 0; page < Pages; page++)
            {
                // Every page is sent at full OtpPageSize, with the data's missing tail sent as
                // 0xFF.
                spiApiResponse response = _api.WriteCmdFifoData(_command, Address(page), DataPage(page), true, true);
                if (response.Fail)
                {
                    _parms.Failures = response.ResponseString;
                    throw new ViperExceptions.ViperException(ErrorCodes.ProgrammingError,
                        $"{_regionName}: program failed at 0x{Address(page):X} - {response.ResponseString}");
                }
                // Counts a whole page even when the data handed in ended partway through it.
                _parms.ProgrammedBytes += _parms.OtpPageSize;
            }
        }
    }

    /// <summary>
    /// Reads the whole region into _data for the host to collect through GetData.
    /// </summary>
    [Serializable]
    public class SecRegReadOperation : SecRegOperation
    {
        public SecRegReadOperation(IAlgoFpgaV04 api, AlgoGt25AlgorithmSettings parameters, SQspiCommandParameters command, string name, uint memPageOffset)
            : base(api, parameters, command, name, memPageOffset)
        {
        }

        public override string Name => "Security Register Read";

        public override void Run()
        {
            // Pages are concatenated in page order, so byte k of the result came from page k /
            // OtpPageSize. Pages is cast to int for Enumerable.Range.
            _data = Enumerable.Range(0, (int)Pages).SelectMany(page => ReadPage(page)).ToArray();
        }

        /// <summary>
        /// Returns the last read result. This is null before Run, or the data last handed in
        /// through PutData.
        /// </summary>
        public override byte[] GetData(byte[] dat)
        {
            return _data;
        }
    }

    /// <summary>
    /// Fails at the first byte where the part differs from the data handed in, padded with 0xFF.
    /// </summary>
    [Serializable]
    public class SecRegVerifyOperation : SecRegOperation
    {
        public SecRegVerifyOperation(IAlgoFpgaV04 api, AlgoGt25AlgorithmSettings parameters, SQspiCommandParameters command, string name, uint memPageOffset)
            : base(api, parameters, command, name, memPageOffset)
        {
        }

        public override string Name => "Security Register Verify";

        public override void Run()
        {
            Compare(DataPage, "verify");
        }
    }

    /// <summary>
    /// Fails at the first byte where the part differs from the padded data, which is all 0xFF when
    /// no data was handed in.
    /// </summary>
    [Serializable]
    public class SecRegBlankCheckOperation : SecRegOperation
    {
        public SecRegBlankCheckOperation(IAlgoFpgaV04 api, AlgoGt25AlgorithmSettings parameters, SQspiCommandParameters command, string name, uint memPageOffset)
            : base(api, parameters, command, name, memPageOffset)
        {
        }

        public override string Name => "Security Register Blank Check";

        public override void Run()
        {
            Compare(DataPage, "blank check");
        }
    }
}
