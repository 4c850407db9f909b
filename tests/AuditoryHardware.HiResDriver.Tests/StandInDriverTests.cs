using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using MelneTia.Components.AuditoryHardware.Advanced;
using MelneTia.Components.AuditoryHardware.Stubs;
using MelneTia.Components.Core;
using Xunit;

namespace MelneTia.Components.AuditoryHardware.HiRes.Tests
{
    /// <summary>Drivers made by the factory on a driver thread, online on a stand-in processor.</summary>
    public abstract class StandInRig : IDisposable
    {
        /// <summary>
        /// The driver thread: every proxy made by Online sends its calls through this queue, so
        /// processor.ThreadIds holds this thread's id alone.
        /// </summary>
        protected readonly InvokeQueueThread Thread = new InvokeQueueThread("Driver");
        /// <summary>
        /// The Right side set here is what processor.HiSide reports for Milan and Naida in the
        /// online theory, while Cochlear gets null.
        /// </summary>
        protected readonly HiResDriverFactory Factory = new HiResDriverFactory { AssignedHiSide = PalioHiSide.Right };

        /// <summary>
        /// Connects the chain before BringOnline, which loads the processor's image and map. A
        /// factory result of another type fails at the cast, and a null result fails at Connect.
        /// </summary>
        protected T Online<T>(string name, StandInProcessor processor) where T : DspDriverBase
        {
            var driver = (T)Factory.CreateDspDriver(name, Thread);
            driver.Connect(new DriverDeviceChain(processor));
            driver.BringOnline();
            return driver;
        }

        /// <summary>
        /// Runs the lambda on the queue thread through Invoke and returns that thread's managed id,
        /// for comparison with the ids the processor recorded.
        /// </summary>
        protected int DriverThreadId
        {
            get { return Thread.Invoke(() => System.Threading.Thread.CurrentThread.ManagedThreadId); }
        }

        /// <summary>
        /// Stops the queue thread; xUnit calls this after each test.
        /// </summary>
        public void Dispose()
        {
            Thread.Dispose();
        }
    }

    public class StandInDriverTests : StandInRig
    {

