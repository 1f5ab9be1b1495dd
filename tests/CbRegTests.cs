using System;
using System.Runtime.InteropServices;
using CbReg;
using NUnit.Framework;

namespace Tests
{
    public class CbRegTests
    {
        [Test]
        public void StartFilterIsRefusedByTheLicenceCheck()
        {
            CallbackRegistry.Initialize("Tests");
            CallbackRegistry.SetRegistrationKey("no key");
            using (var registry = new CallbackRegistry())
            {
                var error = Assert.Throws<ECBRegError>(() => registry.StartFilter());
                Assert.AreEqual(7055, error.ErrorCode);
                Assert.AreEqual("Not valid license key", error.Message);
                Assert.IsFalse(registry.Active);
                registry.Altitude = 5;
            }
        }

        [Test]
        public void ProcessListsNeedARunningFilter()
        {
            using (var registry = new CallbackRegistry())
            {
                Assert.AreEqual("Filter is Not Active", Assert.Throws<ECBRegError>(() => registry.AddFilteredProcessById(1, true)).Message);
                Assert.AreEqual("Filter is Not Active", Assert.Throws<ECBRegError>(() => registry.RemoveNonFilteredProcessByName("a.exe")).Message);
                registry.Dispose();
            }
        }

        [Test]
        public void KeyValueFullInformationIsReadAndWrittenBack()
        {
            var buffer = Marshal.AllocHGlobal(256);
            try
            {
                CbRegInformation info = new CbRegKeyValueInformation(false, KEY_VALUE_INFORMATION_CLASS.KeyValueFullInformation, buffer, 256, 0);
                info.Synchronize(new CbRegKeyValueFullInformation { Type = VALUE_DATA_TYPE.REG_MULTI_SZ, Name = "Paths", Data = new[] { "a", "bc" } });
                Assert.IsTrue(info.RawDataChanged);
                Assert.AreEqual(32u + 12u, info.RawDataLength);
                var read = (CbRegKeyValueFullInformation)info.ToObject();
                Assert.AreEqual(VALUE_DATA_TYPE.REG_MULTI_SZ, read.Type);
                Assert.AreEqual("Paths", read.Name);
                CollectionAssert.AreEqual(new[] { "a", "bc" }, (string[])read.Data);

                var readOnly = new CbRegKeyValueInformation(true, KEY_VALUE_INFORMATION_CLASS.KeyValuePartialInformation, buffer, 256, 0);
                Assert.Throws<Exception>(() => readOnly.Synchronize(new CbRegKeyValuePartialInformation()));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        [Test]
        public void StringValueDropsOneTerminatorAndIsCutToTheBuffer()
        {
            var buffer = Marshal.AllocHGlobal(16);
            try
            {
                Assert.AreEqual(8u, CbRegInformation.ObjectToData(VALUE_DATA_TYPE.REG_SZ, "abc", buffer, 16));
                Assert.AreEqual("abc", CbRegInformation.DataToObject(VALUE_DATA_TYPE.REG_SZ, buffer, 8));
                Assert.AreEqual(6u, CbRegInformation.ObjectToData(VALUE_DATA_TYPE.REG_SZ, "abcdef", buffer, 7));
                Assert.AreEqual("abc", CbRegInformation.DataToObject(VALUE_DATA_TYPE.REG_SZ, buffer, 6));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
