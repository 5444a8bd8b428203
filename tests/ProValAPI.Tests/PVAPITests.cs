/*
 * Drives PVAPI32 against the engine class that sits beside APLW.dll. Each test writes the [API]
 * section of aplw.ini, creates the API, then checks results, engine state seen through Probe, and
 * the text added to the day's log since the test object was built. The constructor and Dispose
 * delete the ini, so a test without SetIni runs with no ini at all. Parallel runs are disabled
 * because every test shares that ini file and the log.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using APLW;
using Microsoft.VisualBasic;
using Xunit;

// The tests share aplw.ini beside APLW.dll and the day's log, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProValAPI.Tests
{
    /// <summary>
    /// Reads the engine that PVAPI holds, where only the engine can show what PVAPI did.
    /// </summary>
    class Probe : PVAPI
    {
        /// <summary>
        /// The setter lets a test swap in another engine, such as GoneEngine, after construction.
        /// </summary>
        public WSEngine Engine { get => ws; set => ws = value; }
        /// <summary>
        /// Makes PVCall behave as it does while SHUTDOWN runs.
        /// </summary>
        public bool DoingShutdown { set => doingShutdown = value; }
        /// <summary>
        /// Runs the disposing=false path without waiting for the garbage collector.
        /// </summary>
        public void DisposeAsTheFinalizerDoes() => Dispose(false);
    }

    /// <summary>An engine that is gone: hiding it fails.</summary>
    class GoneEngine : WSEngineClass, WSEngine
    {
        /// <summary>
        /// Because the class lists WSEngine again, calls through the interface use this Visible
        /// rather than the inherited one. Reading gives 0, and any write throws.
        /// </summary>
        public new int Visible { get => 0; set => throw new COMException("The engine is gone."); }
    }

    public class PVAPITests : IDisposable
    {
        static readonly string SysDir = Path.GetDirectoryName(typeof(WSEngineClass).Assembly.Location);
        static readonly string Ini = Path.Combine(SysDir, "aplw.ini");
        /// <summary>
        /// There is one log per day, named by today's date as yyyyMMdd, under the common
        /// application data folder.
        /// </summary>
        static string LogFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "WinTech", "PVAPI", "Log", "log_" + DateTime.Today.ToString("yyyyMMdd") + ".txt");

        /// <summary>
        /// xUnit builds a new instance for each test, so this length marks where that test's log
        /// output begins.
        /// </summary>
        readonly long logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;

        public PVAPITests() => File.Delete(Ini);

        public void Dispose() => File.Delete(Ini);

        /// <summary>
        /// For example, "DEBUG=1\nVISIBLE=1" yields "[API]", "DEBUG=1", "VISIBLE=1". The engine's
        /// IniGet turns 1 into int 1 and keeps "one" as text.
        /// </summary>
        static void SetIni(string lines) => File.WriteAllText(Ini, "[API]\n" + lines + "\n");

        /// <summary>What was logged since the test began.</summary>
        string Logged()
        {
            if (!File.Exists(LogFile))
                return "";
            // FileShare.ReadWrite lets the test read the log while another handle may still have
            // it open for writing.
            using (var f = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                f.Seek(logStart, SeekOrigin.Begin);
                return new StreamReader(f).ReadToEnd();
            }
        }

        /// <summary>
        /// Only the integer 1 turns logging on. "one" comes back as text, and a missing DEBUG key
        /// comes back as "".
        /// </summary>
        [Theory]
        [InlineData("DEBUG=1", true)]
        [InlineData("DEBUG=0", false)]
        [InlineData("DEBUG=one", false)]
        [InlineData("OTHER=1", false)]
        public void Start_LogsOnlyWhenDebugIsTheInteger1(string ini, bool logs)
        {
            SetIni(ini);
            using (var api = new PVAPI32())
            {
                string log = Logged();
                Assert.Equal(logs, log.Contains("Debug=1"));
                Assert.Equal(logs, log.Contains("Created instance of APL WS Engine ..."));
                Assert.Equal(logs, log.Contains("ProVal application directory: " + SysDir));
                Assert.Equal(logs, log.Contains("Working/User directory: " + Directory.GetCurrentDirectory()));
                Assert.Equal(logs, log.Contains("ProVal version: " + api.ProVer));
            }
        }

        /// <summary>
        /// VISIBLE=yes is text, not 1, so the engine stays hidden. VISIBLE=1 also needs DEBUG=1.
        /// </summary>
        [Theory]
        [InlineData("DEBUG=1\nVISIBLE=1", 1)]
        [InlineData("DEBUG=1\nVISIBLE=yes", 0)]
        [InlineData("DEBUG=0\nVISIBLE=1", 0)]
        public void Start_ShowsTheEngineOnlyForVisible1WhileDebugging(string ini, int visible)
        {
            SetIni(ini);
            using (var api = new Probe())
                Assert.Equal(visible, api.Engine.Visible);
        }

        [Fact]
        public void Start_LogsAndThrowsAFailure()
        {
            SetIni("DEBUG=1");
            // Opening the ini with FileShare.None makes the engine's read of the ini fail. The
            // failure is expected to be logged and rethrown even though DEBUG=1 can't be read.
            using (new FileStream(Ini, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.Throws<IOException>(() => new PVAPI32());
            Assert.Contains("Error: System.IO.IOException", Logged());
        }

        [Fact]
        public void Facts_ComeFromTheEngineOfAPVAPI32CreatedByItsProgId()
        {
            // A separate engine gives the expected PROVER and SYSVER values, because both are the
            // same static text in every engine.
            var engine = new WSEngineClass();
            using (dynamic api = Interaction.CreateObject("PVAPI32"))
            {
                Assert.Equal(SysDir, api.SysDir);
                Assert.Equal(Directory.GetCurrentDirectory(), api.UserDir);
                Assert.Equal(engine.Exec("PROVER"), api.ProVer);
                Assert.Equal(engine.SysCall("SYSVER", null, null), api.APLVer);
            }
        }

        [Fact]
        public void Add_IsComputedByTheEngine()
        {
            using (var api = new PVAPI32())
                Assert.Equal(42, api.Add(2, 40));
        }

        [Fact]
        public void PVCall_TransposesRank2IntDoubleObjectAndBoolMatrices()
        {
            // Each 2×3 matrix must come back 3×2 with t[k,r] = m[r,k]; for example, m[0,2] = 3
            // ends up at t[2,0]. The object matrix also covers null and bool cells.
            Array[] matrices =
            {
                new int[,] { { 1, 2, 3 }, { 4, 5, 6 } },
                new double[,] { { 1.5, 2, 3 }, { 4, 5, 6 } },
                new object[,] { { "a", 1, 2.5 }, { "d", null, true } },
                new bool[,] { { true, false, true }, { false, false, true } },
            };
            using (var api = new PVAPI32())
            {
                foreach (Array m in matrices)
                {
                    var p = (object[])api.PVCall("F", m);
                    Assert.Equal(0, p[0]);
                    var t = (Array)p[1];
                    // The element type must be kept, not converted to object.
                    Assert.Equal(m.GetType(), t.GetType());
                    Assert.Equal(new[] { 3, 2 }, new[] { t.GetLength(0), t.GetLength(1) });
                    for (int r = 0; r < 2; r++)
                        for (int k = 0; k < 3; k++)
                            Assert.Equal(m.GetValue(r, k), t.GetValue(k, r));
                }
            }
        }

        [Fact]
        public void PVCall_PassesOtherValuesAsTheyAre()
        {
            // long is not one of the transposed types, so Assert.Same requires the very same array
            // back.
            var longs = new long[,] { { 1, 2, 3 }, { 4, 5, 6 } };
            using (var api = new PVAPI32())
            {
                Assert.Same(longs, ((object[])api.PVCall("F", longs))[1]);
                Assert.Equal("", ((object[])api.PVCall("F"))[1]);
            }
        }

        [Fact]
        public void PVCall_ReturnsFailuresWithoutThrowing()
        {
            SetIni("DEBUG=1");
            var api = new Probe();
            // A whitespace function name makes the engine throw a COMException. PVCall must return
            // it as status 1 with text instead of throwing.
            var p = (object[])api.PVCall(" ");
            Assert.Equal(1, p[0]);
            Assert.StartsWith("COM Exception:  System.Runtime.InteropServices.COMException", (string)p[1]);
            Assert.Contains("COM Exception:  ", Logged());

            // While SHUTDOWN runs, its COM errors are returned but not logged.
            int before = Logged().Length;
            // With this flag set the failure is still returned, but only the log is checked to
            // stay free of it.
            api.DoingShutdown = true;
            Assert.Equal(1, ((object[])api.PVCall(" "))[0]);
            Assert.DoesNotContain("COM Exception", Logged().Substring(before));

            // Dispose clears the engine, so a later call fails with NullReferenceException and
            // that failure is also returned as status 1.
            api.Dispose();
            p = (object[])api.PVCall("F");
            Assert.Equal(1, p[0]);
            Assert.StartsWith("Error:  System.NullReferenceException", (string)p[1]);
        }

        [Fact]
        public void ChangeWorkspace_LoadsProValFromTheFolderOfPath()
        {
            // A fresh folder, where ProVal.w3 only has to exist, because the engine's )LOAD checks
            // nothing but existence.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            File.WriteAllText(Path.Combine(dir, "ProVal.w3"), "");
            using (var api = new PVAPI32())
            {
                api.ChangeWorkspace(Path.Combine(dir, "ProVal.w3"));
                Assert.Equal(dir, api.UserDir);
                string log = Logged();
                Assert.Contains("Changing working directory: " + dir, log);
                // The expected workspace id uses a backslash separator, whatever the platform.
                Assert.Contains("Changing ProVal workspace to: " + dir + @"\ProVal", log);
                Assert.Contains("WSID: " + dir + @"\ProVal", log);
                Assert.Contains("PROVER: " + api.ProVer, log);
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ChangeWorkspace_ThrowsAndLogsNoWsidWithoutAWorkspace()
        {
            using (var api = new PVAPI32())
            {
                // The test expects no workspace to load from the temp folder, so the COMException
                // reaches the caller before any WSID is logged.
                Assert.Throws<COMException>(() => api.ChangeWorkspace(Path.Combine(Path.GetTempPath(), "ProVal.w3")));
                Assert.DoesNotContain("WSID: ", Logged());
            }
        }

        [Fact]
        public void Dispose_HidesAndShutsDownTheEngineOnce()
        {
            // VISIBLE=1 starts the engine shown, so reading 0 afterwards proves Dispose hid it.
            SetIni("DEBUG=1\nVISIBLE=1");
            var api = new Probe();
            WSEngine engine = api.Engine;
            api.Dispose();
            string log = Logged();
            Assert.Equal(0, engine.Visible);
            Assert.Contains("Closing the WSEngine.", log);
            Assert.Contains("SHUTDOWN called", log);
            Assert.DoesNotContain("WARNING", log);

            // A second Dispose must write nothing, which shows shutdown ran only once.
            api.Dispose();
            Assert.Equal(log, Logged());
        }

        [Fact]
        public void Dispose_FromTheFinalizerLogsAFailureOfAGoneEngineAndThrowsNothing()
        {
            SetIni("DEBUG=1");
            // The initializer replaces the real engine after the constructor has run.
            var api = new Probe { Engine = new GoneEngine() };
            api.DisposeAsTheFinalizerDoes();
            Assert.Null(api.Engine);
            Assert.Contains("Error: System.Runtime.InteropServices.COMException", Logged());

            // Dispose() itself still throws the failure.
            Assert.Throws<COMException>(() => new Probe { Engine = new GoneEngine() }.Dispose());
        }

        [Fact]
        public void Log_AppendsStampedLinesToTheDaysFile()
        {
            // logStart was taken before this append, so Logged() must start with this line.
            File.AppendAllText(LogFile, "earlier\n");
            SetIni("DEBUG=1");
            new PVAPI32().Dispose();
            string log = Logged();
            Assert.StartsWith("earlier\n", log);
            // Each line written by PVAPI must start with a 17-digit stamp, then a colon and two
            // spaces.
            foreach (string line in log.Substring("earlier\n".Length).TrimEnd('\n').Split('\n'))
                Assert.Matches(@"^\d{17}:  ", line);
        }
    }
}
