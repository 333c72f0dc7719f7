// Stand-in for the host framework's driver interface (namespaces DataIO.Viper.DriverInterface.*,
// DataIO.Viper.DriverBase.Driver, DataIO.Logger, DataIO.LumenX.Utilities, AlgoFoundation): the operation,
// queue and region types, attributes, logger and device-info envelope the drivers use. Not the host's code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DataIO.Viper.DriverInterface.Driver
{
    public interface IOperation
    {
        string Name { get; }
        bool Enabled { get; set; }
        bool ModifiesDevice { get; }
        bool RunSerial { get; }
    }

    public interface IRun : IOperation
    {
        bool Optional { get; }
        void Run();
        /// <summary>True when errors were added.</summary>
        bool Validate(Collection<DriverValidationError> errors);
        bool Test(Collection<DriverValidationError> errors);
        /// <summary>Hands out the data a read operation read.</summary>
        byte[] GetData(byte[] dat);
        /// <summary>Hands an operation the data to program or compare with.</summary>
        byte[] PutData(byte[] dat);
        string Get(string msg);
        string Put(string cmd);
    }

    public class DriverValidationError
    {
        public int Code { get; }
        public string Message { get; }

        public DriverValidationError(int code, string message)
        {
            Code = code;
            Message = message;
        }
    }

    public enum DriverReleaseStatus
    {
        Production,
        ProductionReady,
        Released,
    }

    public enum ManufacturerList
    {
        Custom,
        Giantec,
    }

    /// <summary>The program / verify flow and the read flow.</summary>
    public enum ExecutionFlowType
    {
        StandardFlow,
        ReadDevice,
    }

    public enum DriverOperationType
    {
        Run,
        SmartBlankCheck,
        Erase,
        BlankCheck,
        Program,
        Verify,
        Read,
    }

    public class DriverOperation
    {
        public DriverOperationType Type { get; }
        public IRun Operation { get; }
        public int[] Regions { get; }

        public DriverOperation(DriverOperationType type, IRun operation, int[] regions = null)
        {
            Type = type;
            Operation = operation;
            Regions = regions;
        }
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    /// <summary>The host's key store, handed to a driver as BaseAlgo.HsmCall.</summary>
    public interface IKeyStore
    {
        byte[] GetRandom(int count);
        byte[] getDataObject(string handle);
    }

    public enum ConfigurationAccess
    {
        All,
        ReadWrite,
    }

    public enum ConfigurationPresentation
    {
        Hex,
        Hexadecimal,
        Hex32,
        Hidden,
    }

    public enum Condition
    {
        IsEqualTo,
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string name, ConfigurationAccess access, string description,
            ConfigurationPresentation presentation = ConfigurationPresentation.Hex)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class DependentConfigurableAttribute : Attribute
    {
        public DependentConfigurableAttribute(string name, Condition condition, object value)
        {
        }
    }
}

namespace DataIO.Viper.DriverInterface.ConfigBase
{
    using DataIO.Viper.DriverInterface.Driver;

    [AttributeUsage(AttributeTargets.Property)]
    public class SecurityConfigurableAttribute : Attribute
    {
        public SecurityConfigurableAttribute(string name, ConfigurationAccess access, string description,
            ConfigurationPresentation presentation)
        {
        }
    }
}

namespace AlgoFoundation.Utility
{
    public enum SecurityDataUser
    {
        Protect,
    }
}

namespace DataIO.Viper.DriverInterface.Driver.SpecialFeature
{
    using AlgoFoundation.Utility;

    /// <summary>A key setting: the handle of a key in the host's key store.</summary>
    public class KeySpecialFeature
    {
        public KeySpecialFeature(SecurityDataUser user, bool required)
        {
        }

        public string UseCaseTemplateKey { get; set; }
        /// <summary>All zeros until the host sets a key.</summary>
        public string Handle { get; set; } = "00000000-0000-0000-0000-000000000000";
    }
}

namespace DataIO.Viper.DriverBase.Driver
{
    using DataIO.Viper.DriverInterface.Driver;

    /// <summary>A memory region of a driver, with its operations: [0] program, [1] read, [2] verify.</summary>
    public class MemoryRegionV4
    {
        public string Name { get; }
        public long NumberOfPages { get; }
        public long PageSize { get; }
        public byte BlankValue { get; }
        public IDictionary<string, string> Features { get; }
        public List<IRun> Operations { get; } = new List<IRun>();
        public List<IRun> BlankCheckOperation { get; } = new List<IRun>();

        public MemoryRegionV4(string name, long numberOfPages, long pageSize, long startAddress, byte blankValue,
            long alignment, bool readOnly, long reserved, IDictionary<string, string> features)
        {
            Name = name;
            NumberOfPages = numberOfPages;
            PageSize = pageSize;
            BlankValue = blankValue;
            Features = features;
        }
    }
}

namespace DataIO.Logger
{
    public class DAIOLogger
    {
        public void Info(string message) => Console.WriteLine(message);

        public void Info(string format, params object[] args) => Console.WriteLine(format, args);
    }

    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger() => new DAIOLogger();
    }
}

namespace DataIO.LumenX.Utilities
{
    public class UniqueId<T>
    {
        public T Value { get; }

        public UniqueId(T value) => Value = value;
    }

    public class TimeStamp
    {
        public DateTime Utc { get; } = DateTime.UtcNow;
    }

    /// <summary>The device-info envelope: a version, the unique id and a time stamp.</summary>
    public class Result<T1, T2, T3>
    {
        public T1 Item1 { get; }
        public T2 Item2 { get; }
        public T3 Item3 { get; }

        public Result(T1 item1, T2 item2, T3 item3)
        {
            Item1 = item1;
            Item2 = item2;
            Item3 = item3;
        }
    }
}

namespace AlgoFoundation
{
    /// <summary>The register layout a driver names ("spi_V04").</summary>
    public class AlgoVersioning
    {
        public string Layout { get; }

        public AlgoVersioning(string layout) => Layout = layout;
    }
}
