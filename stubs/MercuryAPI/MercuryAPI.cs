// Stand-in for the RFID module's library (MercuryAPI) and for the module behind it, which no
// registry serves. It holds only the members RfidModel calls and simulates one module: what is
// set is kept and read back, and a read sees no tags, since there is no antenna field here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ThingMagic
{
    public enum TagProtocol
    {
        GEN2,
        ATA
    }

    public static class Gen2
    {
        public enum Session { S0, S1, S2, S3 }
        public enum Target { A, B, AB, BA }
    }

    public class ReaderException : Exception
    {
        public ReaderException(string message) : base(message) { }
    }

    public class TagData
    {
        public byte[] EpcBytes { get; internal set; }
        public string EpcString
        {
            get { return BitConverter.ToString(EpcBytes).Replace("-", ""); }
        }
    }

    public class TagReadData
    {
        public TagData Tag { get; internal set; }
    }

    public abstract class ReadPlan
    {
    }

    public class SimpleReadPlan : ReadPlan
    {
        public SimpleReadPlan(int[] antennaList, TagProtocol protocol, object filter, int weight)
        {
        }
    }

    public class StopOnTagCount
    {
        public int N { get; set; }
    }

    public class StopTriggerReadPlan : SimpleReadPlan
    {
        public StopTriggerReadPlan(StopOnTagCount stopTrigger, int[] antennaList, TagProtocol protocol, object filter, object op, int weight)
            : base(antennaList, protocol, filter, weight)
        {
        }
    }

    public class Reader
    {
        // Numbers as the library has them; RfidModel casts the platform's region number to this.
        public enum Region
        {
            UNSPEC = 0,
            NA = 1,
            IN = 4,
            JP = 5,
            PRC = 6,
            EU3 = 8,
            KR2 = 9,
            AU = 11,
            NZ = 12,
            NA2 = 13,
            NA3 = 14
        }

        public enum PowerMode
        {
            FULL,
            MINSAVE
        }

        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        private Reader()
        {
            // The simulated module: a nano module that has not been given a region yet.
            parameters["/reader/version/model"] = "M6e Nano";
            parameters["/reader/version/serial"] = "SIM00001";
            parameters["/reader/version/hardware"] = "SIMULATED";
            parameters["/reader/version/software"] = "01.0B.01.20-20190101-01.00.00.00";
            parameters["/reader/version/supportedProtocols"] = new TagProtocol[] { TagProtocol.GEN2 };
            parameters["/reader/radio/powerMin"] = 500;
            parameters["/reader/radio/powerMax"] = 2700;
            parameters["/reader/region/id"] = Region.UNSPEC;
            parameters["/reader/region/supportedRegions"] = new Region[] { Region.NA, Region.IN, Region.JP, Region.PRC,
                Region.EU3, Region.KR2, Region.AU, Region.NZ, Region.NA2, Region.NA3 };
        }

        // uri is "tmr:///" followed by the module's serial port.
        public static Reader Create(string uri)
        {
            return new Reader();
        }

        public void Connect()
        {
        }

        public void Destroy()
        {
        }

        public object ParamGet(string name)
        {
            object value;
            if (!parameters.TryGetValue(name, out value))
            {
                throw new ReaderException("Unknown parameter " + name);
            }
            return value;
        }

        public void ParamSet(string name, object value)
        {
            parameters[name] = value;
        }

        // Reads for the given milliseconds and returns the tags seen.
        public TagReadData[] Read(int milliseconds)
        {
            Thread.Sleep(milliseconds);
            return new TagReadData[0];
        }

        public void FirmwareLoad(Stream firmware)
        {
            if ((null == firmware) || (0 == firmware.Length))
            {
                throw new ReaderException("Empty firmware image");
            }
        }
    }
}
