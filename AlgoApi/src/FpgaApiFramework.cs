/*
 * Connects the AlgoApi to the socket framework for one DUT. InitDut stores the hardware control
 * and the DUT, creating a default AlgoFpgaApi when no FpgaApi was assigned. The socket tests use
 * those stored objects, so InitDut has to run first. DoContinuityTest can narrow the pins through
 * PinResourceFilter and prints failures with board pin labels; DoEmptySocketTest asks the control
 * whether the socket is empty.
 */
using System;
using System.IO;
using System.Reflection;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;
using AlgoFoundation;
using ViperExceptions;
using System.Linq;

namespace AlgoApi
{
    /// <summary>
    ///  This class implements all the Transceiver functionality as an Algorithmic testplan framework.
    /// </summary>
    /// 
    public class FpgaApiFramework : MarshalByRefObject, IDutFpga, IDutDeviceInSocketTests
    {
        protected IHardwareControl Control;
        protected IDut Dut;

        public int DutId { get; set; }

        public Stream FpgaBitStream
        {
            get
            {
                // Each get opens a new stream on the resource embedded in the executing assembly.
                // The name must match the embedded resource exactly, or GetManifestResourceStream
                // returns null.
                Assembly assembly = Assembly.GetExecutingAssembly();
                return assembly.GetManifestResourceStream("qSpiApi.system.bit");
            }
        }

        public string[] PinResourceFilter { get; protected set; }

        public IAlgoApi FpgaApi { get; set; }

        public IHardwareControl ConstructHardwareControl(IHardware controlHardware)
        {
            return null;
        }

        public virtual void InitDut(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData dutData)
        {
            Console.WriteLine(" Setting up DUT registers for DUT# {0} ", dut.Id);
            // An FpgaApi assigned before this call, such as a subclass instance, is kept; only a
            // null one is replaced with the base AlgoFpgaApi.
            if (FpgaApi == null)
            {
                FpgaApi = new AlgoFpgaApi(dutHardware, control, dut, dutData);
            }

            DutId = dut.Id;
            Control = control;
            Dut = dut;
        }

        public virtual bool DoContinuityTest()
        {
            // Without a filter, every pin resource of the control is checked.
            var pinsToCheck = Control.PinResources;

            if (PinResourceFilter != null && PinResourceFilter.Length != 0)
            {
                pinsToCheck = new System.Collections.Generic.List<IPinResource>();

                foreach (var filterEntry in PinResourceFilter)
                {
                    // Each entry is split on '&'. "EX9&SKIP" is skipped with a message, a second
                    // part without SKIP throws, and a plain "EX9" is added only if the control has
                    // that pin. Unknown names are therefore dropped silently, and a filter of only
                    // skipped pins checks no pins.
                    var values = filterEntry.Split('&');

                    if (values.Length > 1)
                    {
                        if (values[1].Contains("SKIP"))
                        {
                            Console.WriteLine("   Skip pin: '{0}' for continuity test ", values[0]);
                        }
                        else
                            throw new ViperException(ErrorCodes.DriverMethodResourceNameInvalid, string.Format("Pin '{0}' not found", filterEntry));
                    }
                    else
                    {
                        if (Control.PinResources.Any(x => x.PinName == values[0]))
                        {
                            pinsToCheck.Add(Control.PinResources.Find(x => x.PinName == values[0]));
                        }
                    }
                    
                }
            }

            var failedPins = Control.DutContinuityCheck(Dut, pinsToCheck);
            // Returns true when at least one pin failed, after marking the DUT display as failed
            // and printing each failed pin; false means every checked pin passed.
            if (failedPins.Count > 0)
            {
                var strb = new System.Text.StringBuilder();

                Control.SetDutDisplay(Dut, DutState.Failed);
                strb.AppendLine(string.Format("DUT {0} Continuity FAIL, on following pins:", Dut.Id));
                foreach (var pin in failedPins)
                    strb.AppendLine(string.Format("    DUT {0}:{1}", Dut.Id, GetRealPinName(pin.PinName)));
                Console.Write(strb.ToString());

                return true;
            }

            return false;
        }

        public virtual bool DoEmptySocketTest()
        {
            return Control.IsDutEmpty(Dut);
        }

        private string GetRealPinName(string inPin)
        {
            // Adds the signal name to known pins, so EX18 becomes "EX18 - CLK"; any other name is
            // returned unchanged.
            string tmpPin = inPin;

            switch (inPin)
            {
                case "EX1":
                    tmpPin = "EX1 - CS1";
                    break;
                case "EX2":
                    tmpPin = "EX2 - CS2";
                    break;
                case "EX9":
                    tmpPin = "EX9 - D0";
                    break;
                case "EX10":
                    tmpPin = "EX10 - D1";
                    break;
                case "EX11":
                    tmpPin = "EX11 - D2";
                    break;
                case "EX12":
                    tmpPin = "EX12 - D3";
                    break;
                case "EX13":
                    tmpPin = "EX13 - D4";
                    break;
                case "EX14":
                    tmpPin = "EX14 - D5";
                    break;
                case "EX15":
                    tmpPin = "EX15 - D6";
                    break;
                case "EX16":
                    tmpPin = "EX16 - D7";
                    break;
                case "EX17":
                    tmpPin = "EX17 - RST";
                    break;
                case "EX18":
                    tmpPin = "EX18 - CLK";
                    break;
            }

            return tmpPin;
        }
    }
}