        /// <summary>
        /// The proxy must be named like the driver but live in the Proxies namespace. For each type
        /// from the driver up to object, every member carrying ProxyAttribute must be declared
        /// exactly once on the proxy; zero or overloaded declarations fail Assert.Single.
        /// </summary>
        [Theory]
        [InlineData("HIRES", typeof(HiResDriver))]
        [InlineData("C2EFI", typeof(EfiDriver))]
        public void FactoryMakesProxiesThatReachTheDeviceOnTheDriverThread(string name, Type driverType)
        {
            var processor = new StandInProcessor(ProcessorType.Milan);
            DspDriverBase driver = Online<DspDriverBase>(name, processor);

            Assert.IsAssignableFrom(driverType, driver);
            Assert.Equal("MelneTia.Components.AuditoryHardware.HiRes.Proxies." + driverType.Name, driver.GetType().FullName);
            driver.SetRF(9);
            Assert.Equal(9, processor.RfLevel);
            Assert.Equal(new[] { DriverThreadId }, processor.ThreadIds.ToArray());
            // Keeps the thread check above meaningful: without it, calls made straight on the test
            // thread could also pass.
            Assert.NotEqual(System.Threading.Thread.CurrentThread.ManagedThreadId, DriverThreadId);
            for (Type type = driverType; type != typeof(object); type = type.BaseType)
            {
                foreach (MemberInfo member in type.GetMembers(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (member.IsDefined(typeof(ProxyAttribute), false))
                    {
                        Assert.Single(driver.GetType().GetMember(member.Name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic));
                    }
                }
            }
        }

        /// <summary>
        /// With a null thread the factory returns the plain EfiDriver rather than a proxy, and an
        /// unknown name gives null.
        /// </summary>
        [Fact]
        public void FactoryGivesNullForAnUnknownNameAndPlainDriversWithoutAThread()
        {
            Assert.Null(Factory.CreateDspDriver("NOSUCH", Thread));
            Assert.Equal(typeof(EfiDriver), Factory.CreateDspDriver("C2EFI", null).GetType());
        }

        [Theory]
        [InlineData("C2EFI", ProcessorType.Milan, PalioHiSide.Right)]
        [InlineData("C2EFI", ProcessorType.Cochlear, null)]
        [InlineData("HIRES", ProcessorType.Naida, PalioHiSide.Right)]
        public void OnlineLoadsTheProcessorsImageAndSendsTheHiSideToDppLike(string name, ProcessorType type, PalioHiSide? hiSide)
        {
            var processor = new StandInProcessor(type);
            var driver = Online<GenericStructureDriver>(name, processor);

            Assert.True(driver.IsOnline);
            Assert.Equal(256, processor.Image.Length);
            Assert.Equal(driver.GetMapAddress("Ptable").ToString(), processor.SymbolMap["Ptable"]);
            Assert.True(driver.SupportsStructuresAfterSoundWave22());
            Assert.Equal(hiSide, processor.HiSide);
            driver.TakeOffline();
            Assert.False(driver.IsOnline);
        }

        [Fact]
        public void IcsIdIsReadAndWrittenAndTheImplantRelocks()
        {
            var processor = new StandInProcessor(ProcessorType.Milan) { IcsId = 0x2a5b };
            var driver = Online<HiResDriver>("HIRES", processor);
            Assert.Equal(0x2a5b, driver.ImplantIcsID);
            driver.ImplantIcsID = 0x1234;
            Assert.Equal(0x1234, driver.ImplantIcsID);
            // Writing the ID must put exactly these two words at offsets 0x15 and 0x16 of Common
            // structure 0.
            Assert.Equal(new short[] { 0x12, 0x68 }, processor.Structure(GenericStructureType.Common, 0).Skip(0x15).Take(2));

            // Waits two relock periods before reading the baseline count. After Relock, a zero
            // timeout must report no lock, a one-second wait must see it, and the count rises by
            // exactly one.
            System.Threading.Thread.Sleep(processor.RelockTime + processor.RelockTime);
            int locks = driver.ReadLockCount();
            driver.Relock();
            Assert.False(driver.WaitForLock(TimeSpan.Zero));
            Assert.True(driver.WaitForLock(TimeSpan.FromSeconds(1)));
            Assert.Equal(locks + 1, driver.ReadLockCount());
        }

        [Fact]
        public void TankVoltageAndIcsRegistersComeFromTheImplant()
        {
            var processor = new StandInProcessor(ProcessorType.Milan) { TankVoltage = 12.5 };
            var driver = Online<HiResDriver>("HIRES", processor);
            short data;

            Assert.InRange(driver.GetTankVoltage(), 12.5 - 0.035, 12.5 + 0.035);
            driver.Write_ICS_Reg(0x31, 77);
            driver.Read_ICS_Reg(0x31, out data);
            Assert.Equal(77, data);
            Assert.Equal(77, processor.IcsRegisters[0x31]);
            Assert.Equal(new[] { DriverThreadId }, processor.ThreadIds.ToArray());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ComPilotLinkIsReadFromThePalioStatus(bool linked)
        {
            var driver = Online<HiResDriver>("HIRES", new StandInProcessor(ProcessorType.Naida) { ComPilotLinked = linked });

            Assert.Equal(linked, driver.IsComPilotLinked());
        }

        [Fact]
        public void WolverineMapsGiveEachDspsAddresses()
        {
            var driver = Online<HiResDriver>("HIRES", new StandInProcessor(ProcessorType.Wolverine));
            NameValueCollection[] x = driver.GetWolverineMapDataX();

            Assert.Equal(2, x.Length);
            Assert.Equal(int.Parse(x[1]["Channels"]), driver.GetWolverineMapAddress("Channels", 1));
            Assert.Equal(int.Parse(driver.GetWolverineMapDataY()[0]["FiltIn"]), driver.GetWolverineMapAddress("FiltIn", 0));
            Assert.Equal(int.MaxValue, driver.GetWolverineMapAddress("NoSuchSymbol", 0));
            // Going offline clears the Wolverine maps, and a Milan device brought online
            // afterwards has none either.
            driver.TakeOffline();
            Assert.Null(driver.GetWolverineMapDataX());
            driver.Connect(new DriverDeviceChain(new StandInProcessor(ProcessorType.Milan)));
            driver.BringOnline();
            Assert.Null(driver.GetWolverineMapDataY());
        }

        [Fact]
        public void WriteResourceFileStoresEachProcessorsImageMapAndVersion()
        {
            // A unique temp folder holds one img and map per suffix. The img's first line is the
            // version and the rest are hex words, so NEP's "ffff" reads as short -1. The map's
            // Ptable is the suffix length, so Auria gives "5".
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string suffix in new[] { "PSP", "BTE", "Auria", "TKL", "NEP" })
            {
                File.WriteAllLines(Path.Combine(folder, "sgs1672_" + suffix + ".img"), new[] { "2.3.1", "0001", suffix == "NEP" ? "ffff" : "0002" });
                File.WriteAllLines(Path.Combine(folder, "sgs1672_" + suffix + ".map"), new[] { "Ptable=" + suffix.Length });
            }
            string file = Path.Combine(folder, "out.resources");

            HiResDriver.WriteResourceFile(folder, new ResourceWriter(file));

            var entries = new Hashtable();
            // The using block closes the reader before the folder holding out.resources is
            // deleted.
            using (var reader = new ResourceReader(file))
            {
                foreach (DictionaryEntry entry in reader)
                {
                    entries.Add(entry.Key, entry.Value);
                }
            }
            Directory.Delete(folder, true);
            // The uKoel image-name entry points at the BTE image.
            Assert.Equal("SGS1672_BTE", (string)entries[Resources.ImageName(ProcessorType.uKoel)]);
            Assert.Equal(new short[] { 1, -1 }, (short[])entries["SGS1672_NEP"]);
            Assert.Equal("5", ((NameValueCollection)entries["SGS1672_Auria_MAP"])["Ptable"]);
            Assert.Equal("2.3.1", (string)entries["SGS1672_TKL_VERSION"]);
            Assert.EndsWith("sgs1672_PSP.img", (string)entries["SGS1672_PSP_SOURCE_FILE"]);
        }

        [Fact]
        public void ACommandTheDeviceFailsThrows()
        {
            var processor = new StandInProcessor(ProcessorType.Milan) { FailCommand = DspOpCode.READ_RAM };
            var driver = Online<HiResDriver>("HIRES", processor);
            short[] data;

            Assert.Throws<DriverException>(() => driver.ReadRam(driver.GetMapAddress("ScratchPad"), 4, out data));
        }

        [Theory]
        [InlineData(LockStatusPolicy.ErrorOnLoss, false)]
        [InlineData(LockStatusPolicy.ErrorOnNoLock, true)]
        public void LockStatusFailureHandlerThrowsOnItsPolicyUnlessSuspended(LockStatusPolicy policy, bool neverLocked)
        {
            // ErrorOnLoss starts with a lock and then loses it; ErrorOnNoLock never has one. Both
            // set LockLost before the resumed call.
            var processor = new StandInProcessor(ProcessorType.Milan) { LockLost = neverLocked };
            var driver = Online<EfiDriver>("C2EFI", processor);

            using (var handler = new LockStatusFailureHandler(driver, policy))
            {
                processor.LockLost = true;
                // While suspended the handler lets SetRF through. After Resume it throws carrying
                // its own policy, and once disposed it no longer interferes.
                handler.Suspend();
                driver.SetRF(3);
                handler.Resume();
                Assert.Equal(policy, Assert.Throws<LockStatusPolicyException>(() => driver.SetRF(3)).Policy);
            }
            driver.SetRF(3);
        }

        [Fact]
        public void APendingCommandThatNeverCompletesTimesOut()
        {
            // int.MaxValue pending polls keep impedance measurement pending forever. The driver
            // must poll with GET_COMMAND_STATUS and finally throw DriverException.
            var processor = new StandInProcessor(ProcessorType.Milan) { ImpMeasurePendingPolls = int.MaxValue };
            var driver = Online<EfiDriver>("C2EFI", processor);
            driver.SetStimType(StimType.BackTel);

            Assert.Throws<DriverException>(() => driver.SendUserCommand((short)EfiDspOpCode.START_IMPMEASURE, new short[0]));
            Assert.Contains(DspOpCode.GET_COMMAND_STATUS, processor.Commands);
        }
    }
}
