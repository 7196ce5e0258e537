using System.Reflection;
using Xunit;

// The tests share Settings.Default and the registry, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace M2RfidWedge.Tests
{
    internal static class TestSupport
    {
        // GetPrefixSuffix and GetDecodedRailcarData are private and reached only from ScanThread,
        // which cannot run here. Out parameters come back in args.
        public static object CallPrivate(string methodName, object[] args)
        {
            MethodInfo method = typeof(RfidModel).GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic);
            return method.Invoke(new RfidModel(), args);
        }
    }
}
